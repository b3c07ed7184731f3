/*
 * Event data that reports a DebugState to state-change listeners.
 */
using System;

namespace Melmedex.ACT.Debugger
{
    public class StateChangedEventArgs:EventArgs
    {
        public StateChangedEventArgs(DebugState state) 
        {
            State = state;
        }

        public DebugState State {get;set;}
    }
}
