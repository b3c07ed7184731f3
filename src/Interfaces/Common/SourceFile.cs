/*
 * Identifies a script by its full path. Two files are equal only when their full paths match
 * exactly, letter case included.
 */
using System.IO;

namespace Melmedex.ACT.Interfaces.Common
{
    public class SourceFile : ISourceFile
    {
        readonly string _filePath;

        public SourceFile(string filePath)
        {
            // Relative paths are made absolute against the current directory, so "a.py" becomes
            // that directory's full path.
            _filePath = Path.GetFullPath(filePath);
        }

        public string FilePath
        {
            get { return _filePath; }
        }

        public override bool Equals(object obj)
        {
            var other = obj as ISourceFile;
            return other != null && _filePath == other.FilePath;
        }

        public override int GetHashCode()
        {
            return _filePath.GetHashCode();
        }

        public override string ToString()
        {
            return _filePath;
        }
    }
}
