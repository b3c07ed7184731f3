/*
 * These xUnit tests drive a DebuggerEngine through ScriptRun, which writes the script to a
 * temporary file, sets breakpoints on it and runs it on a thread of its own. Each test asserts on
 * the events, state, call stack and locals it sees at each pause, then continues and waits for the
 * script to end. WaitPaused and WaitServed have to come before any step or inspection, because a
 * step asked for before the debugger serves the paused thread is lost.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Melmedex.ACT.Debugger;
using Melmedex.ACT.Interfaces.Common;
using Xunit;

namespace Melmedex.ACT.Debugger.Tests
{
    public class DebuggerEngineTests
    {
        const string Script =
@"def add(a, b):
    c = a + b
    return c

x = 1
y = add(x, 2)
print('y is', y)
";

        [Fact]
        public void BreakpointsAreToggledListedRemovedAndCleared()
        {
            using (var run = new ScriptRun(Script))
            {
                var breakpoints = run.Debugger.BreakpointCollection;
                var other = new SourceFile("other.py");
                var changes = new List<int>();
                // Records the breakpoint count after each change, so the sequence of counts shows
                // every add and remove in order.
                breakpoints.BreakpointChanged += (sender, e) => changes.Add(e.Breakpoints.Count);

                breakpoints.ToggleBreakPoint(new Breakpoint(6, run.File));
                breakpoints.ToggleBreakPoint(new Breakpoint(2, new SourceFile(run.File.FilePath)));
                breakpoints.ToggleBreakPoint(new Breakpoint(1, other));
                Assert.Equal(new[] { 2, 6 }, breakpoints.GetBreakpoints(run.File).Select(b => b.Line));
                Assert.Equal(2, breakpoints.GetBreakpoint(run.File, 2).Line);
                Assert.Null(breakpoints.GetBreakpoint(run.File, 3));

                // Toggling a line that already has a breakpoint removes it.
                breakpoints.ToggleBreakPoint(new Breakpoint(6, run.File));
                Assert.Equal(new[] { 2 }, breakpoints.GetBreakpoints(run.File).Select(b => b.Line));
                breakpoints.RemoveBreakpoints(new[] { run.File });
                Assert.Empty(breakpoints.GetBreakpoints(run.File));
                // Only the breakpoint on other.py is left.
                Assert.Single(breakpoints.All());
                breakpoints.ClearAll();
                Assert.Empty(breakpoints.All());
                // Counts 1, 2, 3 for the three adds, 2 after the toggle off, 1 after removing
                // run.File's breakpoints and 0 after ClearAll.
                Assert.Equal(new[] { 1, 2, 3, 2, 1, 0 }, changes);
            }
        }

        [Fact]
        public void DisabledBreakpointDoesNotPause()
        {
            using (var run = new ScriptRun(Script, 2))
            {
                // The cast is needed because IsEnabled is set through Breakpoint, not through the
                // interface that GetBreakpoint returns.
                var breakpoint = (Breakpoint)run.Debugger.BreakpointCollection.GetBreakpoint(run.File, 2);
                breakpoint.IsEnabled = false;
                run.Start();
                // WaitEnd also asserts that no pause was counted, so this proves the disabled
                // breakpoint was passed over.
                run.WaitEnd();

                breakpoint.IsEnabled = true;
                // The same ScriptRun can run again: Start attaches again and creates a new scope
                // and a new thread.
                run.Start();
                Assert.Equal(2, run.WaitPaused().Line);
                run.Debugger.Continue();
                run.WaitEnd();
            }
        }

        [Fact]
        public void AttachAndDetachChangeStateAndStatus()
        {
            using (var run = new ScriptRun(Script))
            {
                // A second debugger is built with no source files and a context name. The run only
                // supplies the engine, and its script is never started.
                var debugger = new DebuggerEngine(run.Engine, new Dictionary<string, IEnumerable<ISourceFile>>(), contextName: "Mechanical");
                var states = new List<DebugState>();
                var infos = new List<string>();
                debugger.StateChanged += (sender, e) => states.Add(e.State);
                debugger.StatusInfoChanged += (sender, e) => infos.Add(e.Info);
                Assert.Contains("Attach to Mechanical", debugger.MessageInfo);

                debugger.Attach();
                Assert.Equal(DebugState.Listening, debugger.State);
                Assert.Contains("Attached to Mechanical", debugger.MessageInfo);
                debugger.Detach();
                // Attach gives exactly one Listening event and Detach one Stopped event.
                Assert.Equal(new[] { DebugState.Listening, DebugState.Stopped }, states);
                Assert.Equal(debugger.MessageInfo, infos.Last());
                Assert.Contains("Stopped", debugger.MessageInfo);
            }
        }

        [Fact]
        public void PausesAtBreakpointWithCallStackAndLocals()
        {
            using (var run = new ScriptRun(Script, 2))
            {
                CallStack changed = null;
                run.Debugger.CallStackChanged += (sender, e) => changed = e.CallStack;
                run.Start();
                var frame = run.WaitPaused();

                Assert.Same(run.Debugger.CallStack, changed);
                Assert.Equal(new[] { "add 2", "<module> 6" }, changed.Select(f => f.CodeName + " " + f.Line));
                Assert.Equal(changed.InnerMostFrame, frame);
                Assert.Equal(run.File, frame.SourceFile);
                // a comes from x = 1 and b from the literal 2.
                Assert.Equal("1", run.Local("a"));
                Assert.Equal("2", run.Local("b"));
                run.Debugger.Continue();
                run.WaitEnd();
            }
        }

        [Fact]
        public void StepsIntoOverAndOut()
        {
            using (var run = new ScriptRun(Script, 6))
            {
                run.Start();
                Assert.Equal(6, run.WaitPaused().Line);
                run.Debugger.StepIn();
                var frame = run.WaitPaused();
                Assert.Equal("add 2", frame.CodeName + " " + frame.Line);
                run.Debugger.StepOver();
                Assert.Equal(3, run.WaitPaused().Line);
                Assert.Equal("3", run.Local("c"));
                run.Debugger.StepOut();
                frame = run.WaitPaused();
                Assert.Equal("<module> 7", frame.CodeName + " " + frame.Line);
                run.Debugger.Continue();
                run.WaitEnd();
                Assert.Equal(3, run.Scope.GetVariable<int>("y"));
            }
        }

        [Fact]
        public void SetNextStatementJumpsOrReportsAndStaysPaused()
        {
            const string script =
@"def f():
    x = 1
    x = 2
    return x

y = f()
";
            using (var run = new ScriptRun(script, 3))
            {
                var information = new SemaphoreSlim(0);
                string message = null;
                run.Debugger.InformationReceived += (sender, e) => { message = e.Message; information.Release(); };
                run.Start();
                run.WaitPaused();

                run.Debugger.SetNextStatement(4);
                Assert.Equal(4, run.WaitPaused().Line);
                run.Debugger.SetNextStatement(6);
                Assert.True(information.Wait(30000));
                Assert.StartsWith("Unable to set the next statement", message);
                // No new pause event follows a failed jump, so the test waits on the dispatcher
                // directly.
                ScriptRun.WaitServed(run.Debugger);
                Assert.Equal(4, run.Debugger.SelectedFrame.Line);
                Assert.Contains("Paused", run.Debugger.MessageInfo);

                run.Debugger.SetNextStatement(3);
                Assert.Equal(3, run.WaitPaused().Line);
                run.Debugger.Continue();
                run.WaitEnd();
                Assert.Equal(2, run.Scope.GetVariable<int>("y"));
            }
        }

        [Fact]
        public void SelectedFrameDrivesLocalsAndConsole()
        {
            using (var run = new ScriptRun(Script, 2))
            {
                run.Start();
                run.WaitPaused();
                // Frame 0 is the innermost frame (add), so frame 1 is the module frame that called
                // it.
                var caller = run.Debugger.CallStack.GetFrame(1);
                run.Debugger.SelectFrame(caller).Wait();

                Assert.Same(caller, run.Debugger.SelectedFrame);
                Assert.Equal("1", run.Local("x"));
                // Locals follow the selected frame: the module frame has x but not add's parameter
                // a. The console evaluates in that frame as well.
                Assert.Null(run.Local("a"));
                Assert.Equal("1", run.Debugger.Console.Execute("x").Result);
                run.Debugger.Continue();
                run.WaitEnd();
            }
        }

        [Fact]
        public void OutputReachesTheDebuggerWhileAttached()
        {
            using (var run = new ScriptRun(Script))
            {
                var output = new List<string>();
                run.Debugger.OutputStreamReceived += (sender, e) => output.Add(e.Value);
                run.Start();
                run.WaitEnd();
                // The pieces of output are joined and trimmed, so the check does not depend on how
                // the text is split into writes or on the trailing newline.
                Assert.Equal("y is 3", string.Concat(output).Trim());

                run.Debugger.Detach();
                output.Clear();
                // After Detach, running the same file in a fresh scope must raise no output
                // events.
                run.Engine.ExecuteFile(run.File.FilePath, run.Engine.CreateScope());
                Assert.Empty(output);
            }
        }

        [Fact]
        public void ExceptionInDebuggableFileIsReportedOnceAndPauses()
        {
            const string script =
@"def f(n):
    return 10 / n

def g():
    return f(0)

try:
    g()
except ZeroDivisionError:
    caught = True
";
            using (var run = new ScriptRun(script))
            {
                var thrown = new List<PythonExceptionThrownEventArgs>();
                run.Debugger.PythonExceptionThrown += (sender, e) => thrown.Add(e);
                run.Start();
                var frame = run.WaitPaused();
                // The pause is in the innermost frame where the exception was raised.
                Assert.Equal("f 2", frame.CodeName + " " + frame.Line);
                run.Debugger.Continue();
                run.WaitEnd();

                // Only one report is expected, even though the exception passes through three
                // frames. TracebackException skips an exception object it has already reported.
                var exception = Assert.Single(thrown);
                Assert.Equal(2, exception.Line);
                Assert.StartsWith("ZeroDivisionError(", run.Engine.Operations.Format(exception.PythonException));
                // Pausing on the exception does not stop the script's own except clause from
                // handling it.
                Assert.True(run.Scope.GetVariable<bool>("caught"));
            }
        }

        [Fact]
        public void OnlyListedSourceFilesAreDebugged()
        {
            using (var run = new ScriptRun(Script, 2))
            {
                // This second copy of the script is not in SourceFilesByProjectName, so its
                // breakpoint must not pause. run.File's breakpoint does not match either, because
                // a different file is running.
                var unlisted = ScriptRun.WriteScript(Script);
                run.Debugger.BreakpointCollection.ToggleBreakPoint(new Breakpoint(2, unlisted));
                run.Start(unlisted.FilePath);
                run.WaitEnd();

                var changed = 0;
                run.Debugger.SourceFilesChanged += (sender, e) => changed++;
                // Replacing the file map raises SourceFilesChanged once and leaves the state
                // Stopped. It also drops the breakpoints of files that are no longer listed, so
                // only the unlisted file's breakpoint remains.
                run.Debugger.SourceFilesByProjectName = new Dictionary<string, IEnumerable<ISourceFile>> { { "test", new[] { unlisted } } };
                Assert.Equal(1, changed);
                Assert.Equal(DebugState.Stopped, run.Debugger.State);
                Assert.Equal(new ISourceFile[] { unlisted }, run.Debugger.BreakpointCollection.All().Select(b => b.SourceFile));

                run.Start(unlisted.FilePath);
                Assert.Equal(unlisted, run.WaitPaused().SourceFile);
                run.Debugger.Continue();
                run.WaitEnd();
            }
        }

        [Fact]
        public void MacroPausesAtItsBreakpointsAndStopMacroDetaches()
        {
            var macroFile = ScriptRun.WriteScript("a = 1\nb = 2\nc = 3\n");
            var engine = IronPython.Hosting.Python.CreateEngine(new Dictionary<string, object> { { "Tracing", true } });
            var scope = engine.CreateScope();
            var macro = new MacroScriptEngine(scope, macroFile, null);
            var paused = new SemaphoreSlim(0);
            macro.StateChanged += (sender, e) => { if (e.State == DebugState.Paused) paused.Release(); };
            macro.BreakpointCollection.ToggleBreakPoint(new Breakpoint(2, macroFile));
            macro.BreakpointCollection.ToggleBreakPoint(new Breakpoint(3, macroFile));

            var thread = new Thread(macro.ExecuteMacro);
            thread.Start();
            Assert.True(paused.Wait(30000));
            // The call stack is read only once the dispatcher serves the pause.
            ScriptRun.WaitServed(macro);
            Assert.Equal(2, macro.CallStack.InnerMostFrame.Line);
            // After StopMacro the thread ends without a second pause, because the count stays 0
            // once the first release is consumed. The state is Stopped and the macro still ran to
            // the end, so c is 3.
            macro.StopMacro();
            Assert.True(thread.Join(30000));

            Assert.Equal(0, paused.CurrentCount);
            Assert.Equal(DebugState.Stopped, macro.State);
            Assert.Same(scope, macro.Console.Scope);
            Assert.Equal(3, scope.GetVariable<int>("c"));
        }
    }
}
