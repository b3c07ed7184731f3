/*
 * Runs a delegate on the dispatcher's thread, with a task for its completion or result.
 */
using System;
using System.Threading.Tasks;

namespace Melmedex.ACT.Interfaces.Common
{
    public interface IAsyncDispatcher
    {
        Task<T> EvaluateASync<T>(Func<T> function);
        Task EvaluateASync(Action action);
    }
}
