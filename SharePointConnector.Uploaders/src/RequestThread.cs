using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SharePointConnector.Uploaders
{
    /// <summary>
    /// Runs an asynchronous step to its end on the request's thread. Mono's pages have no
    /// synchronization context, and Mono keeps HttpContext.Current in the call context, which an
    /// await does not carry over; here every continuation is queued back to this thread and runs
    /// in its own context, as ASP.NET's synchronization context does.
    /// </summary>
    public static class RequestThread
    {
        public static T Run<T>(Func<Task<T>> step)
        {
            var previous = SynchronizationContext.Current;
            var context = new QueueContext();
            SynchronizationContext.SetSynchronizationContext(context);
            var flow = ExecutionContext.SuppressFlow();
            try
            {
                var task = step();
                task.ContinueWith(_ => context.Complete(), TaskScheduler.Default);
                context.RunQueued();
                return task.GetAwaiter().GetResult();
            }
            finally
            {
                flow.Undo();
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        public static void Run(Func<Task> step)
        {
            Run(async () => { await step(); return true; });
        }

        private sealed class QueueContext : SynchronizationContext
        {
            private readonly BlockingCollection<KeyValuePair<SendOrPostCallback, object>> _queue = new BlockingCollection<KeyValuePair<SendOrPostCallback, object>>();

            public override void Post(SendOrPostCallback d, object state)
            {
                _queue.Add(new KeyValuePair<SendOrPostCallback, object>(d, state));
            }

            public void RunQueued()
            {
                foreach (var callback in _queue.GetConsumingEnumerable())
                    callback.Key(callback.Value);
            }

            public void Complete()
            {
                _queue.CompleteAdding();
            }
        }
    }
}
