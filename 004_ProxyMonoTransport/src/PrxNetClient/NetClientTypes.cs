/*
 * Declares callback signatures for incoming and outgoing medium handlers, and two structs
 * describing a viewer entering a joint, one keyed by a 64-bit id and one by a Guid.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using Proxy.Mono.Transport.PrxNetClient.Asf;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public delegate void MediumHandlerIncomingEventHandler(IAsfMediumHandlerIncoming args);
    public delegate void MediumHandlerOutgoingEventHandler(IAsfMediumHandlerOutgoing args);
}

namespace Proxy.Mono.Transport.PrxNetClient.Asf
{
	public struct ViewerEnteredJoint_I64
	{
		public long appId;
		public int typeFlags;
		public Guid wksId;
		public Guid processId;
		public string displayName;
		public string authenticatedName;
		public string protocol;
		public string address;
	};
	/// <summary>
	/// Besides the type of appId, this variant moves typeFlags after processId, so the two structs
	/// do not match field for field.
	/// </summary>
	public struct ViewerEnteredJoint_Guid
	{
		public Guid appId;
		public Guid wksId;
		public Guid processId;
		public int typeFlags;
		public string displayName;
		public string authenticatedName;
		public string protocol;
		public string address;
	};
}
