/*
 * Carries out the debugger's evaluation requests while it is paused. Expressions run in the
 * selected frame's scope through the engine's dispatcher, and afterward the watch list and locals
 * can be refreshed. Most entry points return at once unless the state is Paused. The watch and
 * locals refreshes set IsBusy and a status message around their work. AddWatch and ReplaceWatch
 * try one evaluation of the new expression before putting it in the list.
 */
using System;
using System.Threading.Tasks;
using Melmedex.ACT.Interfaces.Common;

namespace Melmedex.ACT.Debugger
{
    public class OperationExecutor
    {
        readonly DebuggerEngine _debugger;
        readonly PythonPropertyEvaluation _propertyEvaluation;
        internal OperationExecutor(DebuggerEngine debugger)
        {
            _debugger = debugger;
            _propertyEvaluation = new PythonPropertyEvaluation(_debugger.Dispatcher);
        }

        public async Task ExecuteExpression(PythonExpression expression, bool updateWatches = true, bool updateLocals = true)
        {
            // In any state other than Paused the call does nothing, leaving expression.Result as
            // it was.
            if (_debugger.State != DebugState.Paused)
                return;

            Logger.Instance.WriteLine(new string('>', 4) + " Preparing to evaluate expression: " + expression.Name);
            // Evaluates against the scope of the frame currently selected in the debugger, via the
            // dispatcher; the log line that follows then reads the expression's Result.
            await new PythonExpressionExecutor(_debugger.SelectedFrame.Scope.InternalScope, _debugger.Dispatcher).Evaluate(expression).ConfigureAwait(false);
            Logger.Instance.WriteLine(new string('<', 4) + " Expression result: " + expression.Name + " = " + expression.Result.FormattedValue);
            // The watch refresh calls this method with both flags false, which stops it from
            // re-entering UpdateWatches for every watch.
            if (updateWatches)
                await UpdateWatches().ConfigureAwait(false);
            if(updateLocals)
                UpdateLocals();
        }

        public async Task UpdateWatches()
        {
            if (_debugger.State != DebugState.Paused)
                return;

            Logger.Instance.WriteLine(new string('>', 4) + " Updating watches.");
            // IsBusy and the status message are set before the loop and restored to Paused in
            // finally, including when the loop ends early.
            _debugger.IsBusy = true;
            _debugger.MessageInfo = _debugger.StatusInfo.EvaluatingWatch;

            // The disposable returned by Watches.Suspend is held for the whole loop and disposed
            // on leaving it.
            using (_debugger.Watches.Suspend())
            {
                try
                {
                    foreach (var watch in _debugger.Watches)
                    {
                        Logger.Instance.WriteLine(new string('>', 6) + " Updating watch:" + watch.Name);
                        // Each watch is awaited in turn, so evaluations run one after another in
                        // list order.
                        await ExecuteExpression(watch, updateWatches: false, updateLocals: false).ConfigureAwait(false);
                    }
                }
                catch (InvalidOperationException)
                {
                    // Nothing to do if watch list was modified while evaluating
                    return;
                }
                finally
                {
                    _debugger.IsBusy = false;
                    _debugger.MessageInfo = _debugger.StatusInfo.Paused;
                }
            }
        }

        public void UpdateLocals()
        {
            if (_debugger.State != DebugState.Paused)
                return;

            _debugger.IsBusy = true;
            _debugger.MessageInfo = _debugger.StatusInfo.EvaluatingLocals;
            _debugger.SelectedFrame.Scope.UpdateVariables();
            _debugger.IsBusy = false;
            _debugger.MessageInfo = _debugger.StatusInfo.Paused;
        }

        public async Task EvaluateProperties(IPythonData pythonData)
        {
            if (_debugger.State != DebugState.Paused)
                return;

            // Properties that are already loaded are kept; a null Result or null Properties means
            // they still need evaluating.
            if (pythonData.Result?.Properties != null)
                return;

            Logger.Instance.WriteLine(new string('>', 4) + " Preparing to evaluate the property: " + pythonData.Name);
            await _propertyEvaluation.Evaluate(pythonData).ConfigureAwait(false);
            Logger.Instance.WriteLine(new string('<', 4) + " Property evaluated: " + pythonData.Name);
        }

        public async Task ChangeObservedVariable(PythonExpression observedVariable, string value)
        {
            // The assignment is built as text: for example, name x and value 5 give the expression
            // "x=5", which then runs with watches and locals refreshed.
            if (!string.IsNullOrWhiteSpace(value))
            {
                Logger.Instance.WriteLine(new string('>', 4) + " Preparing to assign expression: " + observedVariable.Name + "= " + value);
                var expression = new PythonExpression(observedVariable.Name + "=" + value);
                await ExecuteExpression(expression).ConfigureAwait(false);
                Logger.Instance.WriteLine(new string('<', 4) + " Expression assigned: " + observedVariable.Name);
            }
            else
                _debugger.RaiseInfoMessage("A value cannot be assigned to an undefined expression.");            
        }

        public async Task AddWatch(string value)
        {
            var newWatch = new PythonExpression(value);
            // The new watch is evaluated once before it joins the list; if the debugger is not
            // paused, it is added with no result.
            await _debugger.OperationExecutor.ExecuteExpression(newWatch, updateWatches:false, updateLocals: false).ConfigureAwait(false);
            _debugger.Watches.Add(newWatch);
        }

        public void RemoveWatch(PythonExpression watch)
        {
            _debugger.Watches.Remove(watch);
        }

        public async Task ReplaceWatch(PythonExpression watch, string value)
        {
            // If the new text matches the current watch, there is nothing to replace, so no
            // evaluation happens.
            if (watch.Name == value)
                return;

            var newWatch = new PythonExpression(value);
            await _debugger.OperationExecutor.ExecuteExpression(newWatch, updateWatches: false, updateLocals: false).ConfigureAwait(false);
            _debugger.Watches.Replace(watch, newWatch);
        }
    }
}
