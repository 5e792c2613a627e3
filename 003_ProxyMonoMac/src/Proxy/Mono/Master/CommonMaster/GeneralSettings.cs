/*
 * Each property stores one string under "GeneralSettings.<name>" through Global.Handler and parses
 * it back on read. A property falls back to its default when there is no handler, no stored text,
 * or text that won't parse. Writes convert with ToString.
 */
using System;
using Proxy.Mono.Utility.PrxConfig;

namespace Proxy.Mono.Master.CommonMaster
{
	/// <summary>
	/// The app's preferences, kept through PrxConfig across starts.
	/// </summary>
	public class GeneralSettings
	{
		public enum FitModeType
		{
			NoScaling,
			FitToWindow,
			/// <summary>
			/// An alias: both names have the value 1, so reading either one yields the same member.
			/// </summary>
			FitContentToWindow = FitToWindow
		}

		public static GeneralSettings Instance { get; } = new GeneralSettings();

		public bool EnableManualEntryTab
		{
			get { return Get("EnableManualEntryTab", true); }
			set { Set("EnableManualEntryTab", value); }
		}

		public bool BlankHostScreen
		{
			get { return Get("BlankHostScreen", false); }
			set { Set("BlankHostScreen", value); }
		}

		public bool SuppressHostConsoleInput
		{
			get { return Get("SuppressHostConsoleInput", false); }
			set { Set("SuppressHostConsoleInput", value); }
		}

		public bool ManageVisualEffects
		{
			get { return Get("ManageVisualEffects", false); }
			set { Set("ManageVisualEffects", value); }
		}

		public bool EnableAutoShareClipboard
		{
			get { return Get("EnableAutoShareClipboard", false); }
			set { Set("EnableAutoShareClipboard", value); }
		}

		public int MaximumListSize
		{
			get { return Get("MaximumListSize", 10); }
			set { Set("MaximumListSize", value); }
		}

		public FitModeType FitMode
		{
			get { return Get("FitMode", FitModeType.FitToWindow); }
			set { Set("FitMode", value); }
		}

		static T Get<T>(string key, T defaultValue)
		{
			string text = Global.Handler?.GetValue("GeneralSettings." + key, null);
			if (text == null)
				return defaultValue;
			try
			{
				// Enums parse by member name, such as "NoScaling". Other types go through Convert,
				// so "True" becomes true and "10" becomes 10.
				return typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text) : (T)Convert.ChangeType(text, typeof(T));
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}

		static void Set<T>(string key, T value)
		{
			// With no handler the value is dropped. bool writes "True" or "False", which the
			// getter reads back.
			Global.Handler?.SetValue("GeneralSettings." + key, value.ToString());
		}
	}
}
