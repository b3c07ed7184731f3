using System.IO;
using System.Linq;
using Melmedex.ACT.Console;
using Melmedex.ACT.Interfaces.Common;
using Xunit;

namespace Melmedex.ACT.Debugger.Tests
{
    public class EvaluationTests
    {
        const string Script =
@"class Point:
    def __init__(self):
        self.x = 3

    def __repr__(self):
        return 'Point(%d)' % self.x

    @property
    def bad(self):
        raise ValueError('no')

def add(a, b, f=abs):
    c = a + b
    return c

p = Point()
y = add(1, 2)
";

        [Fact]
        public void WatchesAreAddedReplacedRemovedAndReevaluated()
        {
            using (var run = new ScriptRun(Script, 13, 14))
            {
                run.Start();
                run.WaitPaused();
                var operations = run.Debugger.OperationExecutor;
                operations.AddWatch("a + b").Wait();
                operations.AddWatch("zz").Wait();
                operations.AddWatch("c").Wait();
                var watches = run.Debugger.Watches;
                Assert.Equal("3", watches[0].Result.FormattedValue);
                // A failed evaluation keeps the Python error text as the watch's value.
                Assert.Equal("NameError: name 'zz' is not defined", watches[1].Result.FormattedValue);

                var changes = 0;
                watches.VariablesChanged += (sender, e) => changes++;
                var replaced = watches[0];
                // changes should reach 1 after the replacement and the run of the old watch, and 2
                // after running the watch that is now at index 0.
                operations.ReplaceWatch(replaced, "a * 10").Wait();
                operations.ExecuteExpression(replaced, updateWatches: false, updateLocals: false).Wait();
                Assert.Equal(1, changes);
                operations.ExecuteExpression(watches[0], updateWatches: false, updateLocals: false).Wait();
                Assert.Equal(2, changes);
                operations.RemoveWatch(watches[1]);
                Assert.Equal(new[] { "a * 10", "c" }, watches.Items.Select(w => w.Name));
                // With a = 1, a * 10 gives 10.
                Assert.Equal("10", watches[0].Result.FormattedValue);

                run.Debugger.Continue();
                run.WaitPaused();
                Assert.Equal("3", watches[1].Result.FormattedValue);
                run.Debugger.Continue();
                run.WaitEnd();
            }
        }

        [Fact]
        public void ExpressionsAreEvaluatedAndVariablesChanged()
        {
            using (var run = new ScriptRun(Script, 14))
            {
                var messages = new System.Collections.Generic.List<string>();
                run.Debugger.InformationReceived += (sender, e) => messages.Add(e.Message);
                run.Start();
                run.WaitPaused();
                var operations = run.Debugger.OperationExecutor;
                var expression = new PythonExpression("a + b");
                operations.ExecuteExpression(expression).Wait();
                Assert.Equal("3", expression.Result.FormattedValue);

                var local = run.Debugger.Locals.Items.Single(l => l.Name == "c");
                // A blank value is refused with an information message and is not assigned.
                operations.ChangeObservedVariable(local, " ").Wait();
                Assert.Equal("A value cannot be assigned to an undefined expression.", Assert.Single(messages));
                // The new value is written into the paused frame, so add returns 10 and y becomes
                // 10.
                operations.ChangeObservedVariable(local, "10").Wait();
                Assert.Equal("10", run.Local("c"));

                run.Debugger.Continue();
                run.WaitEnd();
                Assert.Equal(10, run.Scope.GetVariable<int>("y"));
            }
        }

        [Fact]
        public void PropertiesOfALocalAreExpanded()
        {
            using (var run = new ScriptRun(Script, 3, 17))
            {
                run.Start();
                run.WaitPaused();
                Assert.Equal("AttributeError: 'Point' object has no attribute 'x'", run.Local("self"));
                run.Debugger.Continue();
                run.WaitPaused();
                // An evaluation that fails (nothing evaluated to expand) leaves the dispatcher serving the next one.
                Assert.Throws<System.AggregateException>(() => run.Debugger.OperationExecutor.EvaluateProperties(new PythonExpression("p")).Wait());
                var point = run.Debugger.Locals.Items.Single(l => l.Name == "p");
                // The local p already holds an evaluated result, which gives its attributes
                // something to expand.
                run.Debugger.OperationExecutor.EvaluateProperties(point).Wait();

                var properties = point.Result.Properties.ToDictionary(p => p.Name, p => p.Result.FormattedValue);
                Assert.Equal(new[] { "bad", "x" }, properties.Keys.OrderBy(k => k));
                Assert.Equal("3", properties["x"]);
                // The property that raises shows its error text in place of a value.
                Assert.Equal("ValueError: no", properties["bad"]);
                run.Debugger.Continue();
                run.WaitEnd();
            }
        }

        [Fact]
        public void ConsoleRunsInThePausedFrameAndKeepsItsHistory()
        {
            var historyPath = Path.GetTempFileName();
            using (var run = new ScriptRun(Script, 13))
            {
                // This second debugger shares the engine and source files and is given the history
                // file. Its console runs in its own scope without any pause.
                var debugger = new DebuggerEngine(run.Engine, run.Debugger.SourceFilesByProjectName, historyPath);
                var console = debugger.Console;
                console.Scope = run.Engine.CreateScope();
                Assert.Equal("2", console.Execute("1 + 1").Result);

                run.Start();
                run.WaitPaused();
                console = run.Debugger.Console;
                string executed = null;
                console.ExpressionExecuted += (sender, e) => executed = e.Expression + " -> " + e.Result;
                // A statement evaluates to None, and the assignment to b in the paused frame shows
                // up in the locals.
                Assert.Equal("None", console.Execute("b = 5").Result);
                Assert.Equal("b = 5 -> None", executed);
                Assert.Equal("5", run.Local("b"));
                // a = 1 plus the reassigned b = 5 gives 6.
                Assert.Equal("6", console.Execute("a + b").Result);
                Assert.Equal("NameError: name 'zz' is not defined", console.Execute("zz").Result);
                // Blank input gives a null result and is not added to the history.
                Assert.Null(console.Execute(" ").Result);
                Assert.Equal(new[] { "b = 5", "a + b", "zz" }, console.History);
                run.Debugger.Continue();
                run.WaitEnd();
            }
            // Reading the history file back gives only the line entered in the console that was
            // given that path.
            Assert.Equal(new[] { "1 + 1" }, new ACTConsole(historyPath).History);
        }
    }
}
