/*
 * Runs one macro file under the debugger, handing the base engine that file as its only source
 * under the key "_macro" with the label "Mechanical", and pointing the console at the default
 * scope.
 */
using System.Collections.Generic;
using Microsoft.Scripting.Hosting;
using Melmedex.ACT.Interfaces.Common;

namespace Melmedex.ACT.Debugger
{
    public class MacroScriptEngine : DebuggerEngine
    {
        readonly ISourceFile _macroFile;
        readonly ScriptScope _defaultScope;

        public MacroScriptEngine(ScriptScope defaultScope, ISourceFile macroFile, string consoleHistoryPath) 
            : base(defaultScope.Engine, new Dictionary<string, IEnumerable<ISourceFile>>{ {"_macro", new List<ISourceFile>{macroFile}} }, consoleHistoryPath, "Mechanical")
        {           
            _defaultScope = defaultScope;
            _macroFile = macroFile;
            Console.Scope = _defaultScope;
        }

        public ISourceFile MacroFile { get { return _macroFile; } }

        public void ExecuteMacro()
        {
            Attach();
            SetTrace();
            try
            {
                _defaultScope.Engine.ExecuteFile(_macroFile.FilePath, _defaultScope);
            }
            catch
            {
                // Nothing to do
            }
            finally 
            {
                // Because this runs in finally, tracing is stopped, the console scope is reset and
                // the engine detaches even when the script throws; the exception itself is
                // swallowed.
                StopMacro(); 
            }
        }

        public void StopMacro()
        {
            StopTrace();
            Console.Scope = _defaultScope;
            Detach();
        }
    }
}
