namespace Melmedex.ACT.Debugger
{
    using static IronPython.Runtime.Exceptions.PythonExceptions;
    using System;

    /// <summary>
    /// EventArgs object that occurs when a python exception is thrown. The event arguments provides the line of the exception.
    /// </summary>
    public class PythonExceptionThrownEventArgs : EventArgs
    {
        public PythonExceptionThrownEventArgs(BaseException exception)
        {
            PythonException = exception;
        }

        /// <summary>
        /// Provides the dynamic exception type that was thrown by the debugged script.
        /// </summary>
        public BaseException PythonException { get; set; }

        /// <summary>
        /// Provides the line (1-based) that has been paused by the debugger.
        /// </summary>
        public int Line { get; set; }
    }
}
