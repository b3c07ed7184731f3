namespace Melmedex.ACT.Debugger
{
    using Melmedex.ACT.Interfaces.Common;
    using IronPython.Runtime;
    using IronPython.Runtime.Exceptions;
    using Microsoft.Scripting.Hosting;
    using System;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// Represents a Stack frame.
    /// </summary>
    public class StackFrame : IEquatable<StackFrame>
    {
        #region Private members

        private readonly TraceBackFrame _frame;
        private FrameScope _scope;
        private readonly ScriptEngine _engine;
        private readonly Thread _thread;

        #endregion

        #region Constructor

        internal StackFrame(TraceBackFrame frame, ScriptEngine engine)
        {
            this._frame = frame;
            this._engine = engine;
            // Records the thread that was running when the frame was captured, which is the traced
            // thread.
            this._thread = Thread.CurrentThread;
            this._scope = null;
        }
        #endregion

        #region Public Methods

        public override string ToString()
        {
            return CodeName + " -line=" + Line + " -file=" + SourceFile;
        }

        #region IEquatable

        public bool Equals(StackFrame other)
        {
            // Frames with the same code name, line and file path are equal even when they are
            // different invocations, such as recursive calls. Passing null throws.
            return ToString().Equals(other.ToString());
        }

        #endregion
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets Source file information where the frame was paused.
        /// </summary>
        public ISourceFile SourceFile
        {
            get
            {
                // Code without an existing file on disk, such as code compiled from a string,
                // gives null.
                string file = this._frame.f_code.co_filename;
                if (!File.Exists(file))
                {
                    return null;
                }
                // A new object is created on each read, so compare source files with Equals, not
                // by reference.
                return new SourceFile(file);
            }
        }
        
        /// <summary>
        /// Gets the line (1-based) where the execution has been paused.
        /// </summary>
        public int Line
        {
            get => (int)this._frame.f_lineno;
            // Writing the line moves the next statement of a live frame. The interpreter may
            // reject the move and throw.
            internal set => this._frame.f_lineno = value;
        }

        /// <summary>
        /// Gets the name of the code where the execution has been paused.
        /// </summary>
        public string CodeName => this._frame.f_code.co_name;

        /// <summary>
        /// Gets the associated scope to this stack frame.
        /// </summary>
        public FrameScope Scope
        {
            get
            {
                // Built once per StackFrame and cached. Later frame changes reach it only through
                // FrameScope.UpdateVariables.
                if(_scope == null)
                {
                    this._scope = new FrameScope(this._engine.CreateScope());
                    // Globals are pushed into the scope before locals, so a local overwrites a
                    // global of the same name. Locals are set only when f_locals is a
                    // PythonDictionary.
                    this._scope.SetGlobals(this._frame.f_globals);
                    if (this._frame.f_locals is PythonDictionary locals)
                    {
                        this._scope.SetLocals(locals);
                    }
                }
                return _scope;
            }
        }

        /// <summary>
        /// Gets the .NET thread where this stack frame belongs to.
        /// </summary>
        public Thread Thread => _thread;

        #endregion
    }
}
