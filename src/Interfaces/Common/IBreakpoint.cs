/*
 * A breakpoint marks one line of a source file and can be switched off.
 */
namespace Melmedex.ACT.Interfaces.Common
{
    public interface IBreakpoint
    {
        int Line { get; }
        ISourceFile SourceFile { get; }
        bool IsEnabled { get; set; }
    }
}
