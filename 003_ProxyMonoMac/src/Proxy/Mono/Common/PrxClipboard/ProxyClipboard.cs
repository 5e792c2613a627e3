/*
 * Bridges the macOS general pasteboard and a Windows-style clipboard data object in both
 * directions. CacheClipboard runs CacheClipboardImpl on the main thread: it reads each pasteboard
 * item's types, maps them to Windows format numbers, converts text to Windows encodings and CRLF
 * line endings, and caches the bytes. File URLs are expanded recursively into FILECONTENTS entries
 * that hold local paths, plus synthesized FILEGROUPDESCRIPTORW and HDROP buffers.
 * DelayRenderDataObject publishes lazily provided pasteboard items, and SetDataForType writes a
 * cached format onto an item, rendering files into the temp folder through Renderer. Cached files
 * are streamed one at a time by calling BeginEnumData, EnumNextData and EndEnumData in that order.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Runtime.Versioning;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Drawing;
using Proxy.Mono.Common.PrxDataObject;
using Foundation;
using AppKit;

namespace Proxy.Mono.Common.PrxClipboard {
	/// <summary>
	/// Disposal deletes temporary files recorded in non-local FILECONTENTS entries of the inherited
	/// formats_ list, and the finalizer runs the same cleanup.
	/// </summary>
	public class ProxyDataObjectForMac : ProxyDataObject, IDisposable {

    String id = "";
    /// <summary>
    /// Renderer is awaited by SetDataForType to produce a file payload; the int result is treated
    /// as an HRESULT, where 0 means success.
    /// </summary>
    public delegate Task<int> RenderData(FormatEtc p);
    public ProxyDataObjectForMac.RenderData Renderer;
    public ProxyDataObjectForMac(): base() {
      id = String.Format("{0}", GetHashCode());
      // The default renderer is the base class's dataset path, but the field is public and can be
      // replaced before rendering starts.
      Renderer = base.RenderDataViaDataset;
    }

    /// <summary>
    /// Guards the cleanup so a second Dispose call, or the finalizer after an explicit Dispose,
    /// does nothing.
    /// </summary>
    bool disposed = false;
    public void Dispose() {
      // Call the Dispose(bool) helper and indicate
      // that we are explicitly disposing
      this.Dispose(true);
    }
    protected virtual void Dispose(bool disposing) {
      if (disposed)
        return;
      // Clean up PROXY temporary files
      foreach (FormatEtc fmt in formats_) {
        // For non-local FILECONTENTS entries, data_ holds the UTF-16 bytes of a file path rather
        // than file content, so it is decoded back into a path to delete.
        if (fmt.format_ == CF_FILECONTENTS && fmt.local_ == false && fmt.data_ != null) {
          String filename = System.Text.Encoding.Unicode.GetString(fmt.data_, 0, fmt.data_.Count());
          try {
            System.IO.File.Delete(filename);
          } catch (Exception ex) {
            // A failed delete is only logged, so the remaining files are still attempted and
            // disposal still completes.
            Log.WriteError(0x80000000, "ProxyDataObjectForMac.Dispose caught exception trying to delete file {0}: {1}", filename, ex);
          }
        }
      }
      // The flag is set even when some deletes failed, so cleanup is never retried.
      disposed = true;
    }
    // The destructor that calls the Dispose method
    ~ProxyDataObjectForMac() {
      Dispose(false);
    }

    public static nint GetChangeCount() {
      nint ret = 0;
      // InvokeOnMainThread blocks until the lambda has run, so ret holds the real count when it is
      // returned.
      NSApplication.SharedApplication.InvokeOnMainThread(() => {
        var pb = NSPasteboard.GeneralPasteboard;
        // A missing pasteboard reports 0 instead of throwing.
        ret = pb == null ? 0 : pb.ChangeCount;
      });
      return ret;
    }

    private void CacheClipboardImpl() {
      // It's time to bring over clipboard content from the Mac to the Windows
      var items = NSPasteboard.GeneralPasteboard.PasteboardItems;
      Log.WriteInfo(0x80000000, "ProxyDataObjectForMac.CacheClipboardImpl {0} items", items.Count());
      // transformedFormatIndices is filled by MapFormats for each item and then consulted by
      // IsRedundantFormat for every type of that item.
      var transformedFormatIndices = new Dictionary<uint, String>();
      var fileDescriptors = new List<FileDescriptor>();
      // Only the first item is used to derive a clipboard format index, as in Windows;
      //  the second and later items are used to derive a file index, which is a small non-negative
      //   number relative to the first item.
      int itemIndex = (items.Count() > 1) ? 0 : -1;
      // Iterate over pasteboard items, trying to identify supported data types
      int nFilePayloads = 0;
      // nItem is used only for logging; itemIndex is the index stored in each FormatEtc. With
      // three items, itemIndex runs 0, 1, 2; with one item it stays -1.
      int nItem = 0;
      foreach (var item in items) {
        var itemFormat = MapFormats(item.Types, transformedFormatIndices);
        // prevFormat is reset for each item, updated by RecordFormat after every format that is
        // cached, and passed to IsDuplicateFormat for the item's next type.
        uint prevFormat = 0;
        int nFormat = 0;
        foreach (var name in item.Types) {
          Log.WriteInfo(0x80000000, "ProxyDataObjectForMac.CacheClipboardImpl item {0} type {1} name {2}", nItem, nFormat++, name);
          // Try to map this to a Windows format.
          ushort newformat = (ushort)FormatFromName(name);
          // A type is cached only if it maps to a nonzero format and passes both filters; types
          // that map to 0 are skipped.
          if (newformat > 0 && !IsDuplicateFormat(newformat, prevFormat) && !IsRedundantFormat(newformat, itemFormat, transformedFormatIndices)) {
            var data = DataFromObject(newformat, name, item, fileDescriptors, ref nFilePayloads);
            // DataFromObject returns null for file URLs even on success, because those add
            // descriptors and FILECONTENTS entries through fileDescriptors and nFilePayloads
            // instead.
            if (data != null) {
              // The trailing 1 and Tymed.File are passed unchanged for every cached format, and
              // size_ records the byte count including any terminator bytes.
              var etc = new FormatEtc(newformat, FormatName(newformat), itemIndex, true, Tymed.File, 1) {
                size_ = (uint)data.Count()
              };
              DelayRenderData(etc);
              CacheData(etc, data);
              RecordFormat(ref prevFormat, newformat);
              Log.WriteInfo(0x80000000, "CacheClipboardImpl: got data for fmt={0}, name={1}", newformat, name);
            }
          }
        }
        ++nItem;
        ++itemIndex;
      }
      // The group descriptor and HDROP are built only after all items are read, so one descriptor
      // lists files from every file URL on the pasteboard.
      if (nFilePayloads > 0) {
        // Make up a FILEGROUPDESCRIPTOR structure
        byte[] data_ = new byte[4 + fileDescriptors.Count() * 592];
        int nIndex = 0;
        BitConverter.GetBytes(fileDescriptors.Count()).CopyTo(data_, nIndex);
        nIndex += 4;
        int nNameBytes = 0;
        foreach (var desc in fileDescriptors) {
          // This totals the UTF-16 bytes of every name plus a 2-byte terminator, to size the HDROP
          // buffer below.
          nNameBytes += System.Text.Encoding.Unicode.GetBytes(desc.cFileName).Length + 2;
          desc.GetBytes().CopyTo(data_, nIndex);
          nIndex += 592;
        }
        var etcGroup = new FormatEtc(CF_FILEGROUPDESCRIPTORW, "FileGroupDescriptorW", -1, true, Tymed.File, 1) {
            size_ = (uint)data_.Count()
        };
        DelayRenderData(etcGroup);
        CacheData(etcGroup, data_);
        Log.WriteInfo(0x80000000, "CacheClipboardImpl: cached a FILEGROUPDESCRIPTOR fmt={0}, name={1}", etcGroup.format_, etcGroup.name_);
        // Make up a DropFiles structure
        var drop = new DropFiles() { pFiles = 20, pt_x = 0, pt_y = 0, fNC = 0, fWide = 1 };
        // Names "a.txt" (10 + 2 bytes) and "b" (2 + 2 bytes) give 20 + 16 + 2 = 38 bytes; the
        // final 2 bytes end the list.
        data_ = new byte[20 + nNameBytes + 2];
        nIndex = 0;
        drop.GetBytes().CopyTo(data_, nIndex);
        nIndex += 20;
        foreach (var desc in fileDescriptors) {
          var name = System.Text.Encoding.Unicode.GetBytes(desc.cFileName);
          name.CopyTo(data_, nIndex);
          nIndex += name.Length;
          // A new byte array is zero-filled, but writing the two terminator bytes explicitly keeps
          // the nIndex advance in step with nNameBytes.
          data_[nIndex++] = 0;
          data_[nIndex++] = 0;
        }
        // This second pair of zero bytes after the last name forms the double-null terminator that
        // ends the file list.
        data_[nIndex++] = 0;
        data_[nIndex++] = 0;
        // The HDROP entry gets an empty name and index -1, like the group descriptor, so neither
        // is tied to a single pasteboard item.
        etcGroup = new FormatEtc(CF_HDROP, "", -1, true, Tymed.File, 1) {
            size_ = (uint)data_.Count()
        };
        DelayRenderData(etcGroup);
        CacheData(etcGroup, data_);
        Log.WriteInfo(0x80000000, "CacheClipboardImpl: cached an HDROP fmt={0}", etcGroup.format_);
      }
    }
    public async Task<int> CacheClipboard() {
      var tcs = new TaskCompletionSource<Int32>();
      // The impl touches AppKit, so it is queued onto the main thread; the TaskCompletionSource
      // lets the caller await it from any thread.
      NSApplication.SharedApplication.BeginInvokeOnMainThread(() => {
        try {
          CacheClipboardImpl();
          tcs.TrySetResult(0);
        } catch (Exception ex) {
          // Exceptions from CacheClipboardImpl are surfaced to the awaiting caller rather than
          // lost on the main thread.
          tcs.TrySetException(ex);
        }
      });
      // ConfigureAwait(false) keeps the continuation off the main thread, so a caller already
      // there cannot deadlock on it.
      await tcs.Task.ConfigureAwait(false);
      return tcs.Task.Result;
    }
    public override uint FormatFromName(String name) {
      // The order matters: HTML and RTF conform to the general text type, so they must be tested
      // before it or they would map to CF_UNICODETEXT.
      if (MobileCoreServices.UTType.ConformsTo(name, MobileCoreServices.UTType.FileURL)) {
        return CF_FILEGROUPDESCRIPTORW;
      }
      if (MobileCoreServices.UTType.ConformsTo(name, MobileCoreServices.UTType.HTML)) {
        return CF_HTML;
      }
      if (MobileCoreServices.UTType.ConformsTo(name, MobileCoreServices.UTType.RTF)) {
        return CF_RTF;
      }
      // The legacy Mac plain-text type is matched by exact name before the text check, because it
      // conforms to text and would otherwise become CF_UNICODETEXT.
      if (name == "com.apple.traditional-mac-plain-text") {
        return CF_TEXT;
      }
      if (MobileCoreServices.UTType.ConformsTo(name, MobileCoreServices.UTType.Text)) {
        return CF_UNICODETEXT;
      }
      // A return of 0 means unsupported, and CacheClipboardImpl skips the type.
      return 0;
    }

    /// <summary>
    /// Returns false when no pasteboard type applies. otherFormatOut defaults to format and is
    /// replaced only for named registered formats; nameOut stays empty for formats that have no
    /// pasteboard type.
    /// </summary>
    public bool NameFromFormat(uint format, FormatEtc etc, out String nameOut, out uint otherFormatOut) {
      bool ret = true;
      nameOut = "";
      otherFormatOut = format;
      switch (format) {
      case CF_HTML:
        nameOut = MobileCoreServices.UTType.HTML;
        break;
      case CF_RTF:
        nameOut = MobileCoreServices.UTType.RTF;
        break;
      case CF_TEXT:
        nameOut = MobileCoreServices.UTType.UTF8PlainText;
        break;
      case CF_UNICODETEXT:
        nameOut = MobileCoreServices.UTType.UTF8PlainText;
        break;
      case CF_BITMAP:
        nameOut = MobileCoreServices.UTType.TIFF;
        break;
      case CF_DIB:
        nameOut = MobileCoreServices.UTType.TIFF;
        break;
      default:
        // Registered formats are identified by etc.name_, not by number, so only values above
        // 0xC000 that carry a name are checked against the known names.
        if (format > 0xC000 && etc.name_ != "") {
          if (etc.name_ == "Csv") {
            nameOut = MobileCoreServices.UTType.CommaSeparatedText;
            otherFormatOut = CF_CSV;
          } else if (etc.name_ == "HTML Format") {
            nameOut = MobileCoreServices.UTType.HTML;
            otherFormatOut = CF_HTML;
          } else if (etc.name_ == "Rich Text Format") {
            nameOut = MobileCoreServices.UTType.RTF;
            otherFormatOut = CF_RTF;
          } else if (etc.name_ == "AsyncFlag") {
            nameOut = "";
            otherFormatOut = CF_ASYNCFLAG;
          } else if (etc.name_ == "FileContents") {
            nameOut = MobileCoreServices.UTType.Content;
            otherFormatOut = CF_FILECONTENTS;
          } else if (etc.name_ == "FileGroupDescriptorW") {
            nameOut = "";
            otherFormatOut = CF_FILEGROUPDESCRIPTORW;
          } else if (etc.name_ == "FileDrop") {
            nameOut = "";
            otherFormatOut = CF_HDROP;
          } else if (etc.name_ == "Preferred DropEffect") {
            nameOut = "";
            otherFormatOut = CF_PREFERREDDROPEFFECT;
          } else if (etc.name_ == "Performed DropEffect") {
            nameOut = "";
            otherFormatOut = CF_PERFORMEDDROPEFFECT;
          } else {
            ret = false;
          }
        } else {
          ret = false;
        }
        break;
      }
      return ret;
    }
    /// <summary>
    /// Returns the bytes to cache, or null when nothing should be cached. Text results carry a zero
    /// terminator from the spare zeroed byte or bytes at the end of the array.
    /// </summary>
    public byte[] DataFromObject(uint format, String name, NSPasteboardItem pasteboardItem, List<FileDescriptor> descs, ref int nPayloads) {
      if (pasteboardItem == null)
        return null;
      byte[] ret = null;
      String data = null;
      switch (format) {
      case CF_TEXT:
        data = pasteboardItem.GetStringForType(name);
        if (data != null) {
          data = FormatWindowsLineEndings(data);
          // ASCII encoding turns characters outside 7-bit ASCII into '?' bytes; the buffer is one
          // byte longer so the zeroed last byte ends the string.
          byte[] bufferInAscii = System.Text.Encoding.ASCII.GetBytes(data);
          ret = new byte[bufferInAscii.Length + 1];
          bufferInAscii.CopyTo(ret, 0);
        }
        return ret;
      case CF_RTF:
        data = pasteboardItem.GetStringForType(name);
        if (data != null) {
          data = FormatWindowsLineEndings(data);
          byte[] bufferInAscii = System.Text.Encoding.ASCII.GetBytes(data);
          ret = new byte[bufferInAscii.Length + 1];
          bufferInAscii.CopyTo(ret, 0);
        }
        return ret;
      case CF_HTML:
        data = pasteboardItem.GetStringForType(name);
        if (data != null) {
          data = FormatWindowsLineEndings(data);
          byte[] bufferInUtf8 = System.Text.Encoding.UTF8.GetBytes(data);
          ret = new byte[bufferInUtf8.Length + 1];
          bufferInUtf8.CopyTo(ret, 0);
        }
        return ret;
      case CF_UNICODETEXT:
        // Raw data is read so the decoding can follow the type name: the UTF-8 plain-text type is
        // decoded as UTF-8, and any other text type as UTF-16.
        var bytes = pasteboardItem.GetDataForType(name);
        if (bytes != null) {
          if (name == MobileCoreServices.UTType.UTF8PlainText) {
            data = System.Text.Encoding.UTF8.GetString(bytes.ToArray());
          } else {
            data = System.Text.Encoding.Unicode.GetString(bytes.ToArray());
          }
        }
        if (data != null) {
          data = FormatWindowsLineEndings(data);
          byte[] bufferInUTF16 = System.Text.Encoding.Unicode.GetBytes(data);
          // Two extra zeroed bytes form the UTF-16 null terminator; for example "hi" becomes 4
          // bytes of text plus 2 zero bytes, 6 in total.
          ret = new byte[bufferInUTF16.Length + 2];
          bufferInUTF16.CopyTo(ret, 0);
        }
        return ret;
      case CF_BITMAP:
        break;
      case CF_DIB:
        break;
      case CF_FILEGROUPDESCRIPTORW:
        // The item's file URL string is expanded into descriptors and FILECONTENTS entries; the
        // method then falls through to return null, so the caller caches nothing for this format.
        data = pasteboardItem.GetStringForType(MobileCoreServices.UTType.FileURL);
        if (data != null) {
          CollectFiles(data, descs, ref nPayloads);
        }
        break;
      default:
        // Any other format gets a placeholder message as its data instead of null, so it is still
        // cached.
        data = String.Format("{0} not supported", name);
        byte[] bufferInAs = System.Text.Encoding.ASCII.GetBytes(data);
        ret = new byte[bufferInAs.Length + 1];
        bufferInAs.CopyTo(ret, 0);
        return ret;
      }
      return null;
    }

    /// <summary>
    /// Returns the local path for a file URL, and null for anything that does not parse as a file
    /// URL.
    /// </summary>
    public static String ResolveFileReference(String fileUrl) {
      var nSURL = NSUrl.FromString(fileUrl);
      if (nSURL != null && nSURL.IsFileUrl) {        
        return nSURL.Path;
      }
      return null;
    }
    private int CollectFiles(String filename, List<FileDescriptor> descs, ref int nPayloads) {
      Log.WriteInfo(0x80000000, "CollectFiles: input filename={0}", filename);
      if (filename.StartsWith("file://", StringComparison.CurrentCultureIgnoreCase)) {
        String resolved = ResolveFileReference(filename);
        if (!String.IsNullOrEmpty(resolved)) {
          filename = resolved;
        }
      }
      Log.WriteInfo(0x80000000, "CollectFiles: resolved filename={0}", filename);
      var basefilename = "";
      return CollectFilesImpl(filename, basefilename, descs, ref nPayloads);
    }
    /// <summary>
    /// Recurses through folders and adds one descriptor and one FILECONTENTS entry per regular
    /// file; folders themselves get no descriptor. The return value is 0 or the HResult of an
    /// exception caught at this level, and failures inside child entries are not passed up.
    /// </summary>
    private int CollectFilesImpl(String filename, String basefilename, List<FileDescriptor> descs, ref int nPayloads) {
      var ret = 0;
      try {
        var attrs = System.IO.File.GetAttributes(filename);
        System.IO.FileInfo info = new System.IO.FileInfo(filename);
        if (attrs.HasFlag(System.IO.FileAttributes.Directory)) {
          // The file is actually a folder, get its name.
          Log.WriteInfo(0x80000000, "CollectFilesImpl: {0} is a folder", filename);
          if (basefilename.Length > 0) {
            // Relative names use backslashes: folder "Docs" holding "a.txt" and "img/b.png" yields
            // "Docs\a.txt" and "Docs\img\b.png".
            basefilename += "\\";
          }
          basefilename += info.Name;
          foreach (var entry in System.IO.Directory.EnumerateFileSystemEntries(filename)) {
            CollectFilesImpl(entry, basefilename, descs, ref nPayloads);
          }
        } else {
          Log.WriteInfo(0x80000000, "CollectFilesImpl: {0} is a file, {1} bytes, index={2}", filename, info.Length, nPayloads);
          // The file is a regular file, and nPayloads is its index.
          uint fileSize = (info.Length & 0xFFFFFFFFu) != 0 ? (uint)(info.Length & 0xFFFFFFFFu) : 0xFFFFFFFFu;
          // Generate a FILEGROUPDESCRIPTOR consisting of all payloads to date.
          String utfFileName = basefilename;
          if (utfFileName.Length > 0) {
            utfFileName += "\\";
          }
          utfFileName += info.Name;
          // A 5 GiB file (0x140000000 bytes) gives nFileSizeHigh 1 and nFileSizeLow 0x40000000;
          // times are converted to Windows FILETIME values.
          var descriptor = new FileDescriptor() {
            dwFlags = FD.FILESIZE | FD.CREATETIME | FD.ACCESSTIME | FD.WRITESTIME | FD.ATTRIBUTES,
            dwFileAttributes = (uint)info.Attributes,
            nFileSizeLow = (uint)(info.Length & UInt32.MaxValue),
            nFileSizeHigh = (uint)((info.Length & ~0xFFFFFFFFL) >> 32),
            ftCreationTime = info.CreationTimeUtc.ToFileTimeUtc(),
            ftLastAccessTime = info.LastAccessTimeUtc.ToFileTimeUtc(),
            ftLastWriteTime = info.LastWriteTimeUtc.ToFileTimeUtc(),
            cFileName = utfFileName
          };
          descs.Add(descriptor);
          // nPayloads counts files across all items and recursion levels, so each FILECONTENTS
          // index matches its descriptor's position in descs.
          var etc = new FormatEtc(CF_FILECONTENTS, "FileContents", nPayloads, true, Tymed.File, 1) { 
            size_ = fileSize 
          };
          DelayRenderData(etc);
          // The cached data is the file's full local path in UTF-16, which BeginEnumData later
          // decodes to open the file.
          CacheData(etc, Encoding.Unicode.GetBytes(filename));
          ++nPayloads;
        }
      } catch (Exception ex) {
        Log.WriteError(0x80000000, "CollectFiles: caught exception");
        Log.WriteException(0x80000000, ex);
        ret = ex.HResult;
      }
      return ret;
    }
    /// <summary>
    /// Returns null instead of throwing when the file cannot be opened for writing.
    /// </summary>
    protected override Stream GetWriteStreamForFile(string localResult) {
      Stream ret = null;
      try {
        ret = System.IO.File.OpenWrite(localResult);
      } catch (Exception ex) {
        Log.WriteError(0x80000000, "GetWriteStreamForFile: OpenWrite({0}) threw exception {1}", localResult, ex);
      }
      return ret;
    }
    /// <summary>
    /// The names returned here are the same strings that NameFromFormat and RegisterFormat test
    /// for, so a FormatEtc named by this method maps back through them.
    /// </summary>
    public override string FormatName(uint n) {
      switch (n) {
      case CF_TEXT:
        return "Text";
      case CF_OEMTEXT:
        return "OEMText";
      case CF_UNICODETEXT:
        return "UnicodeText";
      case CF_BITMAP:
        return "Bitmap";
      case CF_DIB:
        return "DeviceIndependentBitmap";
      case 0xC003:
        return "Csv";
      case 0xC001:
        return "Rich Text Format";
      case 0xC002:
        return "HTML Format";
      case CF_HDROP:
        return "FileDrop";
      case CF_FILEGROUPDESCRIPTORW:
        return "FileGroupDescriptorW";
      case CF_FILECONTENTS:
        return "FileContents";
      case CF_PREFERREDDROPEFFECT:
        return "Preferred DropEffect";
      case CF_PERFORMEDDROPEFFECT:
        return "Performed DropEffect";
      default:
        return "Invalid Format";
      }
    }
    private String FormatMacLineEndings(String inString) {
      // Replacing "\r\n" first keeps a CRLF from becoming two newlines: "a\r\nb\rc" becomes
      // "a\nb\nc". NUL characters are also removed, which strips the terminators from cached
      // buffers.
      return inString.Replace("\r\n", "\n").Replace("\n\r", "\n").Replace("\r", "\n").Replace("\0", "");
    }
    private String FormatWindowsLineEndings(String inString) {
      // Normalizing first stops existing CRLFs from being doubled: "a\r\nb" becomes "a\nb" and
      // then "a\r\nb".
      return FormatMacLineEndings(inString).Replace("\n", "\r\n");
    }

    /// <summary>
    /// For text formats, decodes etc.data_ with the encoding it was cached in and sets the string
    /// on the item. For a file group, nItem selects one descriptor, whose file is rendered into the
    /// temp folder; the item then gets the URL of that file's top-level folder or file.
    /// </summary>
    public void SetDataForType(NSPasteboardItem item, FormatEtc etc, int nItem, String name) {
      String data = "";
      bool result = false;
      if (etc.data_ != null) {
        switch(etc.format_) {
        case CF_UNICODETEXT:
          data = Encoding.Unicode.GetString(etc.data_);
          data = FormatMacLineEndings(data);
          result = item.SetStringForType(data, name);
          break;
        case CF_TEXT:
        case CF_OEMTEXT:
          data = Encoding.ASCII.GetString(etc.data_);
          data = FormatMacLineEndings(data);
          result = item.SetStringForType(data, name);
          break;
        case CF_RTF:
          data = Encoding.ASCII.GetString(etc.data_);
          data = FormatMacLineEndings(data);
          result = item.SetStringForType(data, name);
          break;
        case CF_HTML:
          data = Encoding.UTF8.GetString(etc.data_);
          data = FormatMacLineEndings(data);
          result = item.SetStringForType(data, name);
          break;
        case CF_BITMAP:
        case CF_DIB:
          break;
        case CF_FILEGROUPDESCRIPTORW:
          int index = 0;
          // The buffer starts with a 4-byte file count, and descriptor n is the 592 bytes at
          // offset 4 + n * 592.
          UInt32 nFiles = BitConverter.ToUInt32(etc.data_, index);
          index += 4;
          if (nItem < nFiles) {
            var fd = new byte[592];
            Array.Copy(etc.data_, index + nItem * 592, fd, 0, 592);
            FileDescriptor desc = FileDescriptor.FromData(fd);
            String descName = desc.cFileName.Replace('\\', '/');
            String tempDir = Path.GetTempPath();
            // For example, "Docs\sub\a.txt" becomes components [Docs, sub, a.txt], so nFolders is
            // 2, tempName is temp/Docs/sub, and the file is temp/Docs/sub/a.txt.
            String[] components = descName.Split('/');
            int nFolders = components.Count() - 1;
            String tempName = tempDir;
            for (int i = 0; i < nFolders; ++i) {
              tempName = Path.Combine(tempName, components[i]);
            }
            // Both the full file path and the top-level entry must resolve strictly inside the
            // temp folder, so names using ".." or rooted components are rejected before anything
            // is created.
            if (!IsWithinFolder(tempDir, Path.Combine(tempName, components[nFolders])) ||
                !IsWithinFolder(tempDir, Path.Combine(tempDir, components[0]))) {
              Log.WriteError(0x80000000, "SetDataForType: file name {0} does not resolve to a location inside {1}", descName, tempDir);
              return;
            }
            try {
              // The folder chain is created before rendering so the renderer can write the file at
              // its final path.
              System.IO.Directory.CreateDirectory(tempName);
              Log.WriteInfo(0x80000000, "SetDataForType: CreateDirectory({0})", tempName);
            } catch (Exception ex) {
              Log.WriteError(0x80000000, "SetDataForType: CreateDirectory({0}) threw exception {1}", tempName, ex);
              return;
            }
            tempName = Path.Combine(tempName, components[nFolders]);
            // Set up a new FormatEtc structure to request the payload
            var fmtcontents = new FormatEtc(CF_FILECONTENTS, "FileContents", nItem, false, Tymed.File, 1) {
              data_ = Encoding.Unicode.GetBytes(tempName)
            };
            Log.WriteInfo(0x80000000, "SetDataForType: about to render to {0} via dataset", tempName);
            int result_;
            // Task.Run with .Result blocks this call until rendering finishes, because the item
            // must be filled in before the method returns.
            result_ = Task.Run(async () => {
              return await Renderer(fmtcontents);
            }).Result;
            Log.WriteInfo(0x80000000, "SetDataForType: resuming from rendering to {0} via dataset, result {1}", tempName, result_);
            if (result_ != 0) {
              // Failures are recorded for EnumNextError and queued as user alerts.
              Errors.Add(new Tuple<string, int>(descName, result_));
              Alerts.AddFileAlert(descName, result_);
            }
            // Alerts are shown only once, when the last file in the group has been processed and
            // at least one alert is queued.
            if (nItem == nFiles - 1 && Alerts.nAlerts_ > 0) {
              Alerts.BeginInvokeOnMainThread(() => {
                Alerts.RunModal();
              });
            }
            // A failed render skips the timestamps and the URL, so no URL is set on the item for
            // that file.
            if (result_ != 0)
              return;
            try {
              // Timestamps and attributes are copied from the descriptor; a failure here is logged
              // but does not block publishing the URL.
              System.IO.File.SetCreationTimeUtc(tempName, System.DateTime.FromFileTimeUtc(desc.ftCreationTime));
              System.IO.File.SetLastWriteTimeUtc(tempName, System.DateTime.FromFileTimeUtc(desc.ftLastWriteTime));
              System.IO.File.SetLastAccessTimeUtc(tempName, System.DateTime.FromFileTimeUtc(desc.ftLastAccessTime));
              System.IO.File.SetAttributes(tempName, (System.IO.FileAttributes) desc.dwFileAttributes);
            } catch (Exception ex) {
              Log.WriteError(0x80000000, "SetDataForType: caught exception trying to set file attributes for {0} : {1}", tempName, ex);
            }
            // Files sharing a top-level folder, such as "Docs\a.txt" and "Docs\b.txt", publish
            // temp/Docs only once; TopLevels remembers which have already been written.
            var topLevel = System.IO.Path.Combine(tempDir, components[0]);
            if (!TopLevels.Contains(topLevel)) {
              data = NSUrl.CreateFileUrl(new string[] { topLevel }).AbsoluteUrl.AbsoluteString;
              if (data != null) {
                result = item.SetStringForType(data, name);
                TopLevels.Add(topLevel);
              }
            }
          }
          break;
        default:
          break;
        }
      }
      Log.WriteDebug("ProxyDataObjectForMac::SetDataForType format {0} - {1} returned {2} for {3}", etc.format_, name, result, data);
    }

    /// <summary>
    /// Resolves both paths to full paths and requires path to lie strictly below baseDir. For
    /// example, "/tmp/../etc/x" resolves outside "/tmp/", and baseDir itself fails the length
    /// check.
    /// </summary>
    private static bool IsWithinFolder(String baseDir, String path) {
      String root = Path.GetFullPath(baseDir);
      // Appending a separator stops a sibling such as "/tmpx" from matching the prefix "/tmp".
      if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) {
        root += Path.DirectorySeparatorChar;
      }
      String full = Path.GetFullPath(path);
      return full.StartsWith(root, StringComparison.Ordinal) && full.Length > root.Length;
    }

    /// <summary>
    /// The lazily created lists and the alerts object live as long as this data object, so their
    /// contents build up across SetDataForType calls.
    /// </summary>
    private List<String> topLevels_ = null;
    private List<String> TopLevels {
      get {
        if (topLevels_ == null) {
          topLevels_ = new List<String>();
        }
        return topLevels_;
      }
    }
    private List<Tuple<String, int>> errors_ = null;
    private List<Tuple<String, int>> Errors {
      get {
        if (errors_ == null) {
          errors_ = new List<Tuple<String, int>>();
        }
        return errors_;
      }
    }
    private ClipboardAlerts clipboardAlerts_ = null;
    private ClipboardAlerts Alerts {
      get {
        if (clipboardAlerts_ == null) {
          clipboardAlerts_ = new ClipboardAlerts();
        }
        return clipboardAlerts_;
      }
    }
    private int nNextError_;
    /// <summary>
    /// BeginEnumErrors resets the cursor, and EnumNextError walks Errors from the start.
    /// </summary>
    public override int BeginEnumErrors() {
      nNextError_ = 0;
      return 0;
    }
    /// <summary>
    /// Returns 0 with a record holding the entry's message and HRESULT, or 1 with a null record
    /// once every error has been returned.
    /// </summary>
    public override int EnumNextError(out Proxy.Mono.Utility.PrxCom.Record ret) {
      ret = null;
      if (nNextError_ < Errors.Count()) {
        var entry = Errors[nNextError_++];
        ret = new Proxy.Mono.Utility.PrxCom.Record();
        ret.AddField(GetFieldIndex(ClipboardErrorSchema, "message"), entry.Item1);
        ret.AddField(GetFieldIndex(ClipboardErrorSchema, "hresult"), entry.Item2);
        return 0;
      } else {
        return 1;
      }
    }
    public override int EndEnumErrors() {
      nNextError_ = 0;
      return 0;
    }
    /*Registered Clipboard Formats
      https://msdn.microsoft.com/pl-pl/library/office/ms650780(v=vs.85).aspx

      Format CF_HTML:
      https://msdn.microsoft.com/pl-pl/library/aa767917(v=vs.85).aspx

      Rich Text Format:
      https://msdn.microsoft.com/en-us/library/aa772124(v=vs.85).aspx*/
    public override uint RegisterFormat(String name) {
      if (name == "HTML Format") {//CF_HTML
        return ProxyDataObject.CF_HTML;
      }
      if (name == "Rich Text Format") {//CF_RTF
        return ProxyDataObject.CF_RTF;
      }
      if (name == "FileGroupDescriptorW") {// CF_FILEGROUPDESCRIPTORW
        return ProxyDataObject.CF_FILEGROUPDESCRIPTORW;
      }
      if (name == "FileContents") {// CF_FILECONTENTS
        return ProxyDataObject.CF_FILECONTENTS;
      }
      if (name == "Preferred DropEffect") {// CF_PREFERREDDROPEFFECT
        return ProxyDataObject.CF_PREFERREDDROPEFFECT;
      }
      if (name == "Performed DropEffect") {// CF_PERFORMEDDROPEFFECT
        return ProxyDataObject.CF_PERFORMEDDROPEFFECT;
      }
      // Names not listed above return 0xFFFFFFFF.
      return 0xFFFFFFFF;
    }

    /// <summary>
    /// Holds the single stream open between BeginEnumData and EndEnumData; while it is set, another
    /// BeginEnumData call fails.
    /// </summary>
    FileStream fileStream_;
    /// <summary>
    /// Only FILECONTENTS is supported. The cached bytes are decoded as a UTF-16 path, the file's
    /// real length is written into etc.size_, and the file is opened for reading.
    /// </summary>
    public override int BeginEnumData(FormatEtc etc) {
      if (etc.format_ == CF_FILECONTENTS) {
        // Make sure we don't already have a stream opened
        if (fileStream_ != null) {
          return unchecked((int) 0x80004005); // E_FAIL
        }
        byte[] filename = RetrieveData(etc);
        if (filename != null) {
          try {
            String result = Encoding.Unicode.GetString(filename);
            System.IO.FileInfo info = new System.IO.FileInfo(result);
            if (!info.Exists) {
              return unchecked((int)0x80070002); // FILE_NOT_FOUND
            }
            // Files larger than UInt32.MaxValue are refused because size_ is a 32-bit field.
            if (info.Length > UInt32.MaxValue) {
              return unchecked((int)0x8007000E); // E_OUTOFMEMORY
            }
            etc.size_ = (uint)info.Length;
            fileStream_ = System.IO.File.OpenRead(result);
            return 0;
          } catch (Exception ex) {
            Log.WriteError(0x80000000, "BeginEnumData: caught exception {0}", ex);
            return ex.HResult;
          }
        } else {
          return unchecked((int)0x80004005); // E_FAIL
        }
      }
      return unchecked((int)0x80004001); // E_NOTIMPL
    }

    /// <summary>
    /// Returns a buffer of exactly nBytes holding the next bytes of the open stream, or null when
    /// no stream is open; read errors are logged and rethrown.
    /// </summary>
    public override byte[] EnumNextData(int nBytes) {
      if (fileStream_ == null)
        return null;
      byte[] ret = null;
      try {
        ret = new byte[nBytes];
        fileStream_.Read(ret, 0, nBytes);
      } catch (Exception ex) {
        Log.WriteError(0x80000000, "EnumNextData: caught exception {0}", ex);
        throw;
      }
      return ret;
    }
    /// <summary>
    /// Closes the stream and clears the field so BeginEnumData can open the next file.
    /// </summary>
    public override int EndEnumData() {
      fileStream_?.Dispose();
      fileStream_ = null;
      return 0;
    }
    /// <summary>
    /// The method is async void: its caller regains control at the first await, and exceptions
    /// after that point are only logged here.
    /// </summary>
    public async void DelayRenderDataObjectImpl() {
      Log.WriteDebug("ProxyDataObjectForMac::DelayRenderDataObjectImpl");
      var items = new List<INSPasteboardWriting>();
      var withProvider = new List<String>();
      // When a file group descriptor is cached, files are published instead of text formats.
      if (GetCacheEntry(new FormatEtc(ProxyDataObject.CF_FILEGROUPDESCRIPTORW, "", -1, true, Tymed.File, 1)) != null) {
        Log.WriteInfo(0x80000000, "DelayRenderDataObject: Found a FILEGROUPDESCRIPTOR");
        // We found a FILEGROUPDESCRIPTOR, now gather up all filenames and send them as a FileURL record,
        //  and make each FILECONTENTS into a lazily evaluated FileURL record
        withProvider.Add(MobileCoreServices.UTType.FileURL);
        foreach (var fmt in formats_) {
          if (fmt.format_ == ProxyDataObject.CF_FILECONTENTS) {
            // Each file gets its own pasteboard item whose provider is keyed by the FILECONTENTS
            // index, so every file URL is supplied lazily and separately.
            var item = new NSPasteboardItem();
            item.SetDataProviderForTypes(new ProxyDataProvider(this, "FileContents", fmt.index_), withProvider.ToArray());
            items.Add(item);
            Log.WriteInfo(0x80000000, "DelayRenderDataObject: setting a provider for FILECONTENTS index {0}", fmt.index_);
          }
        }
      } else {
        foreach (var fmt in formats_) {
          String name;
          uint fmtout;
          // Formats with no pasteboard type, or with an empty name such as AsyncFlag or the drop
          // effects, are left out of the provider's type list.
          if (NameFromFormat(fmt.format_, fmt, out name, out fmtout) && name.Length > 0) {
            withProvider.Add(name);
          }
        }
        var item = new NSPasteboardItem();
        item.SetDataProviderForTypes(new ProxyDataProvider(this, "", -1), withProvider.ToArray());
        items.Add(item);
        Log.WriteInfo(0x80000000, "DelayRenderDataObject: setting a provider for {0}", withProvider);
      }
      // Update the pasteboard.
      int tries = 0;
      NSPasteboard pb = NSPasteboard.GeneralPasteboard;
      // The pasteboard is retried up to three times, 250 ms apart, before giving up without
      // writing anything.
      while (pb == null && tries++ < 3) {
        Log.WriteInfo(0x80000000, "DelayRenderDataObject: failed to access general pasteboard, re-trying after wait");
        await System.Threading.Tasks.Task.Delay(250);
        pb = NSPasteboard.GeneralPasteboard;
      }
      if (pb == null) {
        Log.WriteInfo(0x80000000, "DelayRenderDataObject: failed to access general pasteboard, bailing");
        return;
      }
      try {
        // Clearing the contents first makes the new items replace whatever was on the pasteboard.
        pb.ClearContents();
        pb.WriteObjects(items.ToArray());
      } catch (Exception ex) {
        Log.WriteInfo(0x80000000, "DelayRenderDataObject: caught exception writing to pasteboard");
        Log.WriteException(0x80000000, ex);
      }
    }
    public nint DelayRenderDataObject() {
      Log.WriteDebug("ProxyDataObjectForMac::RenderToClipboardImpl about to invoke");
      // InvokeOnMainThread returns once the impl finishes or reaches its first await. When no
      // retry is needed, the write has already happened before the change count is read.
      NSApplication.SharedApplication.InvokeOnMainThread(() => {
        DelayRenderDataObjectImpl();
      });
      Log.WriteDebug("ProxyDataObjectForMac::RenderToClipboardImpl returned from invoke");
      return GetChangeCount();
    }

    private Proxy.Mono.Utility.PrxLog.InstanceLogger instanceLogger;
    /// <summary>
    /// The logger is created on first use and tied to this instance.
    /// </summary>
    public override Proxy.Mono.Utility.PrxLog.InstanceLogger Log {
      get {
        if (instanceLogger == null) {
          instanceLogger = new Proxy.Mono.Utility.PrxLog.InstanceLogger(Proxy.Debug.Log, this);
        }
        return instanceLogger;
      }
    }
  }
}
