/*
 * Keeps an ordered list of PythonExpression items and raises VariablesChanged whenever the list is
 * changed or any held item reports PropertyChanged. The add, remove, replace and clear operations
 * take a private lock, while reads and enumeration go straight to the list. Notifications are held
 * back while SuspendedCount is above zero. Setting that count back to zero raises a single
 * VariablesChanged, so a batch of edits inside a Suspend block ends in one notification instead of
 * one per edit.
 */
namespace Melmedex.ACT.Debugger
{
    using Melmedex.ACT.Interfaces.Common;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;

    /// <summary>
    /// This class implements an observer pattern that notifies when the inner variables are modified.
    /// </summary>
    public class ObservedVariables
    {
        private readonly List<PythonExpression> _variables;
        private readonly object _locker;
        /// <summary>
        /// Number of active suspensions. While it is nonzero, OnVariablesChanged raises nothing.
        /// </summary>
        private int _suspendedCount;

        /// <summary>
        /// Occur when the watch variables are updated.
        /// </summary>
        public event EventHandler<EventArgs> VariablesChanged;

        /// <summary>
        /// A supplied list is copied with ToList, so later changes to the caller's list do not
        /// reach this collection. Each copied item is subscribed so that its property changes are
        /// forwarded.
        /// </summary>
        internal ObservedVariables(IList<PythonExpression> variables = null)
        {
            _locker = new object();
            if (variables == null)
            {
                _variables = new List<PythonExpression>();
            }
            else
            {
                _variables = variables.ToList();
                foreach (var variable in _variables)
                {
                    variable.PropertyChanged += OnVariablePropertyChanged;
                }
            }
        }

        /// <summary>
        /// Any assignment of zero raises a notification, even if the count was already zero.
        /// Assigning a nonzero value only records the count.
        /// </summary>
        internal int SuspendedCount
        {
            get => _suspendedCount;
            set
            {
                _suspendedCount = value;
                if (_suspendedCount == 0)
                {
                    NotifyChange();
                }
            }
        }

        /// <summary>
        /// Gets all the variables.
        /// </summary>
        public IEnumerable<PythonExpression> Items => _variables;

        /// <summary>
        /// Use this method for updating a series of observed variables into a dispose block.
        /// When calling observedVariables.Suspend() all the notifications will be suspended.
        /// Once the using scope is closed, all changes are notified.
        /// This method can be useful when the update operation is too slow when the observed variables is large.
        /// </summary>
        /// <returns></returns>
        public IDisposable Suspend()
        {
            return new ObservedVariablesSuspender(this);
        }

        private void OnVariablePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnVariablesChanged();
        }

        private void NotifyChange()
        {
            OnVariablesChanged();
        }

        protected virtual void OnVariablesChanged()
        {
            // Changes made while suspended are not queued or replayed one by one. The single
            // notification raised when SuspendedCount returns to zero stands in for all of them.
            if (VariablesChanged != null && _suspendedCount == 0)
            {
                VariablesChanged(this, EventArgs.Empty);
            }
        }

        #region Collection implementation

        public int Count => _variables.Count;

        public PythonExpression this[int index]
        {
            get => _variables[index];
            set
            {
                lock (_locker)
                {
                    // The old item is unsubscribed before it is overwritten, so its later property
                    // changes no longer raise VariablesChanged here.
                    _variables[index].PropertyChanged -= OnVariablePropertyChanged;
                    _variables[index] = value;
                    value.PropertyChanged += OnVariablePropertyChanged;
                    OnVariablesChanged();
                }
            }
        }

        public PythonExpression Replace(int index, string name)
        {
            var variable = new PythonExpression(name);
            this[index] = variable;
            return variable;
        }

        public void Replace(PythonExpression oldVariable, PythonExpression newVariable)
        {
            // IndexOf returns -1 when oldVariable is not in the list, and the indexer then throws
            // ArgumentOutOfRangeException before anything is changed.
            var index = _variables.IndexOf(oldVariable);
            this[index] = newVariable;
        }

        public int IndexOf(PythonExpression item)
        {
            return _variables.IndexOf(item);
        }

        public void RemoveAt(int index)
        {
            lock (_locker)
            {
                _variables.RemoveAt(index);
                OnVariablesChanged();
            }
        }

        public PythonExpression Add(string name)
        {
            var variable = new PythonExpression(name);
            Add(variable);
            return variable;
        }

        public void Add(PythonExpression variable)
        {
            lock (_locker)
            {
                _variables.Add(variable);
                variable.PropertyChanged += OnVariablePropertyChanged;
                OnVariablesChanged();
            }
        }

        public void Clear()
        {
            lock (_locker)
            {
                _variables.Clear();
                OnVariablesChanged();
            }
        }

        public bool Contains(PythonExpression item)
        {
            return _variables.Contains(item);
        }

        public bool Remove(PythonExpression variable)
        {
            lock (_locker)
            {
                var wasRemoved = _variables.Remove(variable);
                // The handler is detached and VariablesChanged is raised whether or not the item
                // was found. Only the returned flag tells the caller which case occurred.
                variable.PropertyChanged -= OnVariablePropertyChanged;
                OnVariablesChanged();

                return wasRemoved;
            }
        }

        /// <summary>
        /// The enumerator is the list's own and runs without the lock. Adding or removing items
        /// during enumeration makes the next MoveNext throw InvalidOperationException.
        /// </summary>
        public IEnumerator<PythonExpression> GetEnumerator()
        {
            return _variables.GetEnumerator();
        }

        #endregion
    }
}
