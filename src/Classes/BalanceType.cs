/*
 * Four balance kinds with fixed values; an unset BalanceType defaults to HistoricalBalance.
 */
namespace Continuum.Classes
{
    public enum BalanceType
    {
        HistoricalBalance = 0x0000,
        VolatileBalance = 0x0001,
        VolatileTransaction = 0x0002,
        InceptionBalance = 0x0003
    }
}
