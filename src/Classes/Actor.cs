using System;

namespace Continuum.Classes
{
    /// <summary>
    /// Something that posts an amount to a fund, optionally debiting a feeder fund, from a start
    /// date at a periodicity and frequency.
    /// </summary>
    public class Actor
    {
        public string Name;
        public string PrimaryFund;
        public string FeederFund;
        public ActorPeriodicityEnum Periodicity;
        public int Frequency;
        public DateTime StartDate;
        public decimal Amount;

        public Actor(string Name, string PrimaryFund, ActorPeriodicityEnum Periodicity, int Frequency, DateTime StartDate, decimal Amount)
            : this(Name, PrimaryFund, null, Periodicity, Frequency, StartDate, Amount)
        { }

        public Actor(string Name, string PrimaryFund, string FeederFund, ActorPeriodicityEnum Periodicity, int Frequency, DateTime StartDate, decimal Amount)
        {
            this.Name = Name;
            this.PrimaryFund = PrimaryFund;
            this.FeederFund = FeederFund;
            this.Periodicity = Periodicity;
            this.Frequency = Frequency;
            this.StartDate = StartDate;
            this.Amount = Amount;
        }
    }
}
