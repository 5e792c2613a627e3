// Part of the stand-in for Apple's frameworks (stubs/AppleFrameworks): MobileCoreServices' uniform
// type identifiers, with the real identifier strings and a small conformance table.
using System.Collections.Generic;

namespace MobileCoreServices
{
	public static class UTType
	{
		public const string Item = "public.item";
		public const string Content = "public.content";
		public const string Data = "public.data";
		public const string Text = "public.text";
		public const string PlainText = "public.plain-text";
		public const string UTF8PlainText = "public.utf8-plain-text";
		public const string UTF16PlainText = "public.utf16-plain-text";
		public const string HTML = "public.html";
		public const string RTF = "public.rtf";
		public const string CommaSeparatedText = "public.comma-separated-values-text";
		public const string URL = "public.url";
		public const string FileURL = "public.file-url";
		public const string Image = "public.image";
		public const string TIFF = "public.tiff";

		static readonly Dictionary<string, string[]> parents = new Dictionary<string, string[]> {
			[Content] = new[] { Item }, [Data] = new[] { Item },
			[Text] = new[] { Data, Content },
			[PlainText] = new[] { Text }, [UTF8PlainText] = new[] { PlainText }, [UTF16PlainText] = new[] { PlainText },
			["public.utf16-external-plain-text"] = new[] { PlainText }, ["com.apple.traditional-mac-plain-text"] = new[] { PlainText },
			[HTML] = new[] { Text }, [RTF] = new[] { Text },
			["public.delimited-values-text"] = new[] { Text }, [CommaSeparatedText] = new[] { "public.delimited-values-text" },
			[URL] = new[] { Data }, [FileURL] = new[] { URL },
			[Image] = new[] { Data, Content }, [TIFF] = new[] { Image },
		};

		public static bool ConformsTo(string uti, string conformsToUti)
		{
			if (uti == null || conformsToUti == null) return false;
			if (uti == conformsToUti) return true;
			// Identifiers outside this table conform only to themselves here; the system also
			// knows their declared parents.
			if (parents.TryGetValue(uti, out var ps))
				foreach (var p in ps) if (ConformsTo(p, conformsToUti)) return true;
			return false;
		}
	}
}
