/*
 * These tests check the host side. One runs the DebugScript example as a separate process, with
 * the logger pointed at a temporary file, then reads the example's output and the trace it wrote.
 * The other checks that OutputDebugStream raises an event for each write.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Melmedex.ACT.Debugger.Tests
{
    public class HostTests
    {
        [Fact]
        public void LoggerWritesTheTraceToTheFileAndDisposeClosesIt()
        {
            // The logger is one per process and Dispose closes it: the example runs as a host process of its own.
            var script = ScriptRun.WriteScript("x = 1\ny = 2\n");
            var log = Path.GetTempFileName();
            var start = new ProcessStartInfo("dotnet", "DebugScript.dll \"" + script.FilePath + "\" 2")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = AppContext.BaseDirectory
            };
            // The logger target is passed as a file URI in the environment.
            start.Environment["ACT_DEBUGGER_LOGGER"] = new Uri(log).AbsoluteUri;
            using (var host = Process.Start(start))
            {
                host.StandardInput.WriteLine("x + 1");
                // At the pause, x + 1 prints 2. Closing stdin makes ReadLine return null, which
                // the example treats as continue, so the script runs to the end.
                host.StandardInput.Close();
                var output = host.StandardOutput.ReadToEnd();
                Assert.True(host.WaitForExit(60000));
                Assert.Contains("[paused] <module> line 2", output);
                Assert.Contains("  2", output);
            }
            var trace = File.ReadAllLines(log);
            Assert.Contains(trace, line => line.StartsWith("DEBUGGER ATTACHED."));
            Assert.Contains(trace, line => line.StartsWith("DEBUGGER PAUSED."));
            // The stop line is the last one in the file, written when disposing the debugger
            // closes the logger.
            Assert.StartsWith("*** Logging stopped: ", trace.Last());
        }

        [Fact]
        public void OutputDebugStreamRaisesEachWrittenText()
        {
            var stream = new OutputDebugStream(new MemoryStream());
            var received = new System.Collections.Generic.List<string>();
            stream.OutputReceived += (sender, e) => received.Add(e.Output);
            // Each Write raises one event carrying exactly the text written, in order.
            stream.Write("first");
            stream.Write("second");
            Assert.Equal(new[] { "first", "second" }, received);
        }
    }
}
