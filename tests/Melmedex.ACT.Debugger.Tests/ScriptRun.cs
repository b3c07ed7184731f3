using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using IronPython.Hosting;
using Melmedex.ACT.Debugger;
using Melmedex.ACT.Interfaces.Common;
using Microsoft.Scripting.Hosting;
using Xunit;

namespace Melmedex.ACT.Debugger.Tests
{
    /// <summary>
    /// Plays the host: a script file, an engine with tracing on and a debugger for that file; the script runs on a
    /// thread of its own while the test drives the debugger.
    /// </summary>
    sealed class ScriptRun : IDisposable
    {
        /// <summary>
        /// Bounds every wait so a hung script fails the test instead of blocking it.
        /// </summary>
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        readonly SemaphoreSlim _paused = new SemaphoreSlim(0);
        bool _pausing;
        Thread _thread;
        Exception _error;

        public ScriptRun(string code, params int[] breakpointLines)
        {
            Engine = Python.CreateEngine(new Dictionary<string, object> { { "Tracing", true } });
            File = WriteScript(code);
            // Only File is listed, under project "test", so only it is debugged.
            Debugger = new DebuggerEngine(Engine, new Dictionary<string, IEnumerable<ISourceFile>> { { "test", new[] { File } } });
            foreach (var line in breakpointLines)
                Debugger.BreakpointCollection.ToggleBreakPoint(new Breakpoint(line, File));
            // A pause is complete once the debugger has selected the paused frame (locals and watches updated).
            Debugger.StateChanged += (sender, e) => _pausing = e.State == DebugState.Paused;
            // Clearing the flag keeps later frame selections, such as SelectFrame from a test,
            // from counting as another pause.
            Debugger.SelectedStackFrameChanged += (sender, e) =>
            {
                if (_pausing)
                {
                    _pausing = false;
                    _paused.Release();
                }
            };
        }

        public ScriptEngine Engine { get; private set; }
        public SourceFile File { get; private set; }
        public DebuggerEngine Debugger { get; private set; }
        public ScriptScope Scope { get; private set; }

        public static SourceFile WriteScript(string code)
        {
            var path = Path.Combine(Path.GetTempPath(), "act_" + Guid.NewGuid().ToString("N") + ".py");
            System.IO.File.WriteAllText(path, code);
            return new SourceFile(path);
        }

        /// <summary>
        /// Attaches and runs the script on its own thread, between SetTrace() and StopTrace().
        /// </summary>
        public void Start(string path = null)
        {
            // Attach comes before the thread starts, so the debugger is already listening when
            // tracing begins.
            Debugger.Attach();
            Scope = Engine.CreateScope();
            _thread = new Thread(() =>
            {
                // Python tracing belongs to the thread that runs the code, so it is set and
                // stopped on this thread.
                Debugger.SetTrace();
                try
                {
                    Engine.ExecuteFile(path ?? File.FilePath, Scope);
                }
                catch (Exception e)
                {
                    // Kept for WaitEnd to assert; an exception escaping this thread would end the
                    // test process.
                    _error = e;
                }
                finally
                {
                    // In finally so tracing is stopped even when the script fails.
                    Debugger.StopTrace();
                }
            });
            _thread.Start();
        }

        public StackFrame WaitPaused()
        {
            Assert.True(_paused.Wait(Timeout), "the script did not pause");
            WaitServed(Debugger);
            return Debugger.SelectedFrame;
        }

        /// <summary>
        /// The debugger reports a pause just before its dispatcher starts serving the paused thread, and a step
        /// asked for in between is lost: a round trip through the dispatcher waits for it.
        /// </summary>
        public static void WaitServed(DebuggerEngine debugger)
        {
            Assert.True(SpinWait.SpinUntil(() => debugger.State == DebugState.Paused, Timeout));
            // Evaluating "None" with a result already in place does nothing; its completion only
            // proves the dispatcher is serving.
            Assert.True(debugger.OperationExecutor.EvaluateProperties(new PythonExpression("None", new PythonResult(null))).Wait(Timeout));
        }

        public void WaitEnd()
        {
            Assert.True(_thread.Join(Timeout), "the script did not end");
            Assert.Null(_error);
            // A pause that was released but never waited for fails the test here.
            Assert.Equal(0, _paused.CurrentCount);
        }

        public string Local(string name)
        {
            foreach (var local in Debugger.Locals)
                if (local.Name == name)
                    return local.Result.FormattedValue;
            // Null when the selected frame has no such local, as for a in the caller's frame.
            return null;
        }

        public void Dispose()
        {
            Debugger.Detach();
            if (_thread != null)
                _thread.Join(Timeout);
        }
    }
}
