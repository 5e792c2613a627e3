/*
 * Adds Task helpers that bolt a timeout, a cancellation token or an APM-style IAsyncResult onto a
 * task that is already running. Each helper works through a TaskCompletionSource. The helper
 * completes it from a timer, a token callback or a continuation on the source task, and each
 * completion uses TrySet so the first outcome wins and later ones are dropped. MarshalTaskResults
 * and MarshalTaskResultsToBoolean copy the final state of the source task into that source. None
 * of the helpers stops the underlying task: it keeps running after a timeout or a cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public static partial class TaskExtensions
    {
        //sepcify timespan.maxvalue if you want to wait forever..but only if you really must..
        static public Task TimeoutAfter(this Task task, TimeSpan timeout)
        {
            // A completed task or an infinite timeout needs no wrapper, so the original task is
            // returned as is.
            if (task.IsCompleted || timeout == System.TimeSpan.MaxValue)
                return task;

            // The returned task is this source's task. Whichever finishes first decides its
            // outcome: the timer with TimeoutException, or the continuation with the source task's
            // own outcome.
            var tcs = new TaskCompletionSource<VoidTypeStruct>();

            // A zero timeout returns an already faulted task, so no timer is created.
            if (timeout == TimeSpan.Zero)
            {  //this done so caller doing zero tiemout never even has to set.
                tcs.SetException(new TimeoutException());
                return tcs.Task;
            }

            //sets up a timeout
            var timer = new Timer(state =>
            {
                ((TaskCompletionSource<VoidTypeStruct>)state).TrySetException(new TimeoutException());
            }, tcs, (int)timeout.TotalMilliseconds
               , Timeout.Infinite);

            // ExecuteSynchronously runs this on the thread that completes the task. The timer and
            // source are passed in as state, so the lambda captures nothing.
            task.ContinueWith((antecedent, state) =>
            {
                var t = (Tuple<Timer, TaskCompletionSource<VoidTypeStruct>>)state;
                t.Item1.Dispose();

                // Disposing the timer first keeps it from firing later, although TrySetException
                // would ignore a late timeout anyway.
                MarshalTaskResults(antecedent, t.Item2);
            }, Tuple.Create(timer, tcs), CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

            return tcs.Task;
        }

        //This implementation more efficent for those that don't care about exceptions..still no thrown exception is thrown.
        //caller MUST check the results manually..
        static public Task<bool> TimeoutAfterDontTrow(this Task task, TimeSpan timeout)
        {
            // Zero and infinite timeouts are rejected with ArgumentException instead of being
            // short-circuited.
            if (timeout == TimeSpan.Zero || timeout == TimeSpan.MaxValue)
                throw new ArgumentException("There is no reason to have zero or infinite timeouts when you can just see if result is available or wait for it.");

            var tcs = new TaskCompletionSource<bool>();
            
            //trivial check..
            if (task.IsCompleted)
            {
                // An already completed task yields true even if it faulted or was canceled. Only a
                // task still pending goes through the timer.
                tcs.TrySetResult(true);
                return tcs.Task;
            }

            //sets up a timeout
            var timer = new Timer(state =>
            {
                ((TaskCompletionSource<bool>)state).TrySetResult(false);  //CAUTION
            }, tcs, (int)timeout.TotalMilliseconds
               , Timeout.Infinite);

            // The result is false if the timer wins and true if the task succeeds first. A fault
            // or cancellation that beats the timer is still passed on as an exception or
            // cancellation.
            task.ContinueWith((antecedent, state) =>
            {
                var t = (Tuple<Timer, TaskCompletionSource<bool>>)state;
                t.Item1.Dispose();

                MarshalTaskResultsToBoolean(antecedent, t.Item2); //CAUTION
            }, Tuple.Create(timer, tcs), CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

            return tcs.Task;
        }


        /// <summary>
        /// Called only from continuations, so the source has already finished. Any other status
        /// falls through without setting anything.
        /// </summary>
        internal static void MarshalTaskResults<TResult>(Task source, TaskCompletionSource<TResult> proxy)
        {
            switch (source.Status)
            {
                //we wrap it to wait for cancel event..TPL is horrendous..you must gurantee a set for resulting event to end wait task be released.
                case TaskStatus.Faulted:
                    proxy.TrySetException(source.Exception);
                    break;
                case TaskStatus.Canceled:
                    proxy.TrySetCanceled();
                    break;
                case TaskStatus.RanToCompletion:
                    // A plain Task, or a Task of another result type, completes the proxy with
                    // default(TResult).
                    proxy.TrySetResult(source is Task<TResult> ? ((Task<TResult>)source).Result : default);
                    break;
            }
        }

        internal static void MarshalTaskResultsToBoolean(Task source, TaskCompletionSource<bool> proxy)
        {
            switch (source.Status)
            {
                case TaskStatus.Faulted:
                    proxy.TrySetException(source.Exception);
                    break;
                case TaskStatus.Canceled:
                    proxy.TrySetCanceled();
                    break;
                case TaskStatus.RanToCompletion:
                    proxy.TrySetResult(true);
                    break;
            }
        }


        /// <summary>
        /// Throws TaskCanceledException when the token fires before the task finishes. Otherwise
        /// the task's own result, fault or cancellation passes through.
        /// </summary>
        static public async Task Attach(this Task task, CancellationToken cancellationToken)
        {
            // If the task is already canceled or the token already requested, this throws before
            // registering anything.
            if (task.IsCanceled || cancellationToken.IsCancellationRequested)
                throw new TaskCanceledException();

            var tcs = new TaskCompletionSource<VoidTypeStruct>();

            // The registration is disposed when the block exits, so the callback cannot run after
            // this method returns.
            using (cancellationToken.Register(() => tcs.SetResult(default(VoidTypeStruct))))
            {
                // WhenAny returns the first task to finish. When it is the token's task, the
                // original task is left running unobserved.
                if (task != await Task.WhenAny(task, tcs.Task))
                {
                    throw new TaskCanceledException();
                }
                else
                {
                    // Awaiting the finished task again rethrows its exception or cancellation.
                    await task;
                }
            }
        }

        /// <summary>
        /// The state object is stored as AsyncState on the returned task, so an APM Begin method
        /// can return it as its IAsyncResult.
        /// </summary>
        static public IAsyncResult AsApm<T>(this Task<T> task, AsyncCallback callback, object state)
        {
            if (task == null)
                throw new ArgumentNullException(nameof(task));

            var tcs = new TaskCompletionSource<T>(state);

            task.ContinueWith(t =>
            {
                // InnerExceptions unwraps the AggregateException, so End callers see the original
                // exceptions.
                if (t.IsFaulted) tcs.TrySetException(t.Exception.InnerExceptions);
                else if (t.IsCanceled) tcs.TrySetCanceled();
                else tcs.TrySetResult(t.Result);

                // The callback runs only after the proxy is complete, so an End method called from
                // it finds the result ready.
                callback?.Invoke(tcs.Task);
            }, TaskScheduler.Default);
            return tcs.Task;
        }

        //for apm...not similar promise.
        static public IAsyncResult AsApm (this Task task, AsyncCallback callback, object state)
        {
            if (task == null)
                throw new ArgumentNullException(nameof(task));

            var tcs = new TaskCompletionSource<VoidTypeStruct>(state);

            task.ContinueWith(t =>
            {
                if (t.IsFaulted) tcs.TrySetException(t.Exception.InnerExceptions);
                else if (t.IsCanceled) tcs.TrySetCanceled();
                else tcs.TrySetResult(new VoidTypeStruct());

                callback?.Invoke(tcs.Task);
            }, TaskScheduler.Default);
            return tcs.Task;
        }
    }
}
