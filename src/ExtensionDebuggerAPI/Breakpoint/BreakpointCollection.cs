using System;
using System.Linq;
using System.Collections.Generic;
using Melmedex.ACT.Interfaces.Common;

namespace Melmedex.ACT.Debugger
{
    public class BreakpointCollection
    {
        readonly Dictionary<ISourceFile, SourceFileBreakpointSet> _breakPointsByFile;
        public event EventHandler<BreakpointChangedEventArgs> BreakpointChanged;

        public BreakpointCollection() 
        {
            _breakPointsByFile = new Dictionary<ISourceFile, SourceFileBreakpointSet>(new SourceFileComparer());
        }

        public void ToggleBreakPoint(IBreakpoint breakpoint)
        {
            SourceFileBreakpointSet breakpointList;
            var file = breakpoint.SourceFile;
            if (_breakPointsByFile.TryGetValue(file, out breakpointList))
                breakpointList.Toggle(breakpoint);
            else
            {
                breakpointList = new SourceFileBreakpointSet(file);
                breakpointList.Toggle(breakpoint);
                _breakPointsByFile.Add(file, breakpointList);
            }
            OnBreakpointChanged();
        }

        public IBreakpoint GetBreakpoint(ISourceFile file, int row)
        {
            SourceFileBreakpointSet breakpointList;
            if (_breakPointsByFile.TryGetValue(file, out breakpointList))
                return breakpointList.Find(row);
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

        public IList<IBreakpoint> All()
        {
            var result = new List<IBreakpoint>();
            foreach(var pts in _breakPointsByFile.Values)
                result.AddRange(pts.ToList());

            return result;
        }

        void OnBreakpointChanged()
        {
            if (BreakpointChanged != null)
                BreakpointChanged.Invoke(this, new BreakpointChangedEventArgs(this.All()));
        }
    }
}
