/*
 * Runs a callback periodically using tasks. After the due delay it queues the callback on the
 * thread pool, waits the period, and repeats until cancelled. Dispose triggers the cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    public delegate void TimerCallback(object state);

    public sealed class Timer : CancellationTokenSource, IDisposable
    {
        public Timer(TimerCallback callback, object state, int dueTimeMs, int periodMs)
        {
            // The loop starts only if the initial delay completes, so cancelling before the due
            // time stops any callback from running.
            Task.Delay(dueTimeMs, Token)
                .ContinueWith(async (t, tupleObj) =>
                {
                    var tuple = (Tuple<TimerCallback, object>)tupleObj;
                    while (!IsCancellationRequested)
                    {
                        // Task.Run means the loop does not wait for the callback, so a slow
                        // callback can overlap the next tick.
                        Task.Run(() => tuple.Item1(tuple.Item2));
                        await Task.Delay(periodMs, Token);
                    }
                }, Tuple.Create(callback, state), CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
        public void Dispose()
        {
            Cancel();
        }
    }

   
}
