/*
 * Carries one piece of text a stream produced, fixed once created.
 */
using System;

namespace Melmedex.ACT.Interfaces.Common
{
    public class StreamReceivedEventArgs : EventArgs
    {
        public StreamReceivedEventArgs(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }
}
