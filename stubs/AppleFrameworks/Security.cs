// Part of the stand-in for Apple's frameworks (stubs/AppleFrameworks): Security's keychain, headless.
// A keychain of generic-password items kept in a file under the home folder
// ($HOME/Library/Keychains/standin-keychain.json), read at each call and written after each change,
// so that an item outlasts the process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Security
{
	public enum SecKind { GenericPassword }

	public enum SecStatusCode { Success = 0, Param = -50, DuplicateItem = -25299, ItemNotFound = -25300 }

	public class SecRecord
	{
		public SecRecord() { }
		public SecRecord(SecKind secKind) { Kind = secKind; }
		public SecKind Kind { get; }
		public string Service { get; set; }
		public string Account { get; set; }
		public string Description { get; set; }
		public string Label { get; set; }
		[JsonInclude] internal byte[] Password;

		internal bool Matches(SecRecord q) => (q.Service == null || q.Service == Service) && (q.Account == null || q.Account == Account);
	}

	public static class SecKeyChain
	{
		static readonly object gate = new object();

		static string FilePath => Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", "Library/Keychains/standin-keychain.json");

		/// <summary>Runs use on the kept items under the lock; writes them back when it says they changed.</summary>
		static T Items<T>(Func<List<SecRecord>, (T result, bool changed)> use)
		{
			lock (gate) {
				// Items sit unencrypted in a JSON file here; the system keychain encrypts them.
				var items = File.Exists(FilePath) ? JsonSerializer.Deserialize<List<SecRecord>>(File.ReadAllText(FilePath)) : new List<SecRecord>();
				var (result, changed) = use(items);
				if (changed) {
					Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
					File.WriteAllText(FilePath, JsonSerializer.Serialize(items));
				}
				return result;
			}
		}

		public static SecStatusCode AddGenericPassword(string serviceName, string accountName, byte[] password) => Items(items => {
			if (items.Any(i => i.Service == serviceName && i.Account == accountName)) return (SecStatusCode.DuplicateItem, false);
			items.Add(new SecRecord(SecKind.GenericPassword) { Service = serviceName, Account = accountName, Password = (byte[])password.Clone() });
			return (SecStatusCode.Success, true);
		});

		public static SecStatusCode FindGenericPassword(string serviceName, string accountName, out byte[] password)
		{
			var item = Items(items => (items.FirstOrDefault(i => i.Service == serviceName && i.Account == accountName), false));
			password = item?.Password;
			return item == null ? SecStatusCode.ItemNotFound : SecStatusCode.Success;
		}

		public static SecRecord QueryAsRecord(SecRecord query, out SecStatusCode result)
		{
			var item = Items(items => (items.FirstOrDefault(i => i.Matches(query)), false));
			result = item == null ? SecStatusCode.ItemNotFound : SecStatusCode.Success;
			return item;
		}

		public static SecStatusCode Update(SecRecord query, SecRecord attributesToUpdate) => Items(items => {
			var found = items.Where(i => i.Matches(query)).ToList();
			foreach (var i in found) {
				// Only Description and Label change here; SecItemUpdate applies every attribute
				// the update sets.
				i.Description = attributesToUpdate.Description ?? i.Description;
				i.Label = attributesToUpdate.Label ?? i.Label;
			}
			return (found.Count == 0 ? SecStatusCode.ItemNotFound : SecStatusCode.Success, found.Count > 0);
		});

		public static SecStatusCode Remove(SecRecord record) => Items(items => {
			int removed = items.RemoveAll(i => i.Matches(record));
			return (removed == 0 ? SecStatusCode.ItemNotFound : SecStatusCode.Success, removed > 0);
		});
	}
}
