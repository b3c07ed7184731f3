/*
 * Sorts breakpoints by line number alone, while Equals and GetHashCode match on both the line and
 * the source file.
 */
using System.Collections.Generic;
using Melmedex.ACT.Interfaces.Common;

namespace Melmedex.ACT.Debugger
{
    internal class BreakpointComparer : IComparer<IBreakpoint>
    {
        public int Compare(IBreakpoint x, IBreakpoint y)
        {
            return x.Line.CompareTo(y.Line);
        }

        public bool Equals(IBreakpoint x, IBreakpoint y)
        {
            return (x.Line == y.Line) && x.SourceFile.Equals(y.SourceFile);
        }

        public int GetHashCode(IBreakpoint obj)
        {
            return (obj.Line +";"+ obj.SourceFile.FilePath).GetHashCode();
        }
    }
}
