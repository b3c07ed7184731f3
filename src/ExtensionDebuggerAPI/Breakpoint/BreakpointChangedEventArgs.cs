/*
 * Event data that carries the list of breakpoints affected by a change; the list reference is
 * stored as given and is set only here.
 */
using System;
using System.Collections.Generic;
using Melmedex.ACT.Interfaces.Common;

namespace Melmedex.ACT.Debugger
{
    public class BreakpointChangedEventArgs : EventArgs
    {
        public BreakpointChangedEventArgs(IList<IBreakpoint>breakpoints)
        {
            Breakpoints = breakpoints;
        }

        public IList<IBreakpoint> Breakpoints { get; private set; }
    }
}
