namespace Melmedex.ACT.Debugger
{
    using Melmedex.ACT.Console;
    using Melmedex.ACT.Interfaces.Common;
    using Melmedex.ACT.Interfaces.Console;
    using IronPython.Compiler;
    using IronPython.Runtime;
    using IronPython.Runtime.Exceptions;
    using IronPython.Runtime.Operations;
    using Microsoft.Scripting.Hosting;
    using System;
    using System.IO;
    using System.Linq;
    using System.Collections.Generic;
    using System.Text;
    using System.Diagnostics;
    using System.Threading.Tasks;

    /// <summary>
    /// Main class of the debugger. 
    /// </summary>
    public partial class DebuggerEngine :IDisposable
    {
        #region Private members

        private readonly ScriptEngine _scriptEngine;
        private IDictionary<string, IEnumerable<ISourceFile>> _sourceFilesByProjectName;
        private readonly BreakpointCollection _breakpointCollection;
        private CallStack _lastExecutedFrames; 
        private CallStack _lastPausedFrames; 
        private StackFrame _selectedFrame;
        private readonly ObservedVariables _watches;
        private readonly ObservedVariables _locals;
        private int? _requestedNextLine;
        private readonly ACTConsole _console;

        private TracebackDelegate _tracebackDelegate;
        private readonly object _locker;
        private TraceManager _traceManager;
        private StepMode _stepMode;
        private DebugState _state;
        private readonly Dispatcher _dispatcher;
        private readonly OperationExecutor _operationExecutor;

        private readonly PythonStreamWriter _pythonStreamWriter;
        private readonly Stream _defaultOutputStream;
        private readonly StatusInfo _statusInfo;
        private string _messageInfo;
        private bool _isBusy; 
        #endregion

        #region Constructor and events

        /// <summary>
        /// Raised when the debug information has changed.
        /// </summary>
        public event EventHandler<StatusInfoChangedEventArgs> StatusInfoChanged;

        public event EventHandler<PythonExceptionThrownEventArgs> PythonExceptionThrown;

        public event EventHandler<InformationReceivedEventArgs> InformationReceived;

        public event EventHandler<StreamReceivedEventArgs> OutputStreamReceived;

        /// <summary>
        /// Raised when the current stack frame has changed.
        /// </summary>
        public event EventHandler<EventArgs> SelectedStackFrameChanged;

        /// <summary>
        /// Raised when the Debugging state has changed.
        /// </summary>
        public event EventHandler<StateChangedEventArgs> StateChanged;

        /// <summary>
        /// Raised when the source files collection has changed.
        /// </summary>
        public event EventHandler<EventArgs> SourceFilesChanged;

        /// <summary>
        /// Raised when the call stack has changed.
        /// </summary>
        public event EventHandler<CallStackChangedEventArgs> CallStackChanged;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructs a new instance of DebuggerEngine class.
        /// </summary>
        /// <param name="scriptEngine"></param>
        /// <param name="sourceFilesByProjectName"></param>
        /// <param name="consoleHistoryPath">If specified, the console history will be serialized to this path.</param>
        /// <param name="contextName">Optional name identifying this instance of the debugger engine.  Can be used when multiple
        /// GUIs communicate with a one instance of Mechanical, which launches multiple debuggers.  This will be displayed
        /// in the messages so you know which PID is being lost connection to, etc.</param>
        public DebuggerEngine(ScriptEngine scriptEngine, IDictionary<string, IEnumerable<ISourceFile>> sourceFilesByProjectName, string consoleHistoryPath = null, string contextName = "")
        {
            this._scriptEngine = scriptEngine;
            this._locker = new object();
            this._sourceFilesByProjectName = sourceFilesByProjectName;
            this._breakpointCollection = new BreakpointCollection();
            this._tracebackDelegate = null;
            this._traceManager = null;
            this._selectedFrame = null;
            this._lastExecutedFrames = null;
            this._state = DebugState.Stopped;
            this._dispatcher = new Dispatcher();
            this._console = new ACTConsole(consoleHistoryPath: consoleHistoryPath);
            this._console.ExpressionExecuted += OnExpressionExecuted;
            this._pythonStreamWriter = new PythonStreamWriter();
            this._pythonStreamWriter.StreamReceived += OnOutputStreamReceived;
            // Captured before Attach redirects the runtime output, so Detach can put the original
            // stream back.
            this._defaultOutputStream = this._scriptEngine.Runtime.IO.OutputStream;
            this._operationExecutor = new OperationExecutor(this);
            this._watches = new ObservedVariables();
            this._locals = new ObservedVariables();
            this._requestedNextLine = null;
            this._statusInfo = new StatusInfo(contextName);
            this._messageInfo = this._statusInfo.Stopped;
        }
		
        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets source files by project name.
        /// Setting this property defines the source files that are allowed for debugging. If a breakpoint is set up in the source file,
        /// is going to be removed.
        /// </summary>
        public IDictionary<string, IEnumerable<ISourceFile>> SourceFilesByProjectName
        {
            get => _sourceFilesByProjectName;
            set
            {
                // Detaching first leaves the engine Stopped, so the caller has to Attach again
                // after changing the file set.
                Detach();
                // Read the old file list before the field is replaced, because SourceFiles is
                // computed from the field.
                var oldFiles = SourceFiles;
                _sourceFilesByProjectName = value;
                SourceFilesChanged?.Invoke(this, EventArgs.Empty);
                // Breakpoints are dropped only for files that are no longer in any project,
                // matched with SourceFileComparer.
                var removed = oldFiles.Except(SourceFiles, new SourceFileComparer());
                BreakpointCollection.RemoveBreakpoints(removed);
            }
        }

        /// <summary>
        /// Gets the source files set up in this debugging session.
        /// </summary>
        public IEnumerable<ISourceFile> SourceFiles
        {
            get
            {
                // Builds a new flattened list on every call. A file listed under two projects
                // appears twice.
                List<ISourceFile> sourceFiles = new List<ISourceFile>();
                foreach (IEnumerable<ISourceFile> files in _sourceFilesByProjectName.Values)
                {
                    sourceFiles.AddRange(files);
                }
                return sourceFiles;
            }
        }

        /// <summary>
        /// Gets the BreakpointCollection.
        /// </summary>
        public BreakpointCollection BreakpointCollection => _breakpointCollection;

        /// <summary>
        /// Gets the current call stack.
        /// </summary>
        public CallStack CallStack
        {
            // This is the stack from the last pause, not the one from the latest trace event.
            get => _lastPausedFrames;
            private set
            {
                _lastPausedFrames = value;
                CallStackChanged?.Invoke(this, new CallStackChangedEventArgs(value));
            }
        }

        /// <summary>
        /// Gets the current StackFrame if any has been selected, null otherwise.
        /// </summary>
        public StackFrame SelectedFrame => this._selectedFrame;
        
        /// <summary>
        /// Gets the operation executor object.
        /// </summary>
        public OperationExecutor OperationExecutor => this._operationExecutor;

        /// <summary>
        /// Gets the current Dispatcher.
        /// </summary>
        internal Dispatcher Dispatcher => _dispatcher;

        /// <summary>
        /// Gets the console.
        /// </summary>
        public ACTConsole Console => this._console;

        /// <summary>
        /// Gets the Python engine used to debug.
        /// </summary>
        public ScriptEngine Engine => _scriptEngine;

        /// <summary>
        /// Gets the the Watch variables.
        /// </summary>
        public ObservedVariables Watches => this._watches;

        /// <summary>
        /// Gets the local variables for the current stack frame.
        /// </summary>
        public ObservedVariables Locals => this._locals;

        /// <summary>
        /// Gets current state of the debugger.
        /// </summary>
        public DebugState State
        {
            get => _state;
            internal set
            {
                // Assigning the current state does nothing and raises no StateChanged.
                if (value == _state)
                {
                    return;
                }
                _state = value;
                // MessageInfo is updated before StateChanged is raised, so StateChanged handlers
                // already see the matching message.
                switch (value)
                {
                    case DebugState.Listening:
                        MessageInfo = _statusInfo.Listening;
                        break;
                    case DebugState.Running:
                        MessageInfo = _statusInfo.Running;
                        break;
                    case DebugState.Paused:
                        MessageInfo = _statusInfo.Paused;
                        break;
                    case DebugState.Stopped:
                        MessageInfo = _statusInfo.Stopped;
                        break;
                    default:
                        break;
                }

                StateChanged?.Invoke(this, new StateChangedEventArgs(value));
            }
        }

        /// <summary>
        /// Gets whether the current step statement has finished or not.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            internal set
            {
                _isBusy = value;
            }
        }

        /// <summary>
        /// Gets the debugger message info.
        /// </summary>
        public string MessageInfo
        {
            get => _messageInfo;
            internal set
            {
                _messageInfo = value;
                OnStatusInfoChanged(_messageInfo);
            }
        }

        internal void RaiseInfoMessage(string message)
        {
            InformationReceived?.Invoke(this, new InformationReceivedEventArgs(message));
        }

        #endregion

        #region Debugger control APIs

        /// <summary>
        /// Attach the engine for debugging.
        /// </summary>
        public void Attach()
        {
            Logger.Instance.WriteLine("DEBUGGER ATTACHED.");
            // Order matters: the console gets the dispatcher and the trace manager exists before
            // the state moves to Listening. Python output is redirected only at the end.
            this._console.Dispatcher = this._dispatcher;
            this._traceManager = new TraceManager(this._scriptEngine, this.OnTracebackReceived);
            this.State = DebugState.Listening;
            this.Clean();
            this._scriptEngine.Runtime.IO.SetOutput(new PythonOutputStream(_pythonStreamWriter), _pythonStreamWriter);
        }

        /// <summary>
        /// Detach the engine.
        /// </summary>
        public void Detach()
        {
            Logger.Instance.WriteLine("DEBUGGER DETACHED.");
            this._tracebackDelegate = null;
            this._selectedFrame = null;
            this._lastExecutedFrames = null;
            // Restore the original output before disposing the writer, so later prints never reach
            // a disposed writer.
            this._scriptEngine.Runtime.IO.SetOutput(this._defaultOutputStream, Encoding.Default);
            this._pythonStreamWriter.Dispose();
            // Stopping the dispatcher releases a Break that is waiting in Run.
            this._dispatcher.Stop();
            this._traceManager = null;
            this._watches.Clear();
            this._locals.Clear();
            this.State = DebugState.Stopped;
            this._console.Dispatcher = null;
        }

        /// <summary>
        /// Sets the interpreter into trace mode.
        /// </summary>
        public void SetTrace()
        {
            // Does nothing until Attach has created the trace manager.
            if (this._traceManager == null)
            {
                return;
            }
            // Listening moves to Running. Only Running turns tracing on, so a Paused or Stopped
            // engine is left untouched.
            if (this._state == DebugState.Listening)
            { 
                State = DebugState.Running;
            }
            if (this._state == DebugState.Running)
            {
                this._traceManager.SetTrace();
            }
        }

        /// <summary>
        ///  Stop tracing the scripts.
        /// </summary>
        public void StopTrace()
        {
            if (_traceManager == null)
            {
                return;
            }
            if (this._state == DebugState.Running || this._state == DebugState.Listening || this._state == DebugState.Paused)
            {
                this._traceManager.UnsetTrace();
                // The state is reset to Listening only once the trace manager reports that tracing
                // has fully stopped.
                if (this._traceManager.IsTracing == false)
                {
                    this.Clean();
                }
            }
        }

        /// <summary>
        /// Selects a frame to analyze. Use this method to set the frame/variable context.
        /// </summary>
        /// <param name="stackFrame"></param>
        /// <returns></returns>
        public async Task SelectFrame(StackFrame stackFrame)
        {
            // SourceFile is null when the frame's file does not exist on disk.
            if (stackFrame.SourceFile == null)
            {
                // Don't update frame information if it doesn't have file information. This happens when the interpreter drops the scripting engine.
                return;
            }
            this._selectedFrame = stackFrame;
            Logger.Instance.WriteLine("Selected frame: " + stackFrame);
            // Locals are rebuilt and the console scope is switched before watches are evaluated,
            // so watches run against the selected frame.
            this.ResetLocals();
            this._console.Scope = SelectedFrame.Scope.InternalScope;
            await this._operationExecutor.UpdateWatches().ConfigureAwait(false);
            SelectedStackFrameChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Continue the execution thread.
        /// </summary>
        public void Continue()
        {
            if (_state != DebugState.Paused)
            {
                return;
            }
            lock (_locker)
            {
                Logger.Instance.WriteLine("CONTINUE DEBUGGING.");
                // Continue has no step target. Only enabled breakpoints pause again.
                this._tracebackDelegate = new TracebackDelegate(this.OnTracebackReceived);
                this._stepMode = StepMode.Continue;
                this.ExecuteStep();
            }
        }

        /// <summary>
        /// Steps into the execution thread.
        /// </summary>
        public void StepIn()
        {
            if (_state != DebugState.Paused)
            {
                return;
            }
            lock (_locker)
            {
                Logger.Instance.WriteLine("STEP IN FUNCTION.");
                this._tracebackDelegate = new TracebackDelegate(this.OnTracebackReceived);
                this._stepMode = StepMode.StepInto;
                this.ExecuteStep();
            }
        }

        /// <summary>
        /// Steps over the current thread.
        /// </summary>
        public void StepOver()
        {
            if (_state != DebugState.Paused)
            {
                return;
            }
            lock (_locker)
            {
                Logger.Instance.WriteLine("STEP OVER FUNCTION.");
                this._tracebackDelegate = new TracebackDelegate(this.OnTracebackReceived);
                this._stepMode = StepMode.StepOver;
                this.ExecuteStep();
            }
        }

        /// <summary>
        /// Steps out from the current thread execution.
        /// </summary>
        public void StepOut()
        {
            if (_state != DebugState.Paused)
            {
                return;
            }
            lock (_locker)
            {
                Logger.Instance.WriteLine("STEP OUT CURRENT FUNCTION TO FRAME: " + this._lastPausedFrames);
                // Step out keeps the current step delegate and only changes the mode.
                this._stepMode = StepMode.StepOut;
                this.ExecuteStep();
            }
        }

        private void ExecuteStep()
        {
            Logger.Instance.WriteLine("DEBUGGER RUNNING.");
            // State must be Running before the dispatcher is stopped. Otherwise the resumed trace
            // callback still sees Paused and ignores every event.
            this.State = DebugState.Running;
            this._dispatcher.Stop();
        }

        /// <summary>
        /// Sets the next line that will be executed after the interpreter resumes.
        /// </summary>
        /// <param name="line"></param>
        public void SetNextStatement(int line)
        {
            // Break reads this value after its dispatcher loop returns and then moves the paused
            // frame to the line.
            this._requestedNextLine = line;
            this.ExecuteStep();
        }
        #endregion

        #region Private methods

        private void Clean()
        {
            this._stepMode = StepMode.Continue;
            this.State = DebugState.Listening;
            this._tracebackDelegate = new TracebackDelegate(this.OnTracebackReceived);
            this._lastExecutedFrames = null;
            this._selectedFrame = null;
            // Also clears IronPython's function stack, so no frames from a previous run remain.
            PythonOps.GetFunctionStack().Clear();
        }

        private TracebackDelegate OnTracebackReceived(TraceBackFrame frame, string result, object payload)
        {
            // Returning null for the next trace function stops local tracing of this frame, as
            // with Python's settrace.
            if (this._state == DebugState.Stopped)
            {
                Logger.Instance.WriteLine("** OnTraceBackReceived " + result + " for frame: " + new StackFrame(frame, this._scriptEngine));
                return null;
            }

            // The executed stack is recorded for every event, including call and return, which
            // never pause.
            this._lastExecutedFrames = new CallStack(frame, this._scriptEngine);
            Logger.Instance.WriteLine("** OnTraceBackReceived " + result + ". New current frame is:" + this._selectedFrame);
            // While paused, for example when the console evaluates code, trace events are recorded
            // but never start another pause.
            if (_state == DebugState.Paused)
            {
                return this._tracebackDelegate;
            }
           
            switch (result)
            {
                case "line":
                    TracebackLine();
                    break;
                case "exception":
                    TracebackException(payload);
                    break;
                case "call":
                case "return":
                    break;
                default:
                    // Any event other than line, exception, call or return throws.
                    throw new NotImplementedException(string.Format("Traceback result '{0}' not supported.", result));
            }
            return this._tracebackDelegate;
        }

        private void TracebackLine()
        {
            StackFrame innerMostFrame = this._lastExecutedFrames.InnerMostFrame;
            ISourceFile sourceFile = innerMostFrame.SourceFile;
            // Code in files outside SourceFiles never pauses, even when stepping.
            if (!this.IsSourceFileLoaded(sourceFile))
            {
                // if the file is not listed as debuggeable.
                return;
            }
            // An enabled breakpoint takes priority over the step mode. Disabled breakpoints are
            // ignored.
            if (this._breakpointCollection.GetBreakpoint(sourceFile, innerMostFrame.Line)?.IsEnabled == true)
            {
                // Breakpoint reached
                Break();
                return;
            }
            switch (_stepMode)
            {
                case StepMode.StepInto:
                    InternalStepInto();
                    break;
                case StepMode.StepOver:
                    InternalStepOver();
                    break;
                case StepMode.StepOut:
                    InternalStepOut();
                    break;
                default:
                    break;
            }
        }
        
        private void InternalStepInto()
        {
            // Breaks when the second entry of the executed stack equals the frame that was paused.
            // Otherwise it falls back to step-over rules.
            if (this._lastExecutedFrames.Count() > 1)
            {
                if (_lastExecutedFrames.ElementAt(1).Equals(_lastPausedFrames.InnerMostFrame))
                {
                    Break();
                }
                else
                {
                    InternalStepOver();
                }
            }
            else
            {
                InternalStepOver();
            }
        }

        private void InternalStepOver()
        {
            // StackFrame.Equals compares code name, line and file as read at call time, not frame
            // identity.
            if (this._lastExecutedFrames.InnerMostFrame.Equals(this._lastPausedFrames.InnerMostFrame))
            {
                Break();
            }
            else
            {
                InternalStepOut();
            }
        }

        private void InternalStepOut()
        {
            // Breaks when the current innermost frame equals the second entry of the stack from
            // the last pause. A paused stack with a single frame never breaks here.
            if (this._lastPausedFrames.Count() > 1 && _lastPausedFrames.ElementAt(1).Equals(_lastExecutedFrames.InnerMostFrame))
            {
                Break();
            }
        }

        /// <summary>
        /// Method called when a breakpoint is reached.
        /// </summary>
        protected void Break()
        {
            Logger.Instance.WriteLine("DEBUGGER PAUSED.");
            // CallStack is assigned before State, so handlers reacting to Paused already see the
            // new stack.
            this.CallStack = this._lastExecutedFrames;
            this.State = DebugState.Paused;
            // SelectFrame runs on without being awaited. The dispatcher loop below keeps this
            // trace thread inside the pause until a step command stops it.
            this.SelectFrame(this.CallStack.InnerMostFrame);
            this._dispatcher.Run();

            if (this._requestedNextLine != null)
            {
                this.JumpToRequestedLine();
            }
        }

        private void JumpToRequestedLine()
        {
            Logger.Instance.WriteLine("Jump to line " + this._requestedNextLine.Value);
            try
            {
                // Writing the frame line can throw when the interpreter rejects the jump.
                this._lastExecutedFrames.InnerMostFrame.Line = _requestedNextLine.Value;
                // Cleared before re-breaking, so the new pause does not jump again.
                this._requestedNextLine = null;
                this.Break();
            }
            catch (Exception ex)
            {
                // After a failed jump the engine stays paused at the old line and waits for the
                // next command, which may request another jump.
                if(InformationReceived != null)
                {
                    // As most of the exceptions are thrown from python, we need to stay in the debugger. So we'll break again.
                    string message = string.Format("Unable to set the next statement:{0}{1}", Environment.NewLine, ex.Message);
                    InformationReceived(this, new InformationReceivedEventArgs(message));
                }
                this._requestedNextLine = null;
                this.State = DebugState.Paused;
                this._dispatcher.Run();

                if (this._requestedNextLine != null)
                {
                    this.JumpToRequestedLine();
                }
            }
        }

        private void ResetLocals()
        {
            Logger.Instance.WriteLine("Update locals...");
            FrameScope frameScope = this.SelectedFrame.Scope;
            // Fills the list now, then refreshes it whenever the frame scope reports variable
            // changes.
            UpdateLocals(this, null);
            frameScope.VariableChanged += UpdateLocals;
        }
        private void UpdateLocals(object sender, EventArgs e)
        {
            // Notifications are held while the list is cleared and refilled, so observers are
            // notified once at the end rather than for each variable.
            using (this._locals.Suspend())
            {
                this._locals.Clear();
                foreach (KeyValuePair<object, object> value in SelectedFrame.Scope.Locals)
                {
                    // Keys are shown through ToString, so non-string keys appear as their text
                    // form.
                    var local = new PythonExpression(value.Key.ToString(), new PythonResult(value.Value));
                    this._locals.Add(local);
                }
            }
        }

        /// <summary>
        /// Returns true when the source file contains the file associated in this debugging session.
        /// </summary>
        /// <param name="sourceFile"></param>
        /// <returns></returns>
        private bool IsSourceFileLoaded(ISourceFile sourceFile)
        {
            if (sourceFile == null)
            {
                return false;
            }
            try
            {
                // A FileNotFoundException raised while comparing files counts as not loaded
                // instead of ending the trace callback.
                return SourceFiles.Any(source => source.Equals(sourceFile));
            }
            catch (System.IO.FileNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// Receives python print statement and forwards them to the console.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnOutputStreamReceived(object sender, StreamReceivedEventArgs e)
        {
	        this.OutputStreamReceived?.Invoke(this, e);
        }

        private void OnStatusInfoChanged(string statusInfo)
        {
            StatusInfoChanged?.Invoke(this, new StatusInfoChangedEventArgs(statusInfo));
        }

        internal StatusInfo StatusInfo => _statusInfo;

        private async void OnExpressionExecuted(object sender, ExpressionExecutedEventArgs expressionExecutedEventArgs)
        {
            // Dispatcher is set only between Attach and Detach. Console expressions evaluated
            // while detached do not refresh locals or watches.
            if (this.Console.Dispatcher != null)
            {
                this.OperationExecutor.UpdateLocals();
                await this.OperationExecutor.UpdateWatches();
            }
        }
        #endregion

        #region IDisposable members
        /// <summary>
        /// Disposes all the memory allocated by the debugger.
        /// </summary>
        public void Dispose()
        {
            Detach();
            Logger.Instance.Dispose();
        }
        #endregion
    }
}
