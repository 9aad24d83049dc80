/*
 * Holds an amount with a date and a description, and orders such records by date. Balance keeps
 * these values in private fields behind plain get/set properties. Neither constructor sets the
 * public Type field, so it stays HistoricalBalance unless assigned. ToString joins date, amount
 * and description with semicolons. The two comparers look only at BalanceDate, one ascending and
 * one descending, for sorting calls such as List.Sort.
 */
using System;
using System.Collections.Generic;

namespace Continuum.Classes
{
    public class Balance
    {
        private decimal _Amount;
        private DateTime _BalanceDate;
        private string _Description;
        public BalanceTypeEnum Type;

        public decimal Amount
        {
            get
            {
                return _Amount;
            }
            set
            {
                _Amount = value;
            }
        }

        public DateTime BalanceDate
        {
            get
            {
                return _BalanceDate;
            }
            set
            {
                _BalanceDate = value;
            }
        }

        public string Description
        {
            get
            {
                return _Description;
            }
            set
            {
                _Description = value;
            }
        }

        public Balance()
        { }

        public Balance(decimal Amount, DateTime BalanceDate, string Description)
        {
            this.Amount = Amount;
            this.BalanceDate = BalanceDate;
            this.Description = Description;
        }

        public override string ToString()
        {
            // Current-culture date and number formats apply, so the text differs by locale; a null
            // Description leaves the last field empty.
            return BalanceDate.ToShortDateString() + ";" + Amount.ToString() + ";" + Description;
        }
    }
    class BalanceComparer : IComparer<Balance>
    {
        public int Compare(Balance balance1, Balance balance2)
        {
            return balance1.BalanceDate.CompareTo(balance2.BalanceDate);
        }
    }

    class BalanceDescendingComparer : IComparer<Balance>
    {
        public int Compare(Balance balance1, Balance balance2)
        {
            return balance2.BalanceDate.CompareTo(balance1.BalanceDate);
        }
    }
}
