// Part of the stand-in for Apple's frameworks (stubs/AppleFrameworks): Security's keychain, headless.
// An in-memory keychain of generic-password items (lost when the process ends).
using System.Collections.Generic;
using System.Linq;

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
		internal byte[] Password;

		internal bool Matches(SecRecord q) => (q.Service == null || q.Service == Service) && (q.Account == null || q.Account == Account);
		internal SecRecord Copy() => (SecRecord)MemberwiseClone();
	}

	public static class SecKeyChain
	{
		static readonly List<SecRecord> items = new List<SecRecord>();

		public static SecStatusCode AddGenericPassword(string serviceName, string accountName, byte[] password)
		{
			lock (items) {
				if (items.Any(i => i.Service == serviceName && i.Account == accountName)) return SecStatusCode.DuplicateItem;
				items.Add(new SecRecord(SecKind.GenericPassword) { Service = serviceName, Account = accountName, Password = (byte[])password.Clone() });
				return SecStatusCode.Success;
			}
		}

		public static SecStatusCode FindGenericPassword(string serviceName, string accountName, out byte[] password)
		{
			lock (items) {
				var item = items.FirstOrDefault(i => i.Service == serviceName && i.Account == accountName);
				password = (byte[])item?.Password.Clone();
				return item == null ? SecStatusCode.ItemNotFound : SecStatusCode.Success;
			}
		}

		public static SecRecord QueryAsRecord(SecRecord query, out SecStatusCode result)
		{
			lock (items) {
				var item = items.FirstOrDefault(i => i.Matches(query));
				result = item == null ? SecStatusCode.ItemNotFound : SecStatusCode.Success;
				return item?.Copy();
			}
		}

		public static SecStatusCode Update(SecRecord query, SecRecord attributesToUpdate)
		{
			lock (items) {
				var found = items.Where(i => i.Matches(query)).ToList();
				foreach (var i in found) {
					i.Description = attributesToUpdate.Description ?? i.Description;
					i.Label = attributesToUpdate.Label ?? i.Label;
				}
				return found.Count == 0 ? SecStatusCode.ItemNotFound : SecStatusCode.Success;
			}
		}

		public static SecStatusCode Remove(SecRecord record)
		{
			lock (items) return items.RemoveAll(i => i.Matches(record)) == 0 ? SecStatusCode.ItemNotFound : SecStatusCode.Success;
		}
	}
}
