/*
 * Names two activity kinds as a plain enum: Actor and FundReconcile.
 */
namespace Continuum.Classes
{
    public enum ActivityTypeEnum { Actor, FundReconcile }
}
