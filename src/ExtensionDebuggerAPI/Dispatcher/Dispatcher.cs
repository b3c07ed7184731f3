/*
 * Collects delegates as tasks in a BlockingTaskQueue: EvaluateASync creates each Task without
 * starting it, binds it to the queue's cancellation token, and returns it to the caller. Run
 * clears the stopped flag and hands the thread to the queue's WaitAndConsumeActionQueue, and Stop
 * disposes the queue and installs a fresh one so that later calls go to a new queue.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Melmedex.ACT.Interfaces.Common;

namespace Melmedex.ACT.Debugger
{
    public class Dispatcher : IAsyncDispatcher
    {
        BlockingTaskQueue _blockingTaskQueue;
        bool _isStopped;
        readonly object _locker;
        public Dispatcher() 
        {
            _blockingTaskQueue = new BlockingTaskQueue();
            // The dispatcher starts out stopped, so calling Stop before any Run does nothing.
            _isStopped = true;
            _locker = new object();
        }

        public Task<T> EvaluateASync<T>(Func<T>function)
        {
            lock (_locker)
            {
                // The task is created unstarted, so awaiting it waits until whatever consumes the
                // queue starts it.
                var task = new Task<T>(function, _blockingTaskQueue.CancellationToken);
                _blockingTaskQueue.Add(task);
                Logger.Instance.WriteLine(new string('>', 4) + " The Task " + task.Id + " -" + function.Method.Name + "- is added to the blocking collection.");
                return task;
            }
        }

        public Task EvaluateASync(Action action)
        {
            var task = new Task(action, _blockingTaskQueue.CancellationToken);
            _blockingTaskQueue.Add(task);
            Logger.Instance.WriteLine(new string('>', 4) + " The Task " + task.Id + " -" + action.Method.Name + "- is added to the blocking collection.");
            return task;
        }

        internal Task Run()
        {
            _isStopped = false;
            _blockingTaskQueue.WaitAndConsumeActionQueue();
            // Returns an already completed task once the queue's consumer call returns.
            return Task.FromResult(false);
        }

        internal void Stop()
        {
            lock (_locker)
            {
                if (_isStopped)
                    return;

                _blockingTaskQueue.Dispose();
                _blockingTaskQueue = new BlockingTaskQueue();
                _isStopped = true;
            }
        }
    }
}
