using System.Collections.Generic;

namespace Proxy.Mono.Utility.PrxCom
{
	/// <summary>
	/// One row of a dataset: fields keyed by their schema key, each an 'i' (int), 's' (string) or
	/// 'p' (byte[]) value. Two fields may share a key if their types differ.
	/// </summary>
	public class Record
	{
		internal readonly List<KeyValuePair<uint, object>> Fields = new List<KeyValuePair<uint, object>>();

		public void AddField(uint key, int value) { Fields.Add(new KeyValuePair<uint, object>(key, value)); }
		public void AddField(uint key, string value) { Fields.Add(new KeyValuePair<uint, object>(key, value)); }
		public void AddField(uint key, byte[] value) { Fields.Add(new KeyValuePair<uint, object>(key, value)); }

		public bool GetField(uint key, out int value) { return Get(key, out value); }
		public bool GetField(uint key, out string value) { return Get(key, out value); }
		public bool GetField(uint key, out byte[] value) { return Get(key, out value); }

		public bool GetField(uint key, out uint value)
		{
			int field;
			bool found = Get(key, out field);
			value = unchecked((uint)field);
			return found;
		}

		bool Get<T>(uint key, out T value)
		{
			foreach (var field in Fields)
			{
				if (field.Key == key && field.Value is T)
				{
					value = (T)field.Value;
					return true;
				}
			}
			value = default(T);
			return false;
		}
	}

	/// <summary>
	/// A dataset column: its name and key. The type letter is carried by each field's value.
	/// A struct, so that looking up a missing name gives key 0.
	/// </summary>
	public struct SchemaField
	{
		public string name;
		public uint key;

		public SchemaField(string name, char type, uint key)
		{
			this.name = name;
			this.key = key;
		}
	}
}
