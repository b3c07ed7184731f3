namespace Melmedex.ACT.Debugger
{
    using Melmedex.ACT.Interfaces.Common;
    using IronPython.Runtime;
    using static IronPython.Runtime.Exceptions.PythonExceptions;

    public partial class DebuggerEngine
    {
        private object _lastThrownException;

        /// <summary>
        /// Reports an exception raised in a debuggable file and pauses there, once for each exception object.
        /// </summary>
        /// <param name="payload">The (type, value, traceback) tuple.</param>
        private void TracebackException(object payload)
        {
            object exception = ((PythonTuple)payload)[1];
            StackFrame innerMostFrame = this._lastExecutedFrames.InnerMostFrame;
            ISourceFile sourceFile = innerMostFrame.SourceFile;
            if (!this.IsSourceFileLoaded(sourceFile) || exception == this._lastThrownException)
            {
                return;
            }
            this._lastThrownException = exception;
            PythonExceptionThrown?.Invoke(this, new PythonExceptionThrownEventArgs(exception as BaseException) { Line = innerMostFrame.Line });
            Break();
        }
    }
}
