using System;
using System.Text.Json.Serialization;

namespace Proxy.Mono.Master.CommonMaster
{
	/// <summary>
	/// What a session connects to, as manual entry and a session link give it, and what the
	/// recent lists keep of it. A recording is a session whose Hostname names the recording.
	/// </summary>
	public class RemoteControlSessionInfo
	{
		public enum ItemTypeEnum
		{
			Room,
			Person
		}

		public string Protocol { get; set; } = "";
		public string GatewayAddress { get; set; } = "";
		public int GatewayPort { get; set; }
		public ItemTypeEnum ItemType { get; set; }
		public string ItemId { get; set; } = "";
		public string Hostname { get; set; } = "";
		public bool IsRecording { get; set; }
		public string Username { get; set; } = "";
		public DateTime LastConnectTime { get; set; }

		[JsonIgnore]
		public string Password { get; set; } = "";

		/// <summary>
		/// One key per target: a session for the same key is found, not opened twice.
		/// </summary>
		[JsonIgnore]
		public string SessionKey
		{
			get { return string.Join("|", Protocol, GatewayAddress, GatewayPort, ItemType, ItemId, Hostname, IsRecording).ToLowerInvariant(); }
		}

		[JsonIgnore]
		public string GatewayDisplayString
		{
			get { return GatewayPort == 0 ? GatewayAddress : string.Format("{0}:{1}", GatewayAddress, GatewayPort); }
		}

		[JsonIgnore]
		public bool SupportsInputControl
		{
			get { return !IsRecording; }
		}
	}
}
