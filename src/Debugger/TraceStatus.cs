/*
 * Declares a four-value enumeration numbered zero to three, so default(TraceStatus) is Call.
 */
namespace Melmedex.ACT.Debugger
{
    public enum TraceStatus
    {
        Call,
        Line,
        Return,
        Exception
    }
}
