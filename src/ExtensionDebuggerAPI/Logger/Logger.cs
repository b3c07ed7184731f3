/*
 * Provides a process-wide logger, created on first access to Instance and kept afterwards, chosen
 * by the ACT_DEBUGGER_LOGGER environment variable. A file URI selects FileLogger at its local
 * path. An unset, blank or non-file value selects NullLogger, which discards everything.
 */
using System;
using System.IO;

namespace Melmedex.ACT.Debugger
{
    abstract class Logger : IDisposable
    {
        static Logger _instance;
        public abstract void WriteLine(string line);
        public abstract void Dispose();

        public static Logger Instance
        {
            get
            {
                if (_instance == null)
                {
                    var loggerLocation = Environment.GetEnvironmentVariable("ACT_DEBUGGER_LOGGER");
                    if (string.IsNullOrWhiteSpace(loggerLocation))
                        _instance = new NullLogger();
                    else
                    {
                        var uri = new Uri(loggerLocation);
                        _instance = uri.IsFile ? new FileLogger(uri.LocalPath) : new NullLogger();
                    }
                }
                return _instance;
            }
        }

        internal class NullLogger : Logger
        {
            public NullLogger()
            {
            }

            public override void WriteLine(string line)
            {
            }

            public override void Dispose()
            {
            }
        }

        internal class FileLogger : Logger
        {
            readonly StreamWriter _textWriter;

            public FileLogger(string path)
            {
                try
                {
                    // Overwrites any existing file rather than appending.
                    _textWriter = new StreamWriter(path, false);
                }
                catch (IOException)
                {
                    // If the file cannot be opened, for example because another process holds it,
                    // writes go to StreamWriter.Null and are discarded, this notice included.
                    _textWriter = StreamWriter.Null;
                    _textWriter.WriteLine("Logger already used and cannot be accessed by another process...");
                }
                _textWriter.WriteLine("*** Logging started: " + DateTime.Now + " ***");
            }

            public override void WriteLine(string line)
            {
                var threadId   = System.Threading.Thread.CurrentThread.ManagedThreadId;
                // Pads the text to 120 columns so the thread ids line up. Flushing after every
                // line keeps the file current while the process runs.
                _textWriter.WriteLine(line.PadRight(120, ' ') + " THREAD_ID=" + threadId);
                _textWriter.Flush();
            }

            public override void Dispose()
            {
                _textWriter.WriteLine("*** Logging stopped: " + DateTime.Now + " ***");
                _textWriter.Flush();
                _textWriter.Close();
            }
        }
    }
}
