namespace Proxy.Mono.Transport.PrxNetClient
{
    public static partial class TaskExtensions
    {
        /// <summary>
        /// The result type of the TaskCompletionSources that carry no value.
        /// </summary>
        private struct VoidTypeStruct
        {
        }
    }
}
