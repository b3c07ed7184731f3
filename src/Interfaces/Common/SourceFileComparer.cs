/*
 * Compares any ISourceFile by path with ordinal, case-sensitive equality, not only SourceFile
 * instances.
 */
using System.Collections.Generic;

namespace Melmedex.ACT.Interfaces.Common
{
    public class SourceFileComparer : IEqualityComparer<ISourceFile>
    {
        public bool Equals(ISourceFile x, ISourceFile y)
        {
            return x.FilePath == y.FilePath;
        }

        public int GetHashCode(ISourceFile obj)
        {
            return obj.FilePath.GetHashCode();
        }
    }
}
