using System;
using System.Collections.Generic;
using IronPython.Runtime;
using IronPython.Runtime.Operations;

namespace Melmedex.ACT.Interfaces.Common
{
    public class PythonResult
    {
        public PythonResult(object value)
        {
            Value = value;
            // The text is computed once, here, so a later change to the object does not show in
            // FormattedValue.
            FormattedValue = Format(value);
        }

        public object Value { get; private set; }

        /// <summary>
        /// The Python repr of the value, or the Python error text when the value is an exception or its repr fails.
        /// </summary>
        public string FormattedValue { get; private set; }

        /// <summary>
        /// The attributes of the value, null until they are evaluated.
        /// </summary>
        public IList<IPythonData> Properties { get; set; }

        static string Format(object value)
        {
            var exception = value as Exception;
            if (exception == null)
            {
                try
                {
                    return PythonOps.Repr(DefaultContext.Default, value);
                }
                catch (Exception reprException)
                {
                    // A __repr__ that fails (an object not fully built yet) shows its error as the value.
                    exception = reprException;
                }
            }

            string message, typeName;
            // Both an exception value and a failed repr end up as Python's message text, e.g.
            // "NameError: name 'zz' is not defined".
            DefaultContext.DefaultPythonContext.GetExceptionMessage(exception, out message, out typeName);
            return message;
        }
    }
}
