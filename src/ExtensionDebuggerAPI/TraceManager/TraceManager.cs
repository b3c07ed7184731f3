/*
 * Reference-counts trace requests per thread, so nested SetTrace and UnsetTrace pairs install the
 * IronPython trace delegate once and remove it only when that thread's count returns to zero.
 * Counts are keyed by Thread.CurrentThread, so each UnsetTrace must run on the thread that called
 * SetTrace. IsTracing stays true while any thread still holds a count.
 */
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using IronPython.Runtime.Exceptions;
using IronPython.Hosting;
using Microsoft.Scripting.Hosting;

namespace Melmedex.ACT.Debugger
{
    class TraceManager
    {
        readonly Dictionary<Thread, int> _traceOccurrence;
        readonly ScriptEngine _engine;
        readonly TracebackDelegate _tracebackDelegate;
        bool _isTracing;

        public TraceManager(ScriptEngine engine, TracebackDelegate tracebackDelegate)
        {
            _traceOccurrence = new Dictionary<Thread, int>();
            _engine = engine;
            _tracebackDelegate = tracebackDelegate;
        }

        public void SetTrace()
        {
            var thread = Thread.CurrentThread;
            if (_traceOccurrence.ContainsKey(thread))
                _traceOccurrence[thread] += 1;
            else
            {
                if (!_traceOccurrence.Any())
                    Logger.Instance.WriteLine("TRACING STARTED.");

                _traceOccurrence.Add(thread, 1);
                Logger.Instance.WriteLine("+ New trace is set.");
                // Only the first request on a thread installs the delegate; nested calls just
                // raise the count.
                Python.SetTrace(_engine, _tracebackDelegate);
                _isTracing = true;
            }
        }

        public void UnsetTrace()
        {
            var thread = Thread.CurrentThread;
            if (_traceOccurrence.ContainsKey(thread))
            {
                // For example, two SetTrace calls followed by one UnsetTrace leave a count of 1
                // and the trace still in place; the second UnsetTrace removes it.
                _traceOccurrence[thread] -= 1;
                if (_traceOccurrence[thread] == 0)
                {
                    Logger.Instance.WriteLine("- The trace is set to null.");
                    _traceOccurrence.Remove(thread);
                    Python.SetTrace(_engine, null);
                }
            }
            // This check also runs when the thread had no entry, so an unmatched UnsetTrace with
            // no other tracing threads still logs a stop.
            if (!_traceOccurrence.Any())
            {
                _isTracing = false;
                Logger.Instance.WriteLine("TRACING STOPPED.");
            }
        }

        public bool IsTracing { get { return _isTracing; } }
    }
}
