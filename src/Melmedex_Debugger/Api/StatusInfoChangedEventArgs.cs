namespace Melmedex.ACT.Debugger
{
    using System;

    /// <summary>
    /// EventArgs object that occurs when the debugger message info has changed.
    /// </summary>
    public class StatusInfoChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Creates a new StatusInfoChangedEventArgs object.
        /// </summary>
        public StatusInfoChangedEventArgs(string statusInfo)
        {
            Info = statusInfo;
        }

        /// <summary>
        /// Provides the status info.
        /// </summary>
        public string Info { get; private set; }
    }
}
