// The example plays the part of the host program (which is not part of this project): it creates the
// IronPython engine, runs one script under the debugger on a thread of its own, and drives the
// debugger from the main thread with commands read from standard input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IronPython.Hosting;
using Melmedex.ACT.Debugger;
using Melmedex.ACT.Interfaces.Common;

namespace DebugScript
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                System.Console.Error.WriteLine("usage: DebugScript SCRIPT.py LINE...");
                return 2;
            }

            var engine = Python.CreateEngine(new Dictionary<string, object> { { "Tracing", true } });
            var script = new SourceFile(args[0]);
            var debugger = new DebuggerEngine(engine, new Dictionary<string, IEnumerable<ISourceFile>> { { "example", new[] { script } } });
            foreach (var line in args.Skip(1))
                debugger.BreakpointCollection.ToggleBreakPoint(new Breakpoint(int.Parse(line), script));

            var ready = new AutoResetEvent(false);
            var finished = false;
            debugger.StateChanged += (sender, e) => System.Console.WriteLine("[state] " + e.State + ": " + debugger.MessageInfo);
            debugger.OutputStreamReceived += (sender, e) => System.Console.WriteLine("[output] " + e.Value.TrimEnd());
            debugger.PythonExceptionThrown += (sender, e) => System.Console.WriteLine("[exception] line " + e.Line + ": " + e.PythonException);
            debugger.InformationReceived += (sender, e) => { System.Console.WriteLine("[info] " + e.Message); ready.Set(); };
            debugger.SelectedStackFrameChanged += (sender, e) => ready.Set();

            debugger.Attach();
            var thread = new Thread(() =>
            {
                debugger.SetTrace();
                try
                {
                    engine.ExecuteFile(script.FilePath, engine.CreateScope());
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("[script error] " + e.Message);
                }
                finally
                {
                    debugger.StopTrace();
                    finished = true;
                    ready.Set();
                }
            });
            thread.Start();

            while (true)
            {
                ready.WaitOne();
                if (finished)
                    break;
                // The debugger reports a pause just before it serves the paused thread, and a step asked for in
                // between is lost: a round trip through it waits for that.
                SpinWait.SpinUntil(() => debugger.State == DebugState.Paused);
                debugger.OperationExecutor.EvaluateProperties(new PythonExpression("None", new PythonResult(null))).Wait();
                var frame = debugger.SelectedFrame;
                System.Console.WriteLine("[paused] " + frame.CodeName + " line " + frame.Line);
                foreach (var local in debugger.Locals.Items.Where(l => !l.Name.StartsWith("__")))
                    System.Console.WriteLine("  " + local.Name + " = " + local.Result.FormattedValue);
                PrintWatches(debugger);
                while (Command(debugger, System.Console.ReadLine()))
                {
                }
            }
            thread.Join();
            debugger.Dispose();
            System.Console.WriteLine("[done]");
            return 0;
        }

        static void PrintWatches(DebuggerEngine debugger)
        {
            foreach (var watch in debugger.Watches)
                System.Console.WriteLine("  watch " + watch.Name + " = " + watch.Result.FormattedValue);
        }

        /// <summary>
        /// Runs one command; returns true while the script stays paused.
        /// </summary>
        static bool Command(DebuggerEngine debugger, string command)
        {
            switch (command == null ? "c" : command.StartsWith("j ") || command.StartsWith("w ") ? command.Substring(0, 1) : command)
            {
                case "c":
                    debugger.Continue();
                    return false;
                case "s":
                    debugger.StepIn();
                    return false;
                case "n":
                    debugger.StepOver();
                    return false;
                case "o":
                    debugger.StepOut();
                    return false;
                case "j":
                    debugger.SetNextStatement(int.Parse(command.Substring(2)));
                    return false;
                case "w":
                    debugger.OperationExecutor.AddWatch(command.Substring(2)).Wait();
                    PrintWatches(debugger);
                    return true;
                default:
                    System.Console.WriteLine("  " + debugger.Console.Execute(command).Result);
                    // The debugger refreshes locals and watches after a console line; no step while it is busy.
                    SpinWait.SpinUntil(() => !debugger.IsBusy);
                    return true;
            }
        }
    }
}
