/*
 * Supplies pasteboard data on demand for one pasteboard item. Each type request is answered from
 * the shared data object's cache, and an entry whose data has not arrived yet is rendered
 * synchronously through the data object's renderer first.
 */
using System;
using System.Threading.Tasks;
using AppKit;
using Foundation;
using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Common.PrxClipboard
{
	public class ProxyDataProvider : NSPasteboardItemDataProvider
	{
		private ProxyDataObjectForMac	proxyDataObject_;
		private string				type_ = "";
		private int 				lindex_ = -1;

		public ProxyDataProvider(ProxyDataObjectForMac proxyDataObject, string type = "", int Index = -1)
		{
			proxyDataObject_ = proxyDataObject;
			type_ = type;
			lindex_ = Index;
		}

		~ProxyDataProvider ()
		{
		}

		public override void FinishedWithDataProvider(NSPasteboard pasteboard)
		{
		}

		public override void ProvideDataForType(NSPasteboard pasteboard, NSPasteboardItem item, string type)
		{
			uint fmt = proxyDataObject_.FormatFromName(type);
			// Format 49156 is given index -1; every other format uses the index this provider was
			// built with.
			FormatEtc fmtetc = new FormatEtc((ushort)fmt, type, (fmt == 49156u) ? -1 : lindex_, true, Tymed.TYMED_HGLOBAL, 1u);

			FormatEtc? cached = proxyDataObject_.GetCacheEntry(fmtetc);

			proxyDataObject_.Log.WriteInfo(0x80000000UL, "ProvideDataForType: type={0}, fmt={1}, lindex_={2}, entry has{3} been cached, data{4} present",
			                                type, fmt, lindex_, (cached != null ? "" : " not"), (cached?.data_ != null ? "" : " not"));

			// A type with no cache entry leaves the item without data for that type.
			if (cached != null)
			{
				if (cached.data_ == null)
				{
					proxyDataObject_.Log.WriteDebug(0x80000000UL, "ProvideDataForType: about to render {0} via dataset", type);

					// Blocks the pasteboard callback until the renderer fills the entry, so
					// SetDataForType below sees the rendered data.
					_ = Task.Run(async () => { return await proxyDataObject_.Renderer(cached); }).Result;

					proxyDataObject_.Log.WriteDebug(0x80000000UL, "ProvideDataForType: resuming from rendering {0} via dataset", type);
				}

				proxyDataObject_.SetDataForType(item, cached, lindex_, type);
			}
		}
	}
}
