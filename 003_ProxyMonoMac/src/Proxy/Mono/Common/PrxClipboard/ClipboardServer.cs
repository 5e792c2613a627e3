using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.Asf;

namespace Proxy.Mono.Common.PrxClipboard
{
	public delegate void OnContentsChanged();

	/// <summary>
	/// The platform half of clipboard sharing. An interface, as ClipboardServicesForMac
	/// implements its members without override.
	/// </summary>
	public interface ClipboardServices
	{
		event OnContentsChanged ContentsChanged;
		void EnableContentsChangedEvents(bool enable);
		Task<ProxyDataObject> CaptureLocalClipboard();
		Task<int> GetClientClipboard(ClipboardMessageServer messageServer);
		int StopClipboard();
	}

	/// <summary>
	/// A session's clipboard channel. It serves DataObject to the host, unless DataObject was
	/// rendered from the host (DataObjectUsesMessageServer): that one is not served back.
	/// </summary>
	public class ClipboardMessageServer : MessageServer
	{
		public ClipboardMessageServer (ClientApplication application) : base(application)
		{
			Application = application;
			Provider = (dataset, request, send) =>
			{
				ProxyDataObject dataObject = DataObject;
				return (dataObject == null || DataObjectUsesMessageServer) ? unchecked((int)0x80004005) : dataObject.ServeDataset(dataset, request, send);
			};
		}

		public ClientApplication Application { get; private set; }
		public ProxyDataObject DataObject { get; set; }
		public bool DataObjectUsesMessageServer { get; set; }
	}

	/// <summary>
	/// Shares each remote-control session's clipboard with its host, over a connection of its
	/// own on the clipboard media: Get, Put, and auto-share, which follows the local changes and
	/// the host's.
	/// </summary>
	public class ClipboardServer
	{
		public static ClipboardServer Instance { get; } = new ClipboardServer();

		ClipboardServices services_;
		readonly HashSet<ClipboardMessageServer> autoShared_ = new HashSet<ClipboardMessageServer>();

		public void Init (ClipboardServices services)
		{
			services_ = services;
			services_.ContentsChanged += () =>
			{
				lock (autoShared_)
				{
					foreach (var messageServer in autoShared_)
					{
						_ = Put(messageServer);
					}
				}
			};
		}

		/// <summary>
		/// Opens a session's clipboard channel to its host, accepting an untrusted certificate
		/// when the session does; connected is told true once the channel is up, false when it
		/// fails or ends.
		/// </summary>
		public ClipboardMessageServer Start (string protocol, int port, string station, ItemNameType itemType, string host, string user, string password, bool allowUntrustedCertificate, Action<bool> connected)
		{
			var application = new ClientApplication(false) { AllowUntrustedCertificate = allowUntrustedCertificate };
			var messageServer = new ClipboardMessageServer(application);
			application.ConnectSucceeded += (s, a) => connected(true);
			application.ConnectFailed += (s, a) => connected(false);
			application.Disconnected += (s, a) =>
			{
				AutoShare(messageServer, false);
				connected(false);
			};
			messageServer.Changed += () =>
			{
				lock (autoShared_)
				{
					if (!autoShared_.Contains(messageServer))
						return;
				}
				_ = Get(messageServer);
			};
			application.Connect(protocol, port, "cCLP", station, "", itemType, host, user, password, MediumType.MEDIUM_CLIPBOARDTRANSFER_SERVER, MediumType.MEDIUM_CLIPBOARDTRANSFER_CLIENT, 1);
			return messageServer;
		}

		public void Stop (ClipboardMessageServer messageServer)
		{
			AutoShare(messageServer, false);
			messageServer.Application.Close();
		}

		/// <summary>
		/// Host to local pasteboard: the formats now, each payload when a paste asks for it.
		/// </summary>
		public Task<int> Get (ClipboardMessageServer messageServer)
		{
			return services_.GetClientClipboard(messageServer);
		}

		/// <summary>
		/// Local pasteboard to host: serves a capture of it and tells the host to fetch it.
		/// </summary>
		public async Task<int> Put (ClipboardMessageServer messageServer)
		{
			messageServer.DataObject = await services_.CaptureLocalClipboard().ConfigureAwait(false);
			messageServer.DataObjectUsesMessageServer = false;
			messageServer.SendChanged();
			return 0;
		}

		/// <summary>
		/// While on, the local changes are put to the host and the host's changes are got.
		/// </summary>
		public void AutoShare (ClipboardMessageServer messageServer, bool enable)
		{
			lock (autoShared_)
			{
				if (enable)
					autoShared_.Add(messageServer);
				else
					autoShared_.Remove(messageServer);
				services_.EnableContentsChangedEvents(autoShared_.Count > 0);
			}
		}
	}
}
