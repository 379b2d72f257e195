using System;
using System.Threading;

namespace CommunicationsClients
{
    static class Utility
    {
        /// <summary>
        /// Starts a task on the thread pool
        /// </summary>
        /// <param name="callback">The callback to invoke</param>
        internal static void StartTask(Action callback)
        {
            // Exceptions are caught and logged, because an unhandled exception on a pool thread
            // would end the process.
            ThreadPool.QueueUserWorkItem(_ =>
            {
				try
				{
                	callback.Invoke();
				}
				catch(Exception e)
				{
					Logger.Warning("Failed to start task: " + e.Message);
				}
            });
        }
    }
}
