/*
 * Event data passing a call stack to listeners; the property is set only by the constructor.
 */
using System;
using Melmedex.ACT.Interfaces.Common;

namespace Melmedex.ACT.Debugger
{
    public class CallStackChangedEventArgs:EventArgs
    {
        public CallStackChangedEventArgs(CallStack callStack)
        {
            CallStack = callStack;
        }

        public CallStack CallStack { get; private set; }
    }
}
