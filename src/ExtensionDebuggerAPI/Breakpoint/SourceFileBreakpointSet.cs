/*
 * Holds the breakpoints of one source file in a SortedSet that is ordered and matched by
 * BreakpointComparer. It refuses any breakpoint whose SourceFile differs from the file it was
 * built for. Toggle is the public way to change the set and chooses between the private Add and
 * Remove, while Find gives lookup by row and ToList gives an ordered copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.ACT.Interfaces.Common;

namespace Melmedex.ACT.Debugger
{
    internal class SourceFileBreakpointSet
    {
        readonly SortedSet<IBreakpoint> _breakpoints;
        readonly ISourceFile _sourceFile;

        public SourceFileBreakpointSet(ISourceFile sourceFile)
        {
            _breakpoints = new SortedSet<IBreakpoint>(new BreakpointComparer());
            _sourceFile = sourceFile;
        }

        /// <summary>
        /// Presence is judged by BreakpointComparer, so a different instance that compares equal
        /// counts as present and is removed.
        /// </summary>
        public void Toggle(IBreakpoint breakpoint)
        {
            if (_breakpoints.Contains(breakpoint))
                Remove(breakpoint);
            else
                Add(breakpoint);
        }

        /// <summary>
        /// Looks the row up first: a row with no breakpoint gets a new Breakpoint for this file,
        /// and an existing one is removed.
        /// </summary>
        public void Toggle(int row)
        {
            var bp = Find(row);
            if (bp == null)
                Add(row);
            else
                Remove(bp);
        }

        void Add(IBreakpoint breakpoint)
        {
            // A mismatch by SourceFile.Equals throws before the set changes.
            if (!breakpoint.SourceFile.Equals(_sourceFile))
                throw new InvalidOperationException("The given breakpoint cannot be added as it does not have the same SourceFile.");
            _breakpoints.Add(breakpoint);
        }

        void Add(int row)
        {
            Add(new Breakpoint(row, _sourceFile));
        }

        void Remove(IBreakpoint breakpoint)
        {
            if (!breakpoint.SourceFile.Equals(_sourceFile))
                throw new InvalidOperationException("The given breakpoint cannot be removed as it does not have the same SourceFile.");
            _breakpoints.Remove(breakpoint);
        }

        void Remove(int row)
        {
            _breakpoints.RemoveWhere((breakpoint) => breakpoint.Line == row);
        }

        public IList<IBreakpoint> ToList()
        {
            return _breakpoints.ToList();
        }

        public void Clear()
        {
            _breakpoints.Clear();
        }

        /// <summary>
        /// Scans in comparer order and returns the first breakpoint on the row, or null.
        /// </summary>
        public IBreakpoint Find(int row)
        {
            return _breakpoints.FirstOrDefault((breakpoint) => breakpoint.Line == row);
        }
    }
}
