using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Diagnostics;
using System.Threading;
using System.Web.Hosting;

namespace Evvitor.Web.Controllers
{
    /// <summary>
    /// Runs work that outlives its request (distribution imports and exports) as ASP.NET background
    /// work items, so that the host waits for them on shutdown; served by another host than ASP.NET,
    /// on the thread pool.
    /// </summary>
    public static class TaskExtensions
    {
        /// <summary>
        /// Queues the work item; an exception it throws is logged with the description of the work.
        /// </summary>
        public static void QueueBackgroundWorkItem(Action<CancellationToken> workItem, QueueBackgroundWorkParams parameters)
        {
            Action<CancellationToken> run = cancellationToken =>
            {
                try
                {
                    workItem(cancellationToken);
                }
                catch (Exception exception)
                {
                    exception.LogException(exceptionInfo: parameters.ToString(), eventType: TraceEventType.Error);
                }
            };
            if (HostingEnvironment.IsHosted)
            {
                HostingEnvironment.QueueBackgroundWorkItem(run);
            }
            else
            {
                System.Threading.Tasks.Task.Run(() => run(CancellationToken.None));
            }
        }

        /// <summary>
        /// The number of idle worker threads that can take a queued work item now.
        /// </summary>
        public static int GetCountIdle()
        {
            ThreadPool.GetAvailableThreads(out int idleWorkerThreads, out _);
            return idleWorkerThreads;
        }
    }
}
