/*
 * Turns strings written through a StreamWriter into OutputReceived events carrying that text,
 * while keeping the wrapped stream reachable through OutputStream.
 */
namespace Melmedex.ACT.Debugger
{
    using System;
    using System.IO;

    public class OutputDebugStream : StreamWriter
    {
        #region Private members
        private Stream _outputStream;
        #endregion

        #region Public events
        public event EventHandler<OutputReceivedEventArgs> OutputReceived;
        #endregion

        #region Constructors
        public OutputDebugStream(Stream stream) : base(stream)
        {
            this._outputStream = stream;
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Only the string overload is overridden, and it raises the text as an event instead of
        /// passing it to the base writer's stream.
        /// </summary>
        public override void Write(string value)
        {
            OnOutputReceived(new OutputReceivedEventArgs() {Output = value});
        }

        protected virtual void OnOutputReceived(OutputReceivedEventArgs outputReceivedEventArgs)
        {
            // With no subscribers, the null-conditional invoke does nothing, so string writes are
            // dropped.
            OutputReceived?.Invoke(this, outputReceivedEventArgs);
        }
        #endregion

        #region Properties

        public Stream OutputStream => _outputStream;
        #endregion
    }

    #region OutputReceivedEventArgs
    public class OutputReceivedEventArgs: EventArgs
    {
        public string Output { get; set; }
    }
    #endregion
}
