/*
 * Maps each TransportProtocols value to the single factory registered for it, and holds one
 * optional TLS upgrade provider factory. Callers register factories first and later ask for new
 * instances by protocol. Lookups create a fresh object on every call.
 */
using System;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public class TransportManager
    {
        /// <summary>
        /// Shared instance. The public constructor still allows separate managers with their own
        /// registrations.
        /// </summary>
        public static TransportManager Instance = new TransportManager();
        private System.Collections.Generic.Dictionary<TransportProtocols, ITransportFactory> registeredTransports;
        private System.Collections.Generic.Dictionary<TransportProtocols, ITransportListenerFactory> registeredTransportListeners;
        private ITlsUpgradeProviderFactory TlsUpgradeProviderFactory;
        public TransportManager()
        {
            registeredTransports = new System.Collections.Generic.Dictionary<TransportProtocols, ITransportFactory>();
            registeredTransportListeners = new System.Collections.Generic.Dictionary<TransportProtocols, ITransportListenerFactory>();
        }

        /// <summary>
        /// A protocol can be registered only once. A second registration throws and keeps the first
        /// factory.
        /// </summary>
        public void RegisterTransportFactory(TransportProtocols a_protocol, ITransportFactory a_transportFactory)
        {
            if (!registeredTransports.ContainsKey(a_protocol))
            {
                registeredTransports[a_protocol] = a_transportFactory;
            }
            else
            {
                throw new Exception(strings.Error_TransportAlreadyDefined);
            }
        }

        /// <summary>
        /// Each call replaces any earlier factory, and passing null clears it.
        /// </summary>
        public void RegisterTlsUpgradeProviderFactory(ITlsUpgradeProviderFactory a_factory)
        {
            TlsUpgradeProviderFactory = a_factory;
        }

        /// <summary>
        /// Each call returns a new transport from the registered factory. An unregistered protocol
        /// throws UnknownProtocolException.
        /// </summary>
        public ITransport GetTransportForProtocol(TransportProtocols a_protocol)
        {
            if (registeredTransports.ContainsKey(a_protocol))
            {
                return registeredTransports[a_protocol].Create(a_protocol);
            }
            throw new UnknownProtocolException();
        }

        /// <summary>
        /// Returns null, not an exception, when no TLS factory is registered, so callers must check
        /// the result.
        /// </summary>
        public ITlsUpgradeProvider GetTlsUpgradeProvider()
        {
            if (TlsUpgradeProviderFactory != null)
            {
                return TlsUpgradeProviderFactory.Create();
            }

            return null;
        }
    }
}
