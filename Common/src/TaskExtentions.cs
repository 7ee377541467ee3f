/*
 * Calls an action with a faulted task's exception of type TException, at most once; a null or
 * unfaulted task is ignored.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Common
{
    public static class TaskExtentions
    {
        public static void HandleException<TException>(this Task task, Action<TException> action)
            where TException : Exception
        {
            if (task != null && task.IsFaulted)
            {
                var exception = task.Exception.InnerException as TException;
                if (exception != null)
                {
                    action(exception);
                }
                else
                {
                    // When the first inner exception is another type, the first matching inner
                    // exception is used; without one, nothing happens.
                    exception = task.Exception.InnerExceptions.FirstOrDefault(e => e is TException) as TException;
                    if (exception != null)
                    {
                        action(exception);
                    }
                }
            }
        }
    }
}
