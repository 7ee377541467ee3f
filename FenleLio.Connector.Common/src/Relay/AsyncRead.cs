using System;
using System.Threading.Tasks;

namespace FenleLio.Connector.Common.Relay
{
    /// <summary>
    /// Begins and ends a relay stream's read over its ReadAsync, so the wait holds no thread. On
    /// Mono, Stream's own BeginRead runs the blocking Read on a thread-pool thread for as long as the
    /// session is open, and a few open sessions starve the pool.
    /// </summary>
    internal static class AsyncRead
    {
        public static IAsyncResult Begin(Task<int> read, AsyncCallback callback, object state)
        {
            var completion = new TaskCompletionSource<int>(state);
            read.ContinueWith(task =>
            {
                if (task.IsFaulted)
                    completion.SetException(task.Exception.InnerExceptions);
                else if (task.IsCanceled)
                    completion.SetCanceled();
                else
                    completion.SetResult(task.Result);
                callback?.Invoke(completion.Task);
            });
            return completion.Task;
        }

        public static int End(IAsyncResult asyncResult) => ((Task<int>)asyncResult).GetAwaiter().GetResult();
    }
}
