/*
 * Supplies the debugger's status texts, each passed through Message.Format on every read. The
 * Stopped and Listening texts splice in the context name given at construction; for example, a
 * context of Mechanical yields "Attached to Mechanical. Listening to extension events...".
 */
using Melmedex.Core.Locale;

namespace Melmedex.ACT.Debugger
{
    class StatusInfo 
    {
        readonly string _contextName;
        public StatusInfo(string contextName) 
        {
            _contextName = contextName;
        }
        public string Stopped
        {
            // The name is concatenated into the text before Message.Format is called, so the
            // formatted string differs for each context.
            get { return Message.Format("Stopped. Press \"Attach to "+ _contextName +"\" to start debugging extensions."); }
        }

        public string Running
        {
            get { return Message.Format("Running in background..."); }
        }

        public string Paused
        {
            get { return Message.Format("Paused."); }
        }

        public string Listening
        {
            get { return Message.Format("Attached to "+ _contextName +". Listening to extension events..."); }
        }

        public string EvaluatingWatch
        {
            get { return Message.Format("Evaluating watch expressions..."); }
        }

        public string EvaluatingLocals
        {
            get { return Message.Format("Evaluating locals..."); }
        }
    }
}
