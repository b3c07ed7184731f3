/*
 * A TextWriter that turns script output into StreamReceived events, drops blank chunks, and
 * remembers the last forwarded text so callers can read or clear it.
 */
using System;
using System.IO;
using System.Text;
using Melmedex.ACT.Interfaces.Common;

namespace Melmedex.ACT.Debugger
{
    class PythonStreamWriter: TextWriter
    {
        public override Encoding Encoding { get { return System.Text.Encoding.UTF8; } }
        string _lastValue;
        public override void Write(string value)
        {
            // Null or whitespace-only writes are ignored, so LastValue keeps the previous text.
            if (!string.IsNullOrWhiteSpace(value) && value!="\r\n")
            {
                _lastValue = value;
                OnStreamReceived(new StreamReceivedEventArgs(value));
            }
        }

        public string LastValue { get { return _lastValue; } }

        public void ClearLastValue()
        {
            _lastValue = "";
        }

        protected virtual void OnStreamReceived(StreamReceivedEventArgs streamReceivedEventArgs)
        {
            // Copying the handler first avoids a race if the last subscriber leaves between the
            // check and the call.
            var eh = StreamReceived;
            if (eh != null)
                eh(this, streamReceivedEventArgs);
        }

        public event EventHandler<StreamReceivedEventArgs> StreamReceived;
    }
}
