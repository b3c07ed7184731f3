/*
 * Identifies a script by its file path alone.
 */
namespace Melmedex.ACT.Interfaces.Common
{
    public interface ISourceFile
    {
        string FilePath { get; }
    }
}
