/*
 * Event data wrapping one informational text message, which listeners may also overwrite through
 * the public setter.
 */
using System;

namespace Melmedex.ACT.Debugger
{
    public class InformationReceivedEventArgs : EventArgs
    {
        public InformationReceivedEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
    }
}
