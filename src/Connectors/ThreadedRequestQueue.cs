using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Contracts;

namespace SynergyServerScripting.Connectors
{
    /// <summary>
    /// Holds requests and runs them all at once, each as its own task. The tasks allow attached
    /// children, so the continuations and retries that a request attaches to its task are waited
    /// for as well.
    /// </summary>
    public class ThreadedRequestQueue
    {
        private readonly ConcurrentQueue<Action> _requests = new ConcurrentQueue<Action>();

        public void Enqueue(Action request)
        {
            _requests.Enqueue(request);
        }

        /// <summary>
        /// Returns when every request, with its attached continuations, has finished. An exception
        /// that escapes a request is logged, not thrown on.
        /// </summary>
        public void RunAllRequests(ILogger logger)
        {
            List<Task> tasks = new List<Task>();
            Action request;
            while (_requests.TryDequeue(out request))
            {
                tasks.Add(Task.Factory.StartNew(request, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default));
            }

            foreach (Task task in tasks)
            {
                try
                {
                    task.Wait();
                }
                catch (AggregateException agg_ex)
                {
                    foreach (Exception ex in agg_ex.Flatten().InnerExceptions)
                    {
                        logger.LogMessage("Error while running request: " + ex.Message, LogLevel.Error);
                    }
                }
            }
        }
    }
}
