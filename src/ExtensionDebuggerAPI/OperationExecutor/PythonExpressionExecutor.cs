using System;
using System.Threading.Tasks;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;
using Melmedex.ACT.Interfaces.Common;

namespace Melmedex.ACT.Debugger
{
    internal class PythonExpressionExecutor
    {
        readonly ScriptScope _scope;
        readonly IAsyncDispatcher _dispatcher;

        public PythonExpressionExecutor(ScriptScope scope, IAsyncDispatcher dispatcher)
        {
            _scope = scope;
            _dispatcher = dispatcher;
        }

        /// <summary>
        /// Runs the expression on the dispatcher's thread and sets its result.
        /// </summary>
        public Task Evaluate(PythonExpression expression)
        {
            return _dispatcher.EvaluateASync(() => Execute(expression));
        }

        /// <summary>
        /// Runs the expression (or statement) in the scope on the calling thread; a Python error becomes the result.
        /// </summary>
        public void Execute(PythonExpression expression)
        {
            try
            {
                var source = _scope.Engine.CreateScriptSourceFromString(expression.Name, SourceCodeKind.AutoDetect);
                expression.Result = new PythonResult(source.Execute(_scope));
            }
            catch (Exception exception)
            {
                expression.Result = new PythonResult(exception);
            }
        }
    }
}
