/*
 * Keeps a cache of clipboard formats and their payloads, and moves them between two peers as
 * datasets over a MessageServer. DelayRenderDataset pulls the peer's "format" dataset into cache
 * entries that hold no data yet. RenderDataViaDataset later fetches one entry's bytes as a "data"
 * dataset and stores them with CacheData, while ServeDataset answers the same two requests for the
 * peer from the local cache. FormatCache.Lookup matches the entries, and crit_ guards the cache
 * for adds, stores and enumeration. DropFiles and FileDescriptor convert the fixed binary layouts
 * of file-drop and file-descriptor payloads to and from byte arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;
using Proxy.Mono.Transport.MsgServer;

namespace Proxy.Mono.Common.PrxDataObject
{
	/// <summary>
	/// String names of clipboard formats; CacheData tests an entry name against Html, and
	/// RenderDataViaDataset tests against CFSTR_FILECONTENTS.
	/// </summary>
	public class ClipboardFormatNames
	{
		public const string Text = "Text";
		public const string Bitmap = "Bitmap";
		public const string Csv = "Csv";
		public const string Dib = "DeviceIndependentBitmap";
		public const string Html = "HTML Format";
		public const string Rtf = "Rich Text Format";
		public const string UnicodeText = "UnicodeText";
		public const string OemText = "OEMText";
		public const string FileDrop = "FileDrop";
		public const string AsyncFlag = "AsyncFlag";
		public const string CFSTR_FILEDESCRIPTORW = "FileGroupDescriptorW";
		public const string CFSTR_FILECONTENTS = "FileContents";
		public const string CFSTR_PREFERREDDROPEFFECT = "Preferred DropEffect";
		public const string CFSTR_PERFORMEDDROPEFFECT = "Performed DropEffect";
	}

	/// <summary>
	/// One cache entry: format id, optional registered name, aspect, medium bits, expected payload
	/// size, item index, and the payload itself, which stays null until CacheData fills it.
	/// </summary>
	public class FormatEtc
	{
		public FormatEtc()
		{
		}
		public FormatEtc(UInt16 Fmt, string Name = "", Int32 Index = -1, bool local = true, Tymed Tymed = Tymed.TYMED_HGLOBAL, UInt32 Aspect = DVASPECT_CONTENT)
		{
			format_ = Fmt;
			// Names are kept only for ids at or above CF_REGISTERED (0xC000); for example, format
			// 13 with name "x" stores an empty name.
			name_ = (format_ >= (uint)ClipboardFormat.CF_REGISTERED) ? Name : "";
			index_ = Index;
			local_ = local;
			tymed_ = (UInt32)Tymed;
			aspect_ = Aspect;
		}

		/// <summary>
		/// Takes every field of other but clears data_, so refreshing an entry through
		/// DelayRenderData drops any payload already cached for it.
		/// </summary>
		public void Copy(FormatEtc other)
		{
			format_ = other.format_;
			name_ = other.name_;
			aspect_ = other.aspect_;
			tymed_ = other.tymed_;
			size_ = other.size_;
			data_ = null;
			index_ = other.index_;
			local_ = other.local_;
		}

		public UInt16 format_;
		public string name_;
		public UInt32 aspect_;
		public UInt32 tymed_;
		/// <summary>
		/// Payload size announced by the peer; RenderDataViaDataset allocates exactly this many
		/// bytes and treats 0 as nothing to fetch.
		/// </summary>
		public UInt32 size_;

		public const UInt32 DVASPECT_CONTENT = 1;

		public byte[] data_;

		/// <summary>
		/// In FormatCache.Lookup, -1 and 0 count as the same index.
		/// </summary>
		public Int32 index_ = -1;

		/// <summary>
		/// Set to false for entries learned from the peer by DelayRenderDataset.
		/// </summary>
		public bool local_ = true;
	};

	public class FormatCache : List<FormatEtc>
	{
		/// <summary>
		/// Returns the first entry with the same format and aspect, at least one medium bit in
		/// common and an equal index, where -1 and 0 match each other; returns null when none
		/// matches. For example, an entry with tymed 1 and index -1 meets a request with tymed 7
		/// (Tymed.File) and index 0, but not one with index 2.
		/// </summary>
		public FormatEtc Lookup(FormatEtc format)
		{
			// this checks that the cache entry has a format that is a subset of the entry requested
			return Find(f => ((f.format_ == format.format_)
				&& ((f.tymed_ & format.tymed_) != 0)
				&& f.aspect_ == format.aspect_
				&& ((f.index_ == format.index_)
					|| (((f.index_ == -1) || (f.index_ == 0))
					&& ((format.index_ == -1) || (format.index_ == 0))))));
		}

	}

	/// <summary>
	/// Header of a file-drop payload: five 32-bit fields in the machine byte order that
	/// BitConverter uses, followed in the payload by the file names.
	/// </summary>
	public struct DropFiles
	{
		public UInt32 pFiles; // offset of file list str
		public Int32 pt_x; // drop point
		public Int32 pt_y;
		public Int32 fNC;  // is it on NonClient area and pt is in screen coords
		public Int32 fWide; // WIDECHAR version ?
		public String[] names;

		public static UInt32 SizeBytes()
		{
			return 20; // 5 UInt32s
		}

		/// <summary>
		/// Writes only the 20-byte header; names is not serialized, so any name list has to be
		/// appended after these bytes.
		/// </summary>
		public byte[] GetBytes()
		{
			byte[] data = new byte[SizeBytes()];
			Int32 offset = 0;

			BitConverter.GetBytes(pFiles).CopyTo(data, offset);
			offset += sizeof(UInt32);

			BitConverter.GetBytes(pt_x).CopyTo(data, offset);
			offset += sizeof(Int32);

			BitConverter.GetBytes(pt_y).CopyTo(data, offset);
			offset += sizeof(Int32);

			BitConverter.GetBytes(fNC).CopyTo(data, offset);
			offset += sizeof(Int32);

			BitConverter.GetBytes(fWide).CopyTo(data, offset);
			offset += sizeof(Int32);

			return data;
		}

		/// <summary>
		/// Reads the header, then splits the bytes from offset 20 onward into NUL-terminated UTF-8
		/// names. The loop stops at an empty name (two NULs in a row) or when no further NUL
		/// exists, so a last name without a terminator is not added. For example, "a\0b\0\0" after
		/// the header yields ["a","b"]. Data shorter than 20 bytes makes BitConverter throw.
		/// </summary>
		public static DropFiles GetDropFiles(byte[] data)
		{
			DropFiles drop = new DropFiles();

			Int32 offset = 0;
			drop.pFiles = BitConverter.ToUInt32(data, offset);
			offset += sizeof(UInt32);

			drop.pt_x = BitConverter.ToInt32(data, offset);
			offset += sizeof(Int32);

			drop.pt_y = BitConverter.ToInt32(data, offset);
			offset += sizeof(Int32);

			drop.fNC = BitConverter.ToInt32(data, offset);
			offset += sizeof(Int32);

			drop.fWide = BitConverter.ToInt32(data, offset);
			offset += sizeof(Int32);

			var filePaths = new List<string>();
			for (var nextNul = Array.IndexOf(data, (Byte)0, offset); nextNul > offset; offset = nextNul + 1, nextNul = Array.IndexOf(data, (Byte)0, offset))
			{
				filePaths.Add(
					Encoding.UTF8.GetString(
						data,
						offset,
						nextNul - offset));
			}
			drop.names = filePaths.ToArray();

			return drop;
		}
	}

	/// <summary>
	/// Fixed-size file descriptor record: 72 bytes of fields followed by a 260-character UTF-16
	/// name field, 592 bytes in all.
	/// </summary>
	public struct FileDescriptor
	{
		public const Int32 FD_CLSID = 0x00000001;
		public const Int32 FD_SIZEPOINT = 0x00000002;
		public const Int32 FD_ATTRIBUTES = 0x00000004;
		public const Int32 FD_CREATETIME = 0x00000008;
		public const Int32 FD_ACCESSTIME = 0x00000010;
		public const Int32 FD_WRITESTIME = 0x00000020;
		public const Int32 FD_FILESIZE = 0x00000040;
		public const Int32 FD_PROGRESSUI = 0x00004000; // Show Progress UI w/Drag
		public const Int32 FD_LINKUI = 0x00008000; // Show LinkUI w/ drag

		/// <summary>
		/// Reads the fields in declaration order from offset 0, then decodes at most 520 bytes of
		/// UTF-16 name and cuts it at the first NUL. Data shorter than the 72-byte field block
		/// makes BitConverter or ArraySegment throw.
		/// </summary>
		public static FileDescriptor FromData(byte[] Data)
		{
			FileDescriptor desc = new FileDescriptor();

			Int32 offset = 0;
			desc.dwFlags = BitConverter.ToUInt32(Data, offset);
			offset += sizeof(UInt32);

			// Built from 16 bytes in Guid's own byte order, the same order ToByteArray writes in
			// GetBytes.
			desc.clsid = new Guid(new ArraySegment<byte>(Data, offset, 16).ToArray());
			offset += 16;

			desc.sizel_cx = BitConverter.ToInt32(Data, offset);
			offset += sizeof(Int32);

			desc.sizel_cy = BitConverter.ToInt32(Data, offset);
			offset += sizeof(Int32);

			desc.pointl_x = BitConverter.ToInt32(Data, offset);
			offset += sizeof(Int32);

			desc.pointl_y = BitConverter.ToInt32(Data, offset);
			offset += sizeof(Int32);

			desc.dwFileAttributes = BitConverter.ToUInt32(Data, offset);
			offset += sizeof(Int32);

			desc.ftCreationTime = BitConverter.ToInt64(Data, offset);
			offset += sizeof(Int64);


			desc.ftLastAccessTime = BitConverter.ToInt64(Data, offset);
			offset += sizeof(Int64);


			desc.ftLastWriteTime = BitConverter.ToInt64(Data, offset);
			offset += sizeof(Int64);


			desc.nFileSizeHigh = BitConverter.ToUInt32(Data, offset);
			offset += sizeof(UInt32);

			desc.nFileSizeLow = BitConverter.ToUInt32(Data, offset);
			offset += sizeof(UInt32);


			// Math.Min keeps the read inside Data when the record is cut short; for example, 100
			// bytes leave 28 bytes, which is 14 characters.
			var filename = Encoding.Unicode.GetString(Data, offset, Math.Min(260 * sizeof(char), Data.Length - offset));
			var nul = filename.IndexOf('\0');
			desc.cFileName = (nul >= 0) ? filename.Substring(0, nul) : filename;

			return desc;
		}

		/// <summary>
		/// Writes the same layout into a zeroed 592-byte buffer. The name is copied without a
		/// terminator, so the unused bytes stay zero and act as the NUL that FromData cuts at.
		/// cFileName must be non-null and at most 260 UTF-16 units, or GetBytes or CopyTo throws.
		/// </summary>
		public byte[] GetBytes()
		{
			byte[] data = new byte[SizeBytes()];

			Int32 offset = 0;
			BitConverter.GetBytes(dwFlags).CopyTo(data, offset);
			offset += sizeof(UInt32);

			clsid.ToByteArray().CopyTo(data, offset);
			offset += 16;

			BitConverter.GetBytes(sizel_cx).CopyTo(data, offset);
			offset += sizeof(Int32);

			BitConverter.GetBytes(sizel_cy).CopyTo(data, offset);
			offset += sizeof(Int32);

			BitConverter.GetBytes(pointl_x).CopyTo(data, offset);
			offset += sizeof(Int32);

			BitConverter.GetBytes(pointl_y).CopyTo(data, offset);
			offset += sizeof(Int32);

			BitConverter.GetBytes(dwFileAttributes).CopyTo(data, offset);
			offset += sizeof(Int32);

			BitConverter.GetBytes(ftCreationTime).CopyTo(data, offset);
			offset += sizeof(Int64);

			BitConverter.GetBytes(ftLastAccessTime).CopyTo(data, offset);
			offset += sizeof(Int64);

			BitConverter.GetBytes(ftLastWriteTime).CopyTo(data, offset);
			offset += sizeof(Int64);

			BitConverter.GetBytes(nFileSizeHigh).CopyTo(data, offset);
			offset += sizeof(Int32);

			BitConverter.GetBytes(nFileSizeLow).CopyTo(data, offset);
			offset += sizeof(Int32);

			Encoding.Unicode.GetBytes(cFileName).CopyTo(data, offset);

			return data;
		}

		public static UInt32 SizeBytes()
		{
			// 72 bytes of fixed fields plus 260 UTF-16 units (520 bytes) gives 592.
			return (UInt32)(4 + 16 + 4 + 4 + 4 + 4 + 4 + 8 + 8 + 8 + 4 + 4 + 260 * sizeof(char));
		}

		public UInt32 dwFlags;
		public Guid clsid;
		public Int32 sizel_cx;
		public Int32 sizel_cy;
		public Int32 pointl_x;
		public Int32 pointl_y;

		public UInt32 dwFileAttributes;
		public Int64 ftCreationTime;
		public Int64 ftLastAccessTime;
		public Int64 ftLastWriteTime;
		public UInt32 nFileSizeHigh;
		public UInt32 nFileSizeLow;

		public string cFileName;
	}

	/// <summary>
	/// Base for a platform data object: subclasses supply format registration and naming,
	/// file-contents reading and writing, and logging, while this class keeps the format cache and
	/// the dataset exchange with the peer.
	/// </summary>
	public abstract class ProxyDataObject
	{
		/// <summary>
		/// Field keys of each "format" record; ServeDataset writes them and DelayRenderDataset
		/// reads them, each finding the key from the field name, so both sides must use this same
		/// table.
		/// </summary>
		static public SchemaField[] ClipboardFormatSchema = new SchemaField[]
		{
			new SchemaField("format", 'i', 0),
			new SchemaField("formatname", 's', 1),
			new SchemaField("aspect", 'i', 2),
			new SchemaField("tymed", 'i', 3),
			new SchemaField("sizebytes", 'i', 4),
			new SchemaField("lindex", 'i', 5),
		};
		/// <summary>
		/// A "data" record carries one chunk of payload under key 0.
		/// </summary>
		static public SchemaField[] ClipboardDataSchema = new SchemaField[]
		{
			new SchemaField("data", 'p', 0)
		};
		static public SchemaField[] ClipboardErrorSchema = new SchemaField[] {
			new SchemaField("message", 's', 0),
			new SchemaField("hresult", 'i', 1)
		};
		/// <summary>
		/// Format ids as UInt16 to match FormatEtc.format_; the registered ones are the fixed
		/// offsets from 0xC000 in ClipboardFormat.
		/// </summary>
		public const UInt16 CF_TEXT = (UInt16)ClipboardFormat.CF_TEXT;
		public const UInt16 CF_BITMAP = (UInt16)ClipboardFormat.CF_BITMAP;
		public const UInt16 CF_OEMTEXT = (UInt16)ClipboardFormat.CF_OEMTEXT;
		public const UInt16 CF_DIB = (UInt16)ClipboardFormat.CF_DIB;
		public const UInt16 CF_UNICODETEXT = (UInt16)ClipboardFormat.CF_UNICODETEXT;
		public const UInt16 CF_HDROP = (UInt16)ClipboardFormat.CF_HDROP;
		public const UInt16 CF_RTF = (UInt16)ClipboardFormat.CF_RTF;
		public const UInt16 CF_HTML = (UInt16)ClipboardFormat.CF_HTML;
		public const UInt16 CF_CSV = (UInt16)ClipboardFormat.CF_CSV;
		public const UInt16 CF_FILEGROUPDESCRIPTORW = (UInt16)ClipboardFormat.CF_FILEDESCRIPTOR;
		public const UInt16 CF_FILECONTENTS = (UInt16)ClipboardFormat.CF_FILECONTENTS;
		public const UInt16 CF_PREFERREDDROPEFFECT = (UInt16)ClipboardFormat.CF_PREFERREDDROPEFFECT;
		public const UInt16 CF_PERFORMEDDROPEFFECT = (UInt16)ClipboardFormat.CF_PERFORMEDDROPEFFECT;
		public const UInt16 CF_ASYNCFLAG = (UInt16)ClipboardFormat.CF_ASYNCFLAG;
		/// <summary>
		/// The same descriptor flags as in FileDescriptor, typed UInt32 for tests against dwFlags.
		/// </summary>
		public static class FD
		{
			public const UInt32 ATTRIBUTES = FileDescriptor.FD_ATTRIBUTES;
			public const UInt32 CREATETIME = FileDescriptor.FD_CREATETIME;
			public const UInt32 ACCESSTIME = FileDescriptor.FD_ACCESSTIME;
			public const UInt32 WRITESTIME = FileDescriptor.FD_WRITESTIME;
			public const UInt32 FILESIZE = FileDescriptor.FD_FILESIZE;
		}
		/// <summary>
		/// Guards formats_ and enumerator_ for adds, stores and enumeration; RetrieveData,
		/// GetCacheEntry and the lookup in RenderDataViaDataset read the cache without it.
		/// </summary>
		protected PrxCriticalSection crit_;
		protected FormatCache formats_;
		/// <summary>
		/// Set by DelayRenderDataset and used by RenderDataViaDataset, so DelayRenderDataset must
		/// run first.
		/// </summary>
		protected MessageServer msgserver_;

		public abstract UInt32 FormatFromName(string format);
		public virtual byte[] DataFromObject(UInt32 format, object obj) { return null; }
		public abstract string FormatName(UInt32 format);
		public virtual object FormatValue(FormatEtc fmtetc) { return null; }
		public abstract UInt32 RegisterFormat(string formatName);
		/// <summary>
		/// Cursor for BeginEnumFormats and EnumNext; -1 means no enumeration has begun. A single
		/// cursor serves all callers.
		/// </summary>
		protected Int32 enumerator_ = -1;

		public ProxyDataObject()
		{
			crit_ = new PrxCriticalSection();
			formats_ = new FormatCache();
		}

		/// <summary>
		/// Returns the key of the schema field whose name is s.
		/// </summary>
		public static UInt32 GetFieldIndex(SchemaField[] Schema, string s)
		{
			return Array.Find<SchemaField>(Schema, f => { return (s == f.name); }).key;
		}

		public abstract Int32 BeginEnumData(FormatEtc fmtetc);

		public abstract byte[] EnumNextData(Int32 n);

		public abstract Int32 EndEnumData();

		public abstract Int32 BeginEnumErrors();

		public abstract Int32 EnumNextError(out Record record);

		public abstract Int32 EndEnumErrors();

		protected abstract Stream GetWriteStreamForFile(string filename);

		public abstract InstanceLogger Log
		{
			get;
		}

		/// <summary>
		/// Stores msgserver, then reads the peer's whole "format" dataset and adds or refreshes one
		/// payload-less cache entry per accepted record, marked non-local. A null msgserver only
		/// clears msgserver_. Always returns 0.
		/// </summary>
		public async Task<Int32> DelayRenderDataset(MessageServer msgserver)
		{
			msgserver_ = msgserver;
			if (msgserver_ != null)
			{
				var ft = new RemoteTable(msgserver_);
				ft.SetDataset("format", "");

				var nIDFormat = GetFieldIndex(ClipboardFormatSchema, "format");
				var nIDFormatName = GetFieldIndex(ClipboardFormatSchema, "formatname");
				var nIDAspect = GetFieldIndex(ClipboardFormatSchema, "aspect");
				var nIDTymed = GetFieldIndex(ClipboardFormatSchema, "tymed");
				var nIDSizeBytes = GetFieldIndex(ClipboardFormatSchema, "sizebytes");
				var nIDIndex = GetFieldIndex(ClipboardFormatSchema, "lindex");

				foreach (var record in await ft.EnumerateAsync().ConfigureAwait(false))
				{
					UInt32 fmt;
					record.GetField(nIDFormat, out fmt);
					string fmtname;
					record.GetField(nIDFormatName, out fmtname);
					UInt32 aspect;
					record.GetField(nIDAspect, out aspect);
					UInt32 tymed;
					record.GetField(nIDTymed, out tymed);
					UInt32 sizebytes;
					record.GetField(nIDSizeBytes, out sizebytes);
					Int32 lindex = -1;
					if (nIDIndex > 0)
					{
						record.GetField(nIDIndex, out lindex);
					}

					// A named format gets this side's registered id, which replaces the peer's
					// number.
					if (fmtname?.Length > 0)
					{
						fmt = RegisterFormat(fmtname);
					}

					// Ids of 0, and from 0x7fffffff upward, are only logged, not cached.
					if ((fmt > 0) && (fmt < 0x7fffffff))
					{
						DelayRenderData(fmt, fmtname, aspect, tymed, sizebytes, lindex, false);
						Log.WriteInfo(0x80000000UL, "DelayRenderDataset: cached fmt={0}, name={1}, size={2}, index={3}", fmt, fmtname, sizebytes, lindex);
					}
					else
					{
						Log.WriteInfo(0x80000000UL, "DelayRenderDataset: ignored fmt={0}, name={1}, size={2}, index={3}", fmt, fmtname, sizebytes, lindex);
					}
				}
			}
			return 0;
		}

		/// <summary>
		/// Fetches the payload of one cached entry from the peer. Returns 1 when no entry matches
		/// or its size is 0, and an exception's HRESULT if the buffer cannot be allocated.
		/// Otherwise it returns the table's result, and on result 0 the bytes are stored through
		/// CacheData.
		/// </summary>
		public async Task<Int32> RenderDataViaDataset(FormatEtc fmtetc)
		{
			UInt16 fmt = fmtetc.format_;
			UInt32 size = 0;
			string fmtname = "";
			Int32 index = -1;
			var cached = formats_.Lookup(fmtetc);
			if (cached != null)
			{
				size = cached.size_;
				fmtname = cached.name_;
				index = cached.index_;
			}

			Log.WriteInfo(0x80000000UL, "RenderDataViaDataset: fmt={0}, type={1}, index={2}, size={3}", fmt, fmtname, index, size);

			if (size == 0)
			{
				return 1;
			}


			byte[] data = null;
			// FILECONTENTS goes to a file stream, so no buffer of the entry's size is allocated
			// for it.
			if (fmtname != ClipboardFormatNames.CFSTR_FILECONTENTS)
			{
				try
				{
					data = new byte[size];
				}
				catch (Exception e)
				{
					Log.WriteError(0x80000000UL, "RenderDataViaDatase: new byet[{0}] threw exception e", size, e);
					return e.HResult;
				}
			}

			var table = new RemoteTable(msgserver_);

			// Builds the request that ServeDataset splits on backslashes. For example, fmt 49154
			// with name "HTML Format" and index -1 gives "49154\HTML Format", and index 0 would
			// append "\0". The index is sent only when non-negative, and the server then falls
			// back to -1.
			string req = "";
			if ((fmtname != null) && fmtname.Length > 0 && index >= 0)
			{
				req = $"{fmt}\\{fmtname}\\{index}";
			}
			else if ((fmtname != null) && fmtname.Length > 0)
			{
				req = $"{fmt}\\{fmtname}";
			}
			else
			{
				req = $"{fmt}";
			}

			table.SetDataset("data", req);

			TableCB callback;
			Stream stream = null;
			// fmtetc.data_ must hold the target file name as UTF-16 bytes. The payload is streamed
			// into that file, and data is set to those name bytes, so the name bytes are what
			// CacheData stores for the entry.
			if (fmtname == ClipboardFormatNames.CFSTR_FILECONTENTS)
			{
				string filename = Encoding.Unicode.GetString(fmtetc.data_, 0, fmtetc.data_.Length);
				stream = GetWriteStreamForFile(filename);
				if (stream == null)
				{
					Log.WriteError(0x80000000UL, "RenderDataViaDataset: GetWriteStreamForFile({0}) failed", filename);
					return 1;
				}

				callback = new StreamDataHandler(stream);
				data = fmtetc.data_;
			}
			else
			{
				// GlobalDataHandler receives data by ref and fills the preallocated buffer.
				callback = new GlobalDataHandler(ref data);
			}

			Log.WriteInfo(0x80000000UL, "RenderDataViaDataset: about to enumerate data");
			try
			{
				await table.EnumerateWithCallbackAsync(callback).ConfigureAwait(false);
			}
			catch
			{
				// The stream is closed when enumeration throws, and the exception is passed on.
				stream?.Dispose();
				throw;
			}

			Log.WriteInfo(0x80000000UL, "RenderDataViaDataset: resuming from enumerate, result {0}, data size {1}", table.Result, data?.Count() ?? 0);
			// cached cannot be null here, since a size above 0 could only come from it.
			if (table.Result == 0 && data != null)
			{
				CacheData(cached, data);
			}

			// close file stream if used for FILECONTENTS
			if (stream != null)
				stream.Dispose();

			return table.Result;
		}

		/// <summary>
		/// format is cut to 16 bits by the UInt16 cast, so any upper bits are lost.
		/// </summary>
		public Int32 DelayRenderData(UInt32 format, string name, UInt32 aspect, UInt32 tymed, UInt32 sizebytes, Int32 index, bool local)
		{
			var ffmt = new FormatEtc();
			ffmt.format_ = (UInt16)format;
			ffmt.name_ = name;
			ffmt.aspect_ = aspect;
			ffmt.tymed_ = tymed;
			ffmt.size_ = sizebytes;
			ffmt.index_ = index;
			ffmt.data_ = null;
			ffmt.local_ = local;
			return DelayRenderData(ffmt);
		}

		/// <summary>
		/// Under crit_, refreshes the matching entry (dropping its payload through Copy) or adds
		/// fmtetc itself, so the caller's object becomes the cache entry. Always returns 0.
		/// </summary>
		public Int32 DelayRenderData(FormatEtc fmtetc)
		{
			using (new SimpleLock(ref crit_))
			{
				var fmt = formats_.Lookup(fmtetc);
				if (fmt != null)
				{
					fmt.Copy(fmtetc);
				}
				else
				{
					formats_.Add(fmtetc);
				}
			}
			return 0;
		}

		/// <summary>
		/// Decodes as UTF-8, reads the number after "StartHTML:" up to the first LF, CR or space,
		/// and returns the text from that position re-encoded; for example, StartHTML:000000177
		/// gives the text from character 177. The number is used as a character index, which equals
		/// the byte offset only while the text before it is single-byte. A missing label, a missing
		/// line end, or an unparsable or out-of-range number returns data unchanged.
		/// </summary>
		byte[] StripWindowsHTMLFormatHeader(byte[] data)
		{
			//
			// strip out the Windows header from HTML format.
			// The header has the format (with arbitrary line endings after each value):
			//       Version:1.0
			//       StartHTML:000000177
			//       EndHTML:000001431
			//       StartFragment:000000689
			//       EndFragment:000001365
			//       StartSelection:000001365
			//       EndSelection:000001365
			// followed by the html, as called out by the StartHTML value
			//

			var str = Encoding.UTF8.GetString(data);
			const string startHTMLLabel = "StartHTML:";
			var index = str.IndexOf(startHTMLLabel);
			if (index != -1)
			{
				index += startHTMLLabel.Length;
				const string eol = "\n\r ";
				var eolIndex = str.IndexOfAny(eol.ToCharArray(), index);
				if (eolIndex != -1)
				{
					var intString = str.Substring(index, eolIndex - index);
					int startHTML;
					if (int.TryParse(intString, out startHTML) && startHTML >= 0 && startHTML <= str.Length)
						return Encoding.UTF8.GetBytes(str.Substring(startHTML));
				}
			}

			return data;
		}

		/// <summary>
		/// Stores data on the entry matching format, under crit_; when nothing matches, nothing is
		/// stored. Any exception, such as from a null format or data, is swallowed, and 0 is
		/// returned in every case.
		/// </summary>
		public Int32 CacheData(FormatEtc format, byte[] data)
		{
			try
			{
				using (new SimpleLock(ref crit_))
				{
					var fmt = formats_.Lookup(format);
					if (fmt != null)
					{
						// The test uses the name on the argument, not on the cached entry; only
						// payloads that begin with "Vers" lose their header.
						if ((format.name_ == ClipboardFormatNames.Html) && data.Length >= 4 && data[0] == 'V' && data[1] == 'e' && data[2] == 'r' && data[3] == 's')
						{
							fmt.data_ = StripWindowsHTMLFormatHeader(data);
						}
						else
						{
							fmt.data_ = data;
						}
					}
				}
			}
			catch (Exception) // eg a non-copyable format (CFSTR_PERFORMEDDROPEFFECT) may be enumerateable, but not have any cached data
			{
			}

			return 0;
		}

		/// <summary>
		/// Returns the cached payload, or null when no entry matches or none is cached yet; reads
		/// without crit_.
		/// </summary>
		public byte[] RetrieveData(FormatEtc fmtetc)
		{
			return formats_.Lookup(fmtetc)?.data_;
		}

		/// <summary>
		/// Returns the live entry, not a copy, so changes to it change the cache.
		/// </summary>
		public FormatEtc GetCacheEntry(FormatEtc fmtetc)
		{
			return formats_.Lookup(fmtetc);
		}

		/// <summary>
		/// Resets the shared cursor to the first entry; always returns true.
		/// </summary>
		public bool BeginEnumFormats()
		{
			using (new SimpleLock(ref crit_))
				enumerator_ = 0;

			return true;
		}

		/// <summary>
		/// Returns entries in insertion order, one per call, and returns false once past the end or
		/// before BeginEnumFormats has been called.
		/// </summary>
		public bool EnumNext(out FormatEtc fmtetc)
		{
			using (new SimpleLock(ref crit_))
			{
				if (enumerator_ != -1 && enumerator_ < formats_.Count)
				{
					fmtetc = formats_.ElementAt(enumerator_++);
					return true;
				}
			}
			fmtetc = null;
			return false;
		}

		/// <summary>
		/// Answers a peer's dataset request from the cache: "format" gives a ClipboardFormatSchema
		/// record per entry; "data" gives the payload that RenderDataViaDataset asks for
		/// ("fmt\name\index"), in ClipboardDataSchema records of at most MessageServer.ChunkBytes,
		/// FILECONTENTS read through BeginEnumData. Returns the HRESULT.
		/// </summary>
		public Int32 ServeDataset(string dataset, string request, Action<Record> send)
		{
			FormatEtc fmtetc;
			if (dataset == "format")
			{
				BeginEnumFormats();
				while (EnumNext(out fmtetc))
				{
					var record = new Record();
					// aspect, tymed and sizebytes are written as Int32, so values above
					// Int32.MaxValue wrap to negative numbers.
					record.AddField(GetFieldIndex(ClipboardFormatSchema, "format"), fmtetc.format_);
					record.AddField(GetFieldIndex(ClipboardFormatSchema, "formatname"), fmtetc.name_ ?? "");
					record.AddField(GetFieldIndex(ClipboardFormatSchema, "aspect"), (Int32)fmtetc.aspect_);
					record.AddField(GetFieldIndex(ClipboardFormatSchema, "tymed"), (Int32)fmtetc.tymed_);
					record.AddField(GetFieldIndex(ClipboardFormatSchema, "sizebytes"), (Int32)fmtetc.size_);
					record.AddField(GetFieldIndex(ClipboardFormatSchema, "lindex"), fmtetc.index_);
					send(record);
				}
				return 0;
			}
			if (dataset != "data")
			{
				return unchecked((Int32)0x80004001); // E_NOTIMPL
			}
			Action<byte[]> sendData = chunk =>
			{
				var record = new Record();
				record.AddField(GetFieldIndex(ClipboardDataSchema, "data"), chunk);
				send(record);
			};
			// Parses the form that RenderDataViaDataset builds: "13" gives format 13, an empty
			// name and index -1, while "49154\HTML Format\0" gives index 0. A non-numeric id or
			// index makes Parse throw. The name survives only for ids at or above CF_REGISTERED,
			// and Tymed.File lets the lookup meet entries with HGLOBAL, FILE or ISTREAM bits.
			var parts = request.Split('\\');
			fmtetc = new FormatEtc(UInt16.Parse(parts[0]), (parts.Length > 1) ? parts[1] : "", (parts.Length > 2) ? Int32.Parse(parts[2]) : -1, true, Tymed.File);
			if (fmtetc.format_ != CF_FILECONTENTS)
			{
				var data = RetrieveData(fmtetc);
				if (data == null)
				{
					return unchecked((Int32)0x80040064); // DV_E_FORMATETC
				}
				// Sends records of ChunkBytes each, with a shorter last one; data of 2.5 chunks
				// gives three records. Empty data sends no record and still returns 0.
				for (Int32 offset = 0; offset < data.Length; offset += MessageServer.ChunkBytes)
				{
					sendData(data.Skip(offset).Take(MessageServer.ChunkBytes).ToArray());
				}
				return 0;
			}
			// FILECONTENTS is read through the subclass. The loop sends nothing unless
			// BeginEnumData sets fmtetc.size_, since the constructor leaves it at 0.
			Int32 hr = BeginEnumData(fmtetc);
			if (hr != 0)
			{
				return hr;
			}
			try
			{
				for (Int64 left = fmtetc.size_; left > 0; left -= MessageServer.ChunkBytes)
				{
					sendData(EnumNextData((Int32)Math.Min(left, MessageServer.ChunkBytes)));
				}
			}
			finally
			{
				// EndEnumData runs even if a read or a send throws.
				EndEnumData();
			}
			return 0;
		}

		/// <summary>
		/// Turns names into ids with FormatFromName. Ids 1 to 31 set bit id in the returned mask
		/// (id 8 sets 0x100), and ids above CF_REGISTERED are added to Map under the first name
		/// seen for them. An id of 0 sets no bit.
		/// </summary>
		protected UInt32 MapFormats(string[] Formats, Dictionary<UInt32, string> Map = null)
		{
			UInt32 formats = 0;
			foreach (var fmt in Formats)
			{
				UInt32 f = FormatFromName(fmt);
				if ((f > 0) && (f < 32))
				{
					formats |= (UInt32)(1 << (int)f);
				}
				if ((f > (UInt32)ClipboardFormat.CF_REGISTERED) && (Map != null) && (Map.ContainsKey(f) == false))
				{
					Map.Add(f, fmt);
				}
			}

			return formats;
		}

		/// <summary>
		/// True when fmt is below 32 and its bit is set in formats; larger ids never count as
		/// duplicates.
		/// </summary>
		protected bool IsDuplicateFormat(UInt32 fmt, UInt32 formats)
		{
			if ((fmt < 32) && (((1 << (int)fmt)) & formats) != 0)
				return true;
			return false;
		}

		/// <summary>
		/// Sets the bit for Fmt below 32, the same bit IsDuplicateFormat tests; larger ids are not
		/// recorded.
		/// </summary>
		protected void RecordFormat(ref UInt32 DuplicateFormats, UInt32 Fmt)
		{
			if (Fmt < 32)
			{
				DuplicateFormats |= (UInt32)(1 << (int)Fmt);
			}
		}

		/// <summary>
		/// CF_BITMAP is redundant when bit 8 (CF_DIB) is set in formats. Any other format is
		/// redundant only when Map holds CF_FILEGROUPDESCRIPTORW and fmt is not that format itself.
		/// </summary>
		protected bool IsRedundantFormat(UInt32 fmt, UInt32 formats, Dictionary<UInt32, string> Map = null)
		{
			// if we have the CF_DIB format, then ignore the CF_BITMAP format
			if ((fmt == CF_BITMAP))
			{
				if ((formats & (0x100)) != 0)
					return true;
				return false;
			}

			if ((fmt == CF_FILEGROUPDESCRIPTORW) || Map == null || Map.ContainsKey(CF_FILEGROUPDESCRIPTORW) == false)
				return false;
			return true;
		}

		private static readonly Tymed[] SupportedMedia =
		{
			Tymed.TYMED_HGLOBAL,
			Tymed.TYMED_ISTREAM,
			Tymed.TYMED_ENHMF,
			Tymed.TYMED_MFPICT,
		};

		/// <summary>
		/// True when tymed shares a bit with HGLOBAL, ISTREAM, ENHMF or MFPICT. TYMED_FILE (2)
		/// alone and TYMED_NULL give false, while TYMED_UNIVERSAL (5) and File (7) give true.
		/// </summary>
		public static bool IsSupportedMedium(Tymed tymed)
		{
			return SupportedMedia.Any(t => (t & tymed) != 0);
		}
	}

	public enum Tymed
	{
		TYMED_HGLOBAL = 1,
		TYMED_FILE = 2,
		TYMED_ISTREAM = 4,
		TYMED_ISTORAGE = 8,
		TYMED_GDI = 16,
		TYMED_MFPICT = 32,
		TYMED_ENHMF = 64,
		TYMED_NULL = 0,
		/// <summary>
		/// Equals TYMED_HGLOBAL | TYMED_ISTREAM.
		/// </summary>
		TYMED_UNIVERSAL = 5,
		// what a cache entry of this side carries and what its lookups ask for: any bit meets a
		// peer's HGLOBAL, FILE or ISTREAM entry, and each of those lookups meets it
		File = TYMED_HGLOBAL | TYMED_FILE | TYMED_ISTREAM
	}


	/// <summary>
	/// Format ids used by this code; the registered ones are fixed offsets from CF_REGISTERED, and
	/// FormatEtc keeps names only for ids from CF_REGISTERED up.
	/// </summary>
	public enum ClipboardFormat
	{
		CF_TEXT = 1,
		CF_BITMAP = 2,
		CF_OEMTEXT = 7,
		CF_DIB = 8,
		CF_UNICODETEXT = 13,
		CF_HDROP = 15,
		CF_REGISTERED = 0xC000,
		CF_RTF = CF_REGISTERED + 1,
		CF_HTML = CF_REGISTERED + 2,
		CF_CSV = CF_REGISTERED + 3,
		CF_FILEDESCRIPTOR = CF_REGISTERED + 4,
		CF_FILECONTENTS = CF_REGISTERED + 5,
		CF_PREFERREDDROPEFFECT = CF_REGISTERED + 6,
		CF_PERFORMEDDROPEFFECT = CF_REGISTERED + 7,
		CF_ASYNCFLAG = CF_REGISTERED + 8,
	}
}
