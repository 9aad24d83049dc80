/*
 * Lists four balance kinds, which Balance stores in its Type field.
 */
namespace Continuum.Classes
{
    public enum BalanceTypeEnum { HistoricalBalance, VolatileBalance, VolatileTransaction, InceptionBalance }
}
