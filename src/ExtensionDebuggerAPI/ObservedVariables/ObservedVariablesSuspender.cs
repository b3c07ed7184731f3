/*
 * Raises ObservedVariables.SuspendedCount on construction and lowers it on Dispose, so a using
 * block marks a suspended span and nested suspenders stack.
 */
using System;

namespace Melmedex.ACT.Debugger
{
    internal class ObservedVariablesSuspender : IDisposable
    {
        readonly ObservedVariables _observedVariables;
        
        internal ObservedVariablesSuspender(ObservedVariables observedVariables)
        {
            _observedVariables = observedVariables;
            _observedVariables.SuspendedCount++;
        }

        public void Dispose()
        {
            _observedVariables.SuspendedCount--;
        }
    }
}
