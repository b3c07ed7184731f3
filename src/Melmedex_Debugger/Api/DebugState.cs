/*
 * Debugger states as int values, numbered upward from Listening at zero.
 */
namespace Melmedex.ACT.Debugger
{
    public enum DebugState : int
    {
        Listening = 0,
        Running,
        Paused,
        Stopped
    }
}
