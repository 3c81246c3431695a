using System;
using System.Threading.Tasks;

namespace ReSI.Extensions
{
    public static class TimeoutHelper
    {
        /// <summary>
        /// Runs the call on a worker and waits at most the timeout for it. False means it did not
        /// return in time; it keeps running and its result is dropped.
        /// </summary>
        public static bool TryExecute<T>(Func<T> call, TimeSpan timeout, out T result)
        {
            var task = Task.Run(call);
            if (!task.Wait(timeout))
            {
                result = default(T);
                return false;
            }

            result = task.Result;
            return true;
        }
    }
}
