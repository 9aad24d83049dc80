/*
 * Lists five periodicity values: Daily through Yearly, plus OnceOnly.
 */
namespace Continuum.Classes
{
    public enum ActorPeriodicityEnum { Daily, Weekly, Monthly, Yearly, OnceOnly }
}
