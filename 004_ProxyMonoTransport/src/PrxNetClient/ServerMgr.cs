/*
 * Keeps one process-wide ServerMgr that tracks server applications by name. The instance is
 * created lazily with double-checked locking on a volatile static field, and the applications
 * table is read under the instance lock.
 */
using System;
using System.Collections.Generic;

namespace Proxy.Mono.Transport.PrxNetClient
{
public sealed class ServerMgr
{
	private Dictionary<TransportProtocols, ListenerInstance> listeners = new Dictionary<TransportProtocols, ListenerInstance>();

	private ServerMgr()
	{
	}

	public static ServerMgr Instance
	{
		get
		{
			// The first check skips the lock once the instance exists; the second check stops two
			// threads that both saw null from creating two instances.
			if (ServerMgr.mgrInstance == null)
			{
				lock (ServerMgr.syncMgrInstance)
				{
					if (ServerMgr.mgrInstance == null)
					{
						ServerMgr.mgrInstance = new ServerMgr();
					}
				}
			}
			return ServerMgr.mgrInstance;
		}
	}

	public bool ApplicationExists(string appName)
	{
		bool result;
		lock (this.thisLock)
		{
			// Names are matched with the dictionary's default case-sensitive comparer, and a null
			// name makes ContainsKey throw ArgumentNullException.
			result = this.applications.ContainsKey(appName);
		}
		return result;
	}

	private object thisLock = new object();

	private Dictionary<string, ServerApplication> applications = new Dictionary<string, ServerApplication>();

	private Dictionary<Guid, ProcessConnectionBase> processingConnections = new Dictionary<Guid, ProcessConnectionBase>();

	private NetworkName networkName = new NetworkName();

	private static volatile ServerMgr mgrInstance;

	private static object syncMgrInstance = new object();
}
}
