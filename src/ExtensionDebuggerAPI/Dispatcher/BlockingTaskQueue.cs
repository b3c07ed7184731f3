/*
 * Runs queued tasks one at a time on whichever thread calls WaitAndConsumeActionQueue, which
 * blocks until Dispose cancels the queue. Producers on other threads Add unstarted tasks and await
 * them. The consumer runs each task synchronously, logs failures and keeps going. Dispose stops
 * intake and cancels the token, which ends the consuming loop, and that loop's finally block
 * disposes the collection.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Melmedex.ACT.Debugger
{
    internal class BlockingTaskQueue : IDisposable
    {
        BlockingCollection<Task> _taskQueue;
        readonly CancellationTokenSource _cts;

        public BlockingTaskQueue()
        {
            _cts = new CancellationTokenSource();
            _taskQueue = new BlockingCollection<Task>();
            Logger.Instance.WriteLine(new string('-', 4) + " Blocking collection created.");
        }

        public void Add(Task task)
        {
            _taskQueue.Add(task);
        }

        public void Add<T>(Task<T> task)
        {
            _taskQueue.Add(task);
        }

        /// <summary>
        /// This is the same token that stops the consuming loop, so work can observe the queue's
        /// shutdown.
        /// </summary>
        public CancellationToken CancellationToken
        {
            get { return _cts.Token; }
        }

        public void WaitAndConsumeActionQueue()
        {
            try
            {
                // Blocks while the queue is empty and throws OperationCanceledException once the
                // token is cancelled.
                foreach (var task in _taskQueue.GetConsumingEnumerable(_cts.Token))
                {
                    // A task taken at the same moment as cancellation is dropped without running.
                    if (_cts.Token.IsCancellationRequested)
                        return;
                    // Only unstarted tasks are run; a task in any other state is taken off the
                    // queue and skipped.
                    if (task.Status == TaskStatus.Created)
                    {
                        // Runs on this thread, so tasks execute strictly in the order they were
                        // added.
                        task.RunSynchronously();
                        try
                        {
                            task.Wait();
                        }
                        catch (AggregateException exception)
                        {
                            // The task holds its exception for the caller awaiting it; the queue goes on serving.
                            Logger.Instance.WriteLine(new string('-', 4) + " The Task " + task.Id + " failed: " + exception.InnerException.Message);
                        }
                        Logger.Instance.WriteLine(new string('<', 4) + " The Task " + task.Id 
                            + " has been executed and removed from the blocking collection.");
                    }
                }
            }
            catch (System.OperationCanceledException)
            {
                Logger.Instance.WriteLine(new string('-', 4) + "OperationCancelledException raised.");
            }
            catch (System.NullReferenceException)
            {
                Logger.Instance.WriteLine(new string('-', 4) + "OperationCancelledException raised.");
            }
            finally
            {
                // Runs however the loop ends, so the collection is disposed once this method
                // returns.
                _taskQueue.Dispose();
            }
        }

        public void Dispose()
        {
            if (_taskQueue != null)
            {
                // Completing adding first refuses new tasks; cancelling then wakes the consumer if
                // it is blocked waiting.
                _taskQueue.CompleteAdding();
                _cts.Cancel();
                Logger.Instance.WriteLine(new string('-', 4) + "Blocking collection cancelled.");
            }
        }
    }
}
