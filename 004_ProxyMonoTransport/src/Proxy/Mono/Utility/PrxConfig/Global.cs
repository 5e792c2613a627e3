using System;

namespace Proxy.Mono.Utility.PrxConfig
{
	/// <summary>
	/// Where the program keeps its settings, by key.
	/// </summary>
	public interface IPrxConfig
	{
		string GetValue(string key, string defaultValue);
		void SetValue(string key, string value);
	}

	public static class Global
	{
		public static IPrxConfig Handler { get; set; }
	}

	/// <summary>
	/// This workstation's identity, made once and kept in the settings.
	/// </summary>
	public class WorkstationConfig
	{
		public static readonly WorkstationConfig Instance = new WorkstationConfig();

		Guid workstationId;

		public Guid WorkstationId {
			get {
				lock (this) {
					if (workstationId == Guid.Empty) {
						Guid.TryParse(Global.Handler?.GetValue("WorkstationId", null), out workstationId);
						if (workstationId == Guid.Empty) {
							workstationId = Guid.NewGuid();
							Global.Handler?.SetValue("WorkstationId", workstationId.ToString());
						}
					}
					return workstationId;
				}
			}
		}
	}
}
