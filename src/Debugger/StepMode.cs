/*
 * Declares a four-value enumeration; unassigned fields default to StepInto, whose implicit value
 * is zero.
 */
namespace Melmedex.ACT.Debugger
{
    public enum StepMode
    {
        StepInto,
        StepOver,
        StepOut,
        Continue
    }
}
