/*
 * Keeps debugger breakpoints grouped by source file, one SourceFileBreakpointSet per file, in a
 * dictionary whose key equality comes from SourceFileComparer. Toggling, bulk removal and clearing
 * change the sets and then raise BreakpointChanged with a fresh snapshot of every breakpoint. The
 * read methods return new lists, so callers never hold the live sets.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Melmedex.ACT.Interfaces.Common;

namespace Melmedex.ACT.Debugger
{
    public class BreakpointCollection
    {
        /// <summary>
        /// A set is created on the first toggle for its file. A set emptied by later toggles stays
        /// registered, so SourceFiles can still return that file.
        /// </summary>
        readonly Dictionary<ISourceFile, SourceFileBreakpointSet> _breakPointsByFile;
        public event EventHandler<BreakpointChangedEventArgs> BreakpointChanged;

        public BreakpointCollection() 
        {
            _breakPointsByFile = new Dictionary<ISourceFile, SourceFileBreakpointSet>(new SourceFileComparer());
        }

        /// <summary>
        /// Adds the breakpoint if its file's set does not hold it under BreakpointComparer,
        /// otherwise removes it, and raises the event once either way.
        /// </summary>
        public void ToggleBreakPoint(IBreakpoint breakpoint)
        {
            SourceFileBreakpointSet breakpointSet;
            var file = breakpoint.SourceFile;
            if (_breakPointsByFile.TryGetValue(file, out breakpointSet))
                breakpointSet.Toggle(breakpoint);
            else
            {
                breakpointSet = new SourceFileBreakpointSet(file);
                breakpointSet.Toggle(breakpoint);
                _breakPointsByFile.Add(file, breakpointSet);
            }
            OnBreakpointChanged();
        }

        /// <summary>
        /// Returns null when the file has no set or no breakpoint on that row.
        /// </summary>
        public IBreakpoint GetBreakpoint(ISourceFile file, int row)
        {
            SourceFileBreakpointSet breakpointSet;
            if (_breakPointsByFile.TryGetValue(file, out breakpointSet))
                return breakpointSet.Find(row);
            return null;
        }

        public IList<IBreakpoint> GetBreakpoints(ISourceFile file)
        {
            SourceFileBreakpointSet breakpointSet;
            _breakPointsByFile.TryGetValue(file, out breakpointSet);

            if (breakpointSet != null)
                return breakpointSet.ToList();

            return new List<IBreakpoint>();
        }

        /// <summary>
        /// Raises no event itself; the public overload raises one after the whole batch.
        /// </summary>
        void RemoveBreakpoints(ISourceFile file)
        {
            SourceFileBreakpointSet breakpointSet;
            _breakPointsByFile.TryGetValue(file, out breakpointSet);
            if (breakpointSet == null)
                return;

            breakpointSet.Clear();
            _breakPointsByFile.Remove(file);
        }
        
        public void RemoveBreakpoints(IEnumerable<ISourceFile> files)
        {
            // An empty batch returns without raising BreakpointChanged. A non-empty one raises it
            // even if none of the files had breakpoints.
            if (!files.Any())
                return;

            foreach(var file in files)
                RemoveBreakpoints(file);

            OnBreakpointChanged();
        }

        public IList<ISourceFile> SourceFiles()
        {
            return _breakPointsByFile.Keys.ToList();
        }

        public void ClearAll()
        {
            _breakPointsByFile.Clear();
            OnBreakpointChanged();
        }

        /// <summary>
        /// Within a file, breakpoints follow BreakpointComparer order; the order between files
        /// follows dictionary enumeration.
        /// </summary>
        public IList<IBreakpoint> All()
        {
            var result = new List<IBreakpoint>();
            foreach(var breakpointSet in _breakPointsByFile.Values)
                result.AddRange(breakpointSet.ToList());

            return result;
        }

        void OnBreakpointChanged()
        {
            if (BreakpointChanged != null)
                BreakpointChanged.Invoke(this, new BreakpointChangedEventArgs(this.All()));
        }
    }
}
