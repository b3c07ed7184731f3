/*
 * Runs lines of Python typed by the user and keeps their history, both in memory and, when a path
 * is given, in a file that the constructor reads back. Each line becomes an expression. It is
 * evaluated on the dispatcher's thread when one is set, or in place otherwise. Its formatted
 * result is returned and also raised through the event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Scripting.Hosting;
using Melmedex.ACT.Debugger;
using Melmedex.ACT.Interfaces.Common;
using Melmedex.ACT.Interfaces.Console;

namespace Melmedex.ACT.Console
{
    /// <summary>
    /// The Python console of the debugger window.
    /// </summary>
    public class ACTConsole
    {
        readonly string _consoleHistoryPath;
        readonly List<string> _history;
        public event EventHandler<ExpressionExecutedEventArgs> ExpressionExecuted;

        public ACTConsole(string consoleHistoryPath = null)
        {
            _consoleHistoryPath = consoleHistoryPath;
            _history = new List<string>();
            // A missing history file is not an error; the history simply starts empty.
            if (consoleHistoryPath != null && File.Exists(consoleHistoryPath))
                _history.AddRange(File.ReadAllLines(consoleHistoryPath));
        }

        /// <summary>
        /// The scope the typed Python runs in.
        /// </summary>
        public ScriptScope Scope { get; set; }

        /// <summary>
        /// Set while the debugger is attached: the typed Python then runs on the paused script's thread.
        /// </summary>
        public IAsyncDispatcher Dispatcher { get; set; }

        public IList<string> History
        {
            get { return _history; }
        }

        public async Task<string> Execute(string text)
        {
            // Blank input returns null and is neither recorded, run nor reported by the event.
            if (string.IsNullOrWhiteSpace(text))
                return null;

            _history.Add(text);
            if (_consoleHistoryPath != null)
                File.AppendAllLines(_consoleHistoryPath, new[] { text });

            var expression = new PythonExpression(text);
            var executor = new PythonExpressionExecutor(Scope, Dispatcher);
            // Without a dispatcher the line runs synchronously on the caller's thread, so the
            // returned task is already complete.
            if (Dispatcher != null)
                await executor.Evaluate(expression).ConfigureAwait(false);
            else
                executor.Execute(expression);

            var result = expression.Result.FormattedValue;
            if (ExpressionExecuted != null)
                ExpressionExecuted.Invoke(this, new ExpressionExecutedEventArgs(text, result));
            return result;
        }
    }
}
