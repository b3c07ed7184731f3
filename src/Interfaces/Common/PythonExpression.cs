/*
 * Pairs a piece of Python text with its result, which can be set later and raises a change
 * notification so bound views refresh.
 */
using System.ComponentModel;

namespace Melmedex.ACT.Interfaces.Common
{
    public class PythonExpression : IPythonData, INotifyPropertyChanged
    {
        readonly string _name;
        PythonResult _result;
        public event PropertyChangedEventHandler PropertyChanged;

        public PythonExpression(string name, PythonResult result = null)
        {
            _name = name;
            _result = result;
        }

        public string Name
        {
            get { return _name; }
        }

        public PythonResult Result
        {
            get { return _result; }
            set
            {
                _result = value;
                // The event names Result, the only property that can change.
                if (PropertyChanged != null)
                    PropertyChanged.Invoke(this, new PropertyChangedEventArgs("Result"));
            }
        }
    }
}
