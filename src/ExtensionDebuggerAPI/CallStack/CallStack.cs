/*
 * Captures an IronPython traceback chain as a sequence of StackFrame wrappers, innermost first.
 * The constructor wraps the given frame, then follows f_back links and appends each caller, so
 * index 0 is the current frame and higher indices are older callers.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using IronPython.Runtime.Exceptions;
using Microsoft.Scripting.Hosting;

namespace Melmedex.ACT.Debugger
{
    public class CallStack : IEnumerable<StackFrame>
    {
        readonly Queue<StackFrame> _stackFrames;
        readonly ScriptEngine _engine;

        internal CallStack(TraceBackFrame frame, ScriptEngine engine) 
        {
            _stackFrames = new Queue<StackFrame>();
            _engine = engine;
            _stackFrames.Enqueue(new StackFrame(frame, engine));
            PopulateCallStack(frame);
        }

        /// <summary>
        /// Recursion depth equals the number of frames in the chain; it stops at the first frame
        /// with no f_back.
        /// </summary>
        void PopulateCallStack(TraceBackFrame frame) 
        {
            var nextFrame = frame.f_back;
            if (nextFrame != null)
            {
                _stackFrames.Enqueue(new StackFrame(nextFrame, _engine));
                PopulateCallStack(nextFrame);
            }
        }

        public StackFrame InnerMostFrame
        {
            // Never empty, because the constructor always enqueues the starting frame.
            get { return _stackFrames.First(); }
        }

        public StackFrame GetFrame(int index)
        {
            // An index outside the frame count makes ElementAt throw ArgumentOutOfRangeException.
            return _stackFrames.ElementAt(index);
        }

        public IEnumerator<StackFrame> GetEnumerator()
        {
            return _stackFrames.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
