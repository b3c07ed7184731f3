/*
 * Lists the attributes of a value as child entries, doing the work through the dispatcher so it
 * runs on the dispatcher's thread. Each attribute becomes a named expression holding its value.
 * The finished list then replaces the result's properties.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IronPython.Modules;
using IronPython.Runtime;
using Melmedex.ACT.Interfaces.Common;

namespace Melmedex.ACT.Debugger
{
    internal class PythonPropertyEvaluation
    {
        readonly IAsyncDispatcher _dispatcher;

        public PythonPropertyEvaluation(IAsyncDispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        /// <summary>
        /// Fills the properties of the data's result with its attributes, those starting with "__" left out.
        /// </summary>
        public Task Evaluate(IPythonData data)
        {
            return _dispatcher.EvaluateASync(() =>
            {
                var value = data.Result.Value;
                var properties = new List<IPythonData>();
                foreach (string name in Builtin.dir(DefaultContext.Default, value))
                {
                    // Names like __class__ are skipped; a single leading underscore is kept.
                    if (name.StartsWith("__"))
                        continue;
                    properties.Add(new PythonExpression(name, new PythonResult(GetAttribute(value, name))));
                }
                data.Result.Properties = properties;
            });
        }

        static object GetAttribute(object value, string name)
        {
            try
            {
                return Builtin.getattr(DefaultContext.Default, value, name);
            }
            catch (Exception exception)
            {
                // A failing lookup yields the exception as the value, so one bad attribute does
                // not stop the rest being listed.
                return exception;
            }
        }
    }
}
