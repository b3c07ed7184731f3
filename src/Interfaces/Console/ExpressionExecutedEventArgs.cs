/*
 * Carries a line typed into the console together with the formatted result it produced; both are
 * fixed once created.
 */
using System;

namespace Melmedex.ACT.Interfaces.Console
{
    public class ExpressionExecutedEventArgs : EventArgs
    {
        public ExpressionExecutedEventArgs(string expression, string result)
        {
            Expression = expression;
            Result = result;
        }

        public string Expression { get; private set; }

        public string Result { get; private set; }
    }
}
