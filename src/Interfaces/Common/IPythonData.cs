/*
 * A named Python value as shown to the user, with its result.
 */
namespace Melmedex.ACT.Interfaces.Common
{
    public interface IPythonData
    {
        string Name { get; }
        PythonResult Result { get; }
    }
}
