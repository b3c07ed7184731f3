/*
 * Holds one breakpoint as a fixed line in a source file plus a mutable enabled flag, and raises
 * EnabledChanged only when IsEnabled actually flips.
 */
using System;
using Melmedex.ACT.Interfaces.Common;

namespace Melmedex.ACT.Debugger
{
    public class Breakpoint : IBreakpoint
    {
        readonly int _line;
        readonly ISourceFile _file;
        bool _isEnabled;
        public event EventHandler EnabledChanged;

        public Breakpoint(int line, ISourceFile file)
        {
            _line = line;
            _file = file;
            _isEnabled = true;
        }

        public int Line 
        { 
            get { return _line; } 
        }

        public ISourceFile SourceFile 
        { 
            get { return _file; } 
        }

        public bool IsEnabled 
        {
            get { return _isEnabled; }
            set
            {
                // The old value is kept so that assigning the current value again raises no event.
                var oldValue = _isEnabled;
                _isEnabled = value;
                if (oldValue != value)
                    if (EnabledChanged != null)
                        EnabledChanged.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
