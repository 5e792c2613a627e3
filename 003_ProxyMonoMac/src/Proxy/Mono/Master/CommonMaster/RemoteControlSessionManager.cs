/*
 * Keeps two maps under one lock: the open sessions, and the recent targets loaded from and saved
 * to a JSON list under RecentSessions. Both are keyed by SessionKey. Open either brings an
 * existing session's window forward or creates and starts a new session, first filling a missing
 * user name from the recent entry. Sessions report back: SessionConnected updates and trims the
 * recent list, and SessionEnded removes the session from the open map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Proxy.Mono.Utility.PrxConfig;

namespace Proxy.Mono.Master.CommonMaster
{
	/// <summary>
	/// Opens remote-control sessions, finds an open one for the same target instead of opening it
	/// twice, and keeps the lists of recent hosts and recordings through PrxConfig.
	/// </summary>
	public class RemoteControlSessionManager
	{
		const string RecentSessionsKey = "RecentSessions";

		/// <summary>
		/// Hosts and recordings share this map; RecentKeys splits them by IsRecording.
		/// </summary>
		readonly Dictionary<string, RemoteControlSessionInfo> recent = new Dictionary<string, RemoteControlSessionInfo>();
		/// <summary>
		/// Holds one entry per open window, from Open until SessionEnded.
		/// </summary>
		readonly Dictionary<string, RemoteControlSession> sessions = new Dictionary<string, RemoteControlSession>();
		readonly object sync = new object();

		public static RemoteControlSessionManager Instance { get; set; }

		public event EventHandler RecentListChanged;

		public RemoteControlSessionManager()
		{
			// With no handler or no saved text, the recent lists start empty.
			string saved = Global.Handler?.GetValue(RecentSessionsKey, null);
			if (!string.IsNullOrEmpty(saved))
			{
				foreach (var info in JsonSerializer.Deserialize<List<RemoteControlSessionInfo>>(saved))
				{
					// Re-keyed by SessionKey, so duplicate saved entries collapse to the last one.
					recent[info.SessionKey] = info;
				}
			}
		}

		public RemoteControlSessionInfo this[string id]
		{
			// Throws KeyNotFoundException for a key that isn't in the recent list.
			get { lock (sync) { return recent[id]; } }
		}

		/// <summary>
		/// Returns keys newest first by LastConnectTime.
		/// </summary>
		public IEnumerable<string> GetRecentRemoteControlSessions()
		{
			return RecentKeys(false);
		}

		public IEnumerable<string> GetRecordingSessions()
		{
			return RecentKeys(true);
		}

		public void RemoveRecentSession(string key)
		{
			lock (sync)
			{
				recent.Remove(key);
				SaveRecent();
			}
			// Raised after the lock is released.
			RecentListChanged?.Invoke(this, EventArgs.Empty);
		}

		public void StartSession(RemoteControlSessionInfo info)
		{
			Open(info);
		}

		/// <summary>
		/// A session link, proxyremotecontrol://...?Protocol=..&amp;GatewayAddress=..: its query names
		/// are the names of the RemoteControlSessionInfo fields.
		/// </summary>
		public void CreateOrFind(Uri url)
		{
			// For example, ?GatewayPort=8080&IsRecording=true gives port 8080 and a recording.
			// Missing or unparsable values fall back: port to 0, item type to Room, recording to
			// false.
			var dict = Utils.ConvertQueryToDictionary(url.Query.TrimStart('?'));
			int port;
			RemoteControlSessionInfo.ItemTypeEnum itemType;
			bool isRecording;
			int.TryParse(Utils.ExtractFromDictionary(dict, "GatewayPort", "0"), out port);
			Enum.TryParse(Utils.ExtractFromDictionary(dict, "ItemType", "Room"), true, out itemType);
			bool.TryParse(Utils.ExtractFromDictionary(dict, "IsRecording", "false"), out isRecording);
			Open(new RemoteControlSessionInfo
			{
				Protocol = Utils.ExtractFromDictionary(dict, "Protocol", ""),
				GatewayAddress = Utils.ExtractFromDictionary(dict, "GatewayAddress", ""),
				GatewayPort = port,
				ItemType = itemType,
				ItemId = Utils.ExtractFromDictionary(dict, "ItemId", ""),
				Hostname = Utils.ExtractFromDictionary(dict, "Hostname", ""),
				Username = Utils.ExtractFromDictionary(dict, "Username", ""),
				IsRecording = isRecording
			});
		}

		public void CreateOrFind(string protocol, string gatewayAddress, int gatewayPort, RemoteControlSessionInfo.ItemTypeEnum itemType, string itemId, string hostname)
		{
			Open(new RemoteControlSessionInfo
			{
				Protocol = protocol,
				GatewayAddress = gatewayAddress,
				GatewayPort = gatewayPort,
				ItemType = itemType,
				ItemId = itemId,
				Hostname = hostname
			});
		}

		public void SystemSuspend()
		{
			// Iterates a copy taken under the lock, so each session's work runs without holding
			// it.
			foreach (var session in OpenSessions())
			{
				session.Suspend();
			}
		}

		public void SystemAwake()
		{
			foreach (var session in OpenSessions())
			{
				session.Reconnect();
			}
		}

		void Open(RemoteControlSessionInfo info)
		{
			RemoteControlSession session;
			bool found;
			lock (sync)
			{
				RemoteControlSessionInfo known;
				// Only an empty user name is filled. The recent entry carries no password, so
				// Start loads one from storage.
				if (string.IsNullOrEmpty(info.Username) && recent.TryGetValue(info.SessionKey, out known))
				{
					info.Username = known.Username;
				}
				// Checked and added under one lock, so two opens of the same key create one
				// session.
				found = sessions.TryGetValue(info.SessionKey, out session);
				if (!found)
				{
					session = new RemoteControlSession(this, info);
					sessions[info.SessionKey] = session;
				}
			}
			// The window work runs after the lock is released.
			if (found)
				session.BringToFront();
			else
				session.Start();
		}

		/// <summary>
		/// A session that connected goes to the top of its list with its time and user; the list
		/// keeps at most GeneralSettings.MaximumListSize entries of its kind.
		/// </summary>
		internal void SessionConnected(RemoteControlSessionInfo info)
		{
			lock (sync)
			{
				// A copy, so later edits to the session's info don't reach the list. The saved
				// list carries no password.
				recent[info.SessionKey] = new RemoteControlSessionInfo
				{
					Protocol = info.Protocol,
					GatewayAddress = info.GatewayAddress,
					GatewayPort = info.GatewayPort,
					ItemType = info.ItemType,
					ItemId = info.ItemId,
					Hostname = info.Hostname,
					IsRecording = info.IsRecording,
					Username = info.Username,
					LastConnectTime = DateTime.Now
				};
				// Trims only this kind: with MaximumListSize 10 and 12 entries newest first, the
				// two oldest go. A negative size counts as 0 and empties the list.
				foreach (string key in RecentKeys(info.IsRecording).Skip(Math.Max(0, GeneralSettings.Instance.MaximumListSize)))
				{
					recent.Remove(key);
				}
				SaveRecent();
			}
			RecentListChanged?.Invoke(this, EventArgs.Empty);
		}

		internal void SessionEnded(RemoteControlSession session)
		{
			lock (sync)
			{
				// Only the open entry is removed; the recent list keeps the target.
				sessions.Remove(session.Info.SessionKey);
			}
		}

		List<string> RecentKeys(bool recordings)
		{
			lock (sync)
			{
				return recent.Values.Where(i => i.IsRecording == recordings).OrderByDescending(i => i.LastConnectTime).Select(i => i.SessionKey).ToList();
			}
		}

		List<RemoteControlSession> OpenSessions()
		{
			lock (sync)
			{
				return sessions.Values.ToList();
			}
		}

		void SaveRecent()
		{
			// Called inside the lock. Hosts and recordings are saved together as one list.
			Global.Handler?.SetValue(RecentSessionsKey, JsonSerializer.Serialize(recent.Values.ToList()));
		}
	}
}
