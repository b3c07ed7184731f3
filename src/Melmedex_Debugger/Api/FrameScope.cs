namespace Melmedex.ACT.Debugger
{
    using IronPython.Runtime;
    using IronPython.Runtime.Types;
    using Microsoft.Scripting.Hosting;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Represents the scope of a frame.
    /// </summary>
    public class FrameScope
    {
        #region Private members

        [Flags]
        internal enum VariableTypes
        {
            /// <summary>
            /// Flag values can be combined: Locals | Global (3) selects both dictionaries.
            /// </summary>
            Locals = 1,
            Global = 2
        };

        private PythonDictionary _localDictionary;
        private PythonDictionary _globalDictionary;
        private readonly ScriptScope _internalScope;
        private readonly object _locker;
        #endregion

        #region Constructors

        internal FrameScope(ScriptScope scope, ObservedVariables locals=null)
        {
            this._internalScope = scope;
            this._localDictionary = null;
            this._globalDictionary = null;
            this._locker = new object();    
        }
        #endregion

        #region Public events

        /// <summary>
        /// Raised when any of the variables has been modified.
        /// </summary>
        public event EventHandler<EventArgs> VariableChanged;
        #endregion

        #region Internal methods

        internal void SetLocals(PythonDictionary locals)
        {
            // A null dictionary is ignored and the previous one is kept.
            if (locals != null)
            {
                this._localDictionary = locals;
                // Copies entries into the script scope so console expressions can read them by
                // name.
                UpdateScopeVariables(_localDictionary);
            }
        }

        internal void SetGlobals(PythonDictionary globals)
        {
            if(globals!=null)
            {
                this._globalDictionary = globals;
                UpdateScopeVariables(_globalDictionary);
            }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Gets a dictionary containing all the variables/values for this given scope. Local variables added in the session will be missing.
        /// Use <see cref="FrameScope.UpdateVariables()"/> for updating them.
        /// </summary>
        /// <returns></returns>
        public PythonDictionary GetAllVariables()
        {
            PythonDictionary variables = new PythonDictionary();
            // Globals are copied first and locals second, so a local replaces a global of the same
            // name. Example: global x=1 and local x=2 gives x=2.
            if(this._globalDictionary != null)
            {
                foreach(KeyValuePair<object, object> value in this._globalDictionary)
                {
                    variables[value.Key] = value.Value;
                }
            }
            // Expects SetLocals to have been given a dictionary.
            foreach (KeyValuePair<object, object> value in this._localDictionary)
            {
                variables[value.Key] = value.Value;
            }
            return variables;
        }
        #endregion

        #region Internal properties

        internal ScriptScope InternalScope => _internalScope;


        #endregion

        #region Private methods

        private void UpdateScopeVariables(PythonDictionary variables)
        {
            foreach (KeyValuePair<object, object> value in variables)
            {
                // Scope variable names are the key's ToString text.
                this._internalScope.SetVariable(value.Key.ToString(), value.Value);
            }
        }

        /// <summary>
        /// Updates the variables of this frame.
        /// </summary>
        public void UpdateVariables()
        {
            lock (_locker)
            {
                // Existing entries are refreshed from the scope first. Only then are names that
                // are new in the scope added, and a single change event is raised.
                UpdateVariables(VariableTypes.Locals | VariableTypes.Global);
                AddNewLocalVariables();
                OnVariablesChanged();
            }
        }

        private void AddNewLocalVariables()
        {
            var allVariables = GetAllVariables();
            // Any scope name that is missing from both dictionaries is added to the locals, even
            // if it was assigned as a global.
            foreach (string scopeVariableName in this._internalScope.GetVariableNames())
            {
                // When a new local variable is added during a session, it will be added to a scope but not to the locals dictionary.
                // To remedy this, we check all the scope variables names for tracking the new parameter added.
                if (!allVariables.ContainsKey(scopeVariableName))
                {
                    this._localDictionary.Add(scopeVariableName, this._internalScope.GetVariable(scopeVariableName));
                }
            }
        }

        private void UpdateVariables(VariableTypes variableTypes)
        {
            if (variableTypes.HasFlag(VariableTypes.Locals))
            {
                UpdateVariablesFromScope(_localDictionary);
            }
            if (variableTypes.HasFlag(VariableTypes.Global))
            {
                UpdateVariablesFromScope(_globalDictionary);
            }
        }

        private void UpdateVariablesFromScope(PythonDictionary variables)
        {
            // Pulls values back from the script scope into this frame's dictionary. Names missing
            // from the scope keep their old value.
            foreach (KeyValuePair<object, object> entry in variables)
            {

                if (_internalScope.TryGetVariable<object>(entry.Key.ToString(), out object value))
                {
                    // Builtin functions are never replaced.
                    if (entry.Value is BuiltinFunction)
                    {
                        continue;
                    }
                    if (entry.Value == null || !entry.Value.Equals(value))
                    {
                        try
                        {
                            // The key is removed and added again with the scope's value. If this
                            // fails for an entry, the error is ignored and the entry keeps its old
                            // value.
                            variables.pop(entry.Key);
                            variables.Add(entry.Key, value);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }

        private void OnVariablesChanged()
        {
            VariableChanged?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region Public properties

        /// <summary>
        /// Gets the python variables of local variable.
        /// Behavior while interpreter busy is undefined. Use <see cref="FrameScope.UpdateVariables()"/> method to update frame variable's values.
        /// </summary>
        public PythonDictionary Locals => _localDictionary;

        /// <summary>
        /// Gets the python variables of global variable.
        /// Behavior while interpreter busy is undefined. Use <see cref="FrameScope.UpdateVariables()"/> method to update frame variable's values.
        /// </summary>
        public PythonDictionary Globals => _globalDictionary; 
        #endregion
    }
}
