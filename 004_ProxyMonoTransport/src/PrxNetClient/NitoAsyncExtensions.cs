/*
 * Clears a set AsyncAutoResetEvent without blocking. If the event is unset it returns at once.
 * Otherwise it waits with an already-cancelled token and swallows any TaskCanceledException.
 */
using System.Threading;
using System.Threading.Tasks;

using Nito.AsyncEx;

namespace Proxy.Mono.Transport.PrxNetClient {
	public static class NitoAsyncExtensions {
        public static void Reset(this AsyncAutoResetEvent disp)
        {
            if ( ! disp.IsSet)
                return;
            var hurryUp = new CancellationTokenSource();
            hurryUp.Cancel();
            try
            {
                disp.Wait(hurryUp.Token);
            }
            catch (TaskCanceledException)
            {
            }
        }
    }
}
