/*
 * Renders a remote session onto an offscreen Core Graphics bitmap and reports the changed areas to
 * a remote-control surface. SetGraphicsMode or SetTextMode creates the bitmap context and hands it
 * to the surface, and some drawing methods return early until one exists. JPEG, bitmap and
 * rectangle-move updates draw into the context and queue the affected rectangle, shifted by the
 * surface's view origin, in a locked list. Render passes that list to the surface and then empties
 * it. Cursor shapes are turned into mask and colour images, cached by index, and sent to the
 * surface with position updates. DisableRender and EnableRender gate both rendering and cursor
 * updates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using CoreGraphics;
using AppKit;
using CoreText;
using Foundation;
using ObjCRuntime;

using Proxy.Mono.ClientSDK.PrxRC;
using Proxy.Mono.ClientSDK.PrxRC.SSP2007Protocol;
using DOSProtocol = Proxy.Mono.ClientSDK.PrxRC.DOSProtocol;

namespace Proxy.Mono.Mac.Master
{
  public class PrxGraphicsDisplayMac : PrxGraphicsDisplay, IDisposable
  {
    /// <summary>
    /// Module identifier passed with every log message written by this class.
    /// </summary>
    const ulong LogModuleId = 0x200000UL;

    /// <summary>
    /// Clears the field after disposing, so drawing methods that test for a null context return
    /// early instead of touching a disposed one; a second call does nothing.
    /// </summary>
    public void Dispose()
    {
      if(context != null)
      {
        context.Dispose();
        context = null;
      }
    }

    /// <summary>
    /// One cached cursor shape, held as a 1-bit mask image and a colour or gray image plus its hot
    /// spot; the alpha flag and version are stored but only written here.
    /// </summary>
    private class CursorCacheEntry
    {
      protected bool IsAlphaCursor
      {
        set { isAlphaCursor = value; }
      }

      protected int CursorVersion
      {
        set { cursorVersion = value; }
      }

      public int HotX       { get; protected set; }
      public int HotY       { get; protected set; }
      public CGImage CursorImage 
      {
        get { return cursorImageNoMask; } 
      }

      public CGImage MaskImage 
      {
        get { return maskImage; }
      }

      public CursorCacheEntry(CURSORSHAPE16 shape, bool isAlpha, int version)
      {
        // FixShape must run first because GenerateCursorImage reads the normalised CursorShape.
        CursorShape    = FixShape(shape);
        IsAlphaCursor  = isAlpha;
        CursorVersion  = version;
        GenerateCursorImage();
      }

      /// <summary>
      /// csBits holds the AND mask first (height × csMaskWidthBytes) and then the pixel data; e.g.
      /// a 32×32, 32 bpp cursor with 4 mask bytes per row needs 128 + 32×128 = 4224 bytes.
      /// </summary>
      void GenerateCursorImage()
      {
        short    MaskDataSize    = 0;
        long     maskBytes       = (long)CursorShape.csHeight * CursorShape.csMaskWidthBytes;
        long     colorBytes      = (long)CursorShape.csHeight * (CursorShape.csWidth * CursorShape.csBitsPixel / 8);

        // Zero sizes, missing data, a mask too large for the short size below, or a buffer shorter
        // than mask plus colour data leave both images null and the hot spot at 0,0 rather than
        // throwing.
        if(CursorShape.csWidth == 0 || CursorShape.csHeight == 0 ||
           CursorShape.csBits == null || maskBytes < 0 || maskBytes > short.MaxValue || colorBytes < 0 ||
           maskBytes + colorBytes > CursorShape.csBits.Length)
        {
          cursorImageNoMask = null;
          maskImage = null;
          HotX = 0;
          HotY = 0;
          return;
        }

        MaskDataSize         = (short)(CursorShape.csHeight * CursorShape.csMaskWidthBytes);

        maskImageProvider    = new CGDataProvider(CursorShape.csBits, 0, MaskDataSize);
        maskImage            = CGImage.CreateMask(CursorShape.csWidth, CursorShape.csHeight, 1, 1, CursorShape.csMaskWidthBytes, maskImageProvider, null, false);

        // The colour provider starts right after the mask and takes the rest of the buffer.
        cursorImageProvider  = new CGDataProvider(CursorShape.csBits, MaskDataSize, CursorShape.csBits.Length - MaskDataSize);
        // 1 bpp data is read as device gray at 1 bit per component; deeper data is read as RGB
        // with 8-bit components, and NoneSkipLast ignores the fourth byte of each pixel.
        cursorImageNoMask    = new CGImage(
          CursorShape.csWidth, CursorShape.csHeight,                               // width, height
          CursorShape.csBitsPixel == 1 ? 1 : 8,                                    // bits per component
          CursorShape.csBitsPixel,                                                 // bits per pixel
          CursorShape.csWidth * CursorShape.csBitsPixel / 8,                       // bytes per row
          CursorShape.csBitsPixel == 1 ? CGColorSpace.CreateDeviceGray() :         // color space
                                          CGColorSpace.CreateDeviceRGB(),
          CursorShape.csBitsPixel == 1 ? CGBitmapFlags.None :                      // bitmap info/flags                          
            CGBitmapFlags.NoneSkipLast,
          cursorImageProvider,                                                     // data provider
          null, false, CGColorRenderingIntent.Default
        );
        HotX = CursorShape.csHotX;
        HotY = CursorShape.csHotY;
      }

      /// <summary>
      /// Widens 24-bit pixel data to 32 bits: the mask is copied unchanged and each 3-byte pixel
      /// goes into a 4-byte slot whose last byte stays zero, e.g. pixel 5 moves from Masklen+15 to
      /// Masklen+20.
      /// </summary>
      CURSORSHAPE16 FixShape(CURSORSHAPE16 Shape)
      {
        if(Shape.csBitsPixel == 24)
        {
          int Masklen = Shape.csMaskWidthBytes * Shape.csHeight;

          Shape.csBitsPixel = 32;
          byte[] NewBits = new byte[Masklen + Shape.csWidth * Shape.csBitsPixel * Shape.csHeight];
          Buffer.BlockCopy(Shape.csBits, 0, NewBits, 0, Masklen);

          for(int y = 0; y < Shape.csHeight * Shape.csWidth; y++)
          {
            Buffer.BlockCopy(Shape.csBits, Masklen + y * 3, NewBits, Masklen + y * 4, 3);
          }

          Shape.csBits = NewBits;
        }
        return Shape;
      }

      bool            isAlphaCursor;
      int             cursorVersion;
      CGImage         cursorImageNoMask;
      CGImage         maskImage;
      CGDataProvider  cursorImageProvider;
      CGDataProvider  maskImageProvider;
      CURSORSHAPE16   CursorShape;
    }

    /// <summary>
    /// Offscreen bitmap that all drawing targets; replaced on every mode change and shared with the
    /// surface.
    /// </summary>
    CGBitmapContext          context;
    IProxyGraphicsContainer  container;
    bool                     renderEnabled;

    int                     textRows;
    int                     textColumns;
    int                     textWidth;
    int                     textHeight;
    nfloat                  textLineHeight;
    CTFont                  textFont;

    /// <summary>
    /// Keys 2, 3 and 4 are the only values GetBitmapFormat can look up.
    /// </summary>
    Dictionary<int, BitmapFormatEnum>
                            bitmapFormatMap;
    /// <summary>
    /// Keyed by the index passed to DefineCursor; redefining an index replaces its entry.
    /// </summary>
    Dictionary<int, CursorCacheEntry>
                            cursorCache;
    /// <summary>
    /// -1 means no shape has been chosen yet.
    /// </summary>
    int                     currentCursorShape;
    /// <summary>
    /// Starts at float.MaxValue, far outside any screen, until the first MoveCursor.
    /// </summary>
    CGPoint                 currentCursorPosition;

    CGColor                 backgroundColor     = new CGColor(0.5f, 0.5f, 0.5f);
    CGColor                 clipRegionBorderColor = new CGColor(1.0f, 0f, 1.0f);
    /// <summary>
    /// 16-colour text palette: an attribute's low nibble selects the foreground and its high nibble
    /// the background.
    /// </summary>
    CGColor[]               TextModePalette     = new CGColor[]
    {
      NSColor.FromRgb(0, 0, 0).CGColor,
      NSColor.FromRgb(0, 0, 170).CGColor, 
      NSColor.FromRgb(0, 170, 0).CGColor, 
      NSColor.FromRgb(0, 170, 170).CGColor, 
      NSColor.FromRgb(170, 0, 0).CGColor, 
      NSColor.FromRgb(170, 0, 170).CGColor, 
      NSColor.FromRgb(170, 170, 0).CGColor, 
      NSColor.FromRgb(170, 170, 170).CGColor, 
      NSColor.FromRgb(85, 85, 85).CGColor, 
      NSColor.FromRgb(0, 0, 255).CGColor, 
      NSColor.FromRgb(0, 255, 0).CGColor, 
      NSColor.FromRgb(0, 255, 255).CGColor, 
      NSColor.FromRgb(255, 0, 0).CGColor, 
      NSColor.FromRgb(255, 0, 255).CGColor, 
      NSColor.FromRgb(255, 255, 0).CGColor, 
      NSColor.FromRgb(255, 255, 255).CGColor 
    };
    IRemoteControlSurface   rcSurface;

    /// <summary>
    /// View-relative rectangles drawn since the last Render; every access locks the list because
    /// Render drains it.
    /// </summary>
    List<CGRect>            changedScreenRegions;

    /// <summary>
    /// Last screen bounds and clip rectangles, compared by SetDesktopClipRegion to skip redraws
    /// when nothing changed.
    /// </summary>
    RECT                    LastScreenBoundsRectangle;
    List<RECT>              LastClipRegionRectangles;

    public PrxGraphicsDisplayMac(IProxyGraphicsContainer graphicsContainer)
    {
      Init(graphicsContainer);
    }

    public IRemoteControlSurface RCSurface
    {
      get { return rcSurface; }
      set { rcSurface = value; }
    }

    void Init(IProxyGraphicsContainer graphicsContainer)
    {
      currentCursorPosition = new CGPoint(float.MaxValue, float.MaxValue);
      changedScreenRegions  = new List<CGRect>();
      
      renderEnabled  = true;

      context        = null;
      container      = graphicsContainer;

      bitmapFormatMap = new Dictionary<int, BitmapFormatEnum>();

      bitmapFormatMap[2] = BitmapFormatEnum.PIXBMP_BPP32 | BitmapFormatEnum.PIXBMP_RLE4_E;
      bitmapFormatMap[3] = BitmapFormatEnum.PIXBMP_BPP32_ALPHA | BitmapFormatEnum.PIXBMP_RLE4_E;
      bitmapFormatMap[4] = BitmapFormatEnum.PIXBMP_BPP32_ALPHA | BitmapFormatEnum.PIXBMP_RLE4_E;

      cursorCache          = new Dictionary<int, CursorCacheEntry>();
      currentCursorShape   = -1;
      rcSurface            = null;

      LastScreenBoundsRectangle = new RECT(0, 0, 0, 0);
      LastClipRegionRectangles  = null;
    }

    /// <summary>
    /// Throws KeyNotFoundException for any bpp other than 2, 3 or 4.
    /// </summary>
    public BitmapFormatEnum GetBitmapFormat(int bpp)
    {
      return bitmapFormatMap[bpp];
    }

    /// <summary>
    /// Draws the decoded JPEG at the rect's top-left at the image's own size, so the rect's width
    /// and height are not used; errors are logged and swallowed.
    /// </summary>
    public void SetDisplayJPEG(byte[] data, RECT rect)
    {
      if(context == null)
      {
        return;
      }

      try
      {
        using(CGDataProvider provider = new CGDataProvider(data, 0, data.Length))
        {
          using(CGImage img = CGImage.FromJPEG(provider, null, false, CGColorRenderingIntent.Default))
          {
            if(img != null)
            {
              CGRect    bounds      = new CGRect(rect.Left, rect.Top, img.Width, img.Height);
              CGRect    deviceSpace = context.ConvertRectToDeviceSpace(bounds);

              context.DrawImage(deviceSpace, img);
              context.Flush();

              lock(changedScreenRegions)
              {
                // Shifts into view coordinates, e.g. bounds at (100,50) with view origin (40,10)
                // is queued at (60,40).
                bounds.Offset(-rcSurface.ViewOrigin.X, -rcSurface.ViewOrigin.Y);
                changedScreenRegions.Add(bounds);
              }
            }
          }
        }
      }
      catch(Exception ex)
      {
        Debug.Log.WriteInfo(LogModuleId, "SetDisplayJPEG exception: {0}", ex.Message);
      }
    }

    /// <summary>
    /// Accepts only data flagged PIXBMP_RLE4_E whose low 16 bits are PIXBMP_BPP32_ALPHA; rows are
    /// read as 4 bytes per pixel with the first byte ignored (NoneSkipFirst). Errors are logged and
    /// rethrown.
    /// </summary>
    public void SetDisplayBitmap(byte[] data, RECT rect, BitmapFormatEnum format)
    {
      if(context == null)
      {
        return;
      }

      try
      {
        int bitsPerComponent = 0, bytesPerRow = 0;
        CGImageAlphaInfo alphaInfo;

        if(!format.HasFlag(BitmapFormatEnum.PIXBMP_RLE4_E))
        {
          throw new Exception("Unsupported bitmap format");
        }

        if((format & (BitmapFormatEnum)0xffff) == BitmapFormatEnum.PIXBMP_BPP32_ALPHA)
        {            
          bitsPerComponent = 8;
          bytesPerRow      = 4 * rect.Width;
          alphaInfo        = CGImageAlphaInfo.NoneSkipFirst;
        }
        else
        {
          throw new Exception("Unsupported bitmap format");
        }

        // e.g. a 10×5 rect needs 4×10×5 = 200 bytes; long arithmetic keeps large sizes from
        // overflowing.
        if(data == null || rect.Width <= 0 || rect.Height <= 0 || (long)bytesPerRow * rect.Height > data.Length)
        {
          throw new Exception("Invalid bitmap size");
        }
        
        using(CGBitmapContext imgctx = new CGBitmapContext(
          data, rect.Width, rect.Height, 
          bitsPerComponent, bytesPerRow, 
          CGColorSpace.CreateDeviceRGB(), alphaInfo))
        {
          CGRect    bounds      = new CGRect(rect.Left, rect.Top, rect.Width, rect.Height);
          CGRect    deviceSpace = context.ConvertRectToDeviceSpace(bounds);

          using(CGImage image = imgctx.ToImage())
            context.DrawImage(deviceSpace, image);
          context.Flush();
          
          lock(changedScreenRegions)
          {
            bounds.Offset(-rcSurface.ViewOrigin.X, -rcSurface.ViewOrigin.Y);
            changedScreenRegions.Add(bounds);
          }
        }
      }
      catch(Exception ex)
      {
        Debug.Log.WriteInfo(LogModuleId, "SetDisplayBitmap exception: {0}", ex.Message);
        throw;
      }
    }

    /// <summary>
    /// Field-by-field equality of two RECTs.
    /// </summary>
    public bool EqualRECTs(RECT left, RECT right)
    {
      return (
        left.Left   == right.Left    &&
        left.Top    == right.Top     &&
        left.Right  == right.Right   &&
        left.Bottom == right.Bottom
      );
    }

    /// <summary>
    /// Skips all work when the bounds and the clip rectangles, in the same order, match the last
    /// call; an empty or missing previous list always counts as a change. The stored list is the
    /// caller's own instance, so later edits to it affect this comparison.
    /// </summary>
    public void SetDesktopClipRegion(RECT sbr, List<RECT> crr)
    {
      // Check if still same screen configuration
      if(
        EqualRECTs(LastScreenBoundsRectangle, sbr) && 
        LastClipRegionRectangles != null && LastClipRegionRectangles.Count > 0 &&
        LastClipRegionRectangles.Count == crr.Count
      )
      {
        bool IsSame = true;

        for(int i = 0; i < LastClipRegionRectangles.Count; ++i)
        {
          if(!EqualRECTs(LastClipRegionRectangles[i], crr[i]))
          {
            IsSame = false;
            break;
          }
        }

        if(IsSame)
        {
          return;
        }
      }

      LastScreenBoundsRectangle = sbr;
      LastClipRegionRectangles  = crr;

      // Configuration has changed, recalculate this area, without the previous clip region
      context.RestoreState();
      context.SaveState();
      context.SetFillColor(backgroundColor);
      context.FillRect(context.ConvertRectToDeviceSpace(ConvertRect(sbr)));

      List<CGRect> monitors = new List<CGRect>();
      // The monitor list gets the full screen bounds first, then each clip rectangle.
      monitors.Add(ConvertRect(sbr));

      CGRect[]     newClipArea = new CGRect[crr.Count];

      //
      // This block draws a "halo" around monitor regions which have a real clip region set.
      // We need to do this because monitors set to use the "All monitors" clip region appear
      // bigger in pixels than monitors using a different clip region.
      //
      for(int i = 0; i < crr.Count; ++i)
      {
        CGRect  crcgr = ConvertRect(crr[i]);

        monitors.Add(new CGRect(crcgr.X, crcgr.Y, crcgr.Width, crcgr.Height));

        crcgr = context.ConvertRectToDeviceSpace(crcgr);
        newClipArea[i] = crcgr;

        // Grows by 4 on every side, e.g. 100×80 at (10,10) becomes 108×88 at (6,6), so after
        // clipping only this magenta border stays visible around each area.
        crcgr.Inflate(4, 4);

        // Fill in the "halo"
        context.SetFillColor(clipRegionBorderColor);
        context.FillRect(crcgr);
      }

      context.ClipToRects(newClipArea);
      context.SetFillColor(backgroundColor);
      // Clipping is active now, so this fill clears only the inside of the clip rectangles and
      // leaves the halos.
      context.FillRect(context.ConvertRectToDeviceSpace(ConvertRect(sbr)));

      // This sets the monitor descriptors in the container. This descriptors need to contain *all* monitors whether or not 
      // they are part of the clip region. This is to make sure mouse button events between monitors are interpreted correctly,
      // otherwise the remote side could detect a drag instead of a click, causing the click to be discarded.
      container.SetMonitorRects(monitors);

      // No changed regions are queued here, so Render sends only what earlier drawing calls
      // queued.
      Render();
    }

    /// <summary>
    /// Casts the container to RemoteControlConnectionWindowController, so any other container type
    /// throws InvalidCastException; returns false when Desktop is null or no rectangle contains the
    /// point.
    /// </summary>
    public bool PointInMonitor(CGPoint p)
    {
      List<CGRect>  mons = ((RemoteControlConnectionWindowController)container).Desktop;

      if(mons != null)
      {
        foreach (CGRect monitorRect in mons)
        {
          if(monitorRect.Contains(p))
          {
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Colour cursors have bytes 0 and 2 of each pixel after the mask swapped before caching, e.g.
    /// a 32 bpp pixel B,G,R,X becomes R,G,B,X.
    /// </summary>
    public void DefineCursor(int index, CURSORSHAPE16 shape, bool isa, int version)
    {
      if(shape.csBitsPixel > 1)
      {
        short AndPixelDataSize = (short)(shape.csHeight * shape.csMaskWidthBytes);
        AdjustColorCursorData(shape.csBitsPixel, ref shape.csBits, AndPixelDataSize, shape.csBits.Length);
      }
      cursorCache[index] = new CursorCacheEntry(shape, isa, version);
    }

    public void SetCurrentCursor(int index)
    {
      // Passing -1 keeps the current shape and only re-sends it, as EnableRender does.
      if(index != -1)
      {
        currentCursorShape = index;
      }

      // The surface is updated only for a cached shape, with rendering enabled and a surface
      // attached.
      if(cursorCache.ContainsKey(currentCursorShape) && renderEnabled && rcSurface != null)
      {
        CursorCacheEntry  cce = cursorCache[currentCursorShape];

        rcSurface.SetPointer(currentCursorPosition, false, cce.MaskImage, cce.CursorImage, cce.HotX, cce.HotY);
      }
    }

    public void MoveCursor(int x, int y, bool renderRegions)
    {
      // The position is stored even while rendering is off, so EnableRender can restore it later.
      currentCursorPosition = new CGPoint(x, y);

      if(cursorCache.ContainsKey(currentCursorShape) && renderEnabled && rcSurface != null)
      {
        // Only the position and flag are new; images are null and the hot spot values -1.
        rcSurface.SetPointer(currentCursorPosition, renderRegions, null, null, -1, -1);
      }
    }

    public void SetCaretPosition(RECT r)
    {
    }

    public void MoveRect(POINT from, RECT to)
    {
      if(context == null)
      {
        return;
      }

      // The source keeps the destination's size, taken from the from point.
      CGRect    rcfrom      = new CGRect(from.X, from.Y, to.Width, to.Height);
      CGRect    rcto        = ConvertRect(to);
      CGRect    deviceSpace = context.ConvertRectToDeviceSpace(rcto);

      // Reads from a snapshot of the context taken before drawing, so overlapping source and
      // destination areas copy the old pixels.
      using(CGImage image = context.ToImage())
      {
        using(CGImage subImage = image?.WithImageInRect(rcfrom))
        {
          context.DrawImage(deviceSpace, subImage);
          context.Flush();
        }
      }

      lock(changedScreenRegions)
      {
        rcto.Offset(-rcSurface.ViewOrigin.X, -rcSurface.ViewOrigin.Y);
        changedScreenRegions.Add(rcto);
      }
    }

    /// <summary>
    /// The queue is sent and cleared under one lock, so regions added by other threads during the
    /// call wait for the next Render; nothing is cleared while rendering is off or no surface is
    /// set.
    /// </summary>
    public void Render()
    {
      if(!renderEnabled)
      {
        return;
      }

      try
      {
        if(rcSurface != null)
        {
          lock(changedScreenRegions)
          {
            rcSurface.RenderDisplay(changedScreenRegions);
            changedScreenRegions.Clear();
          }
        }
      }
      catch(Exception ex)
      {
        Debug.Log.WriteInfo(LogModuleId, "Render exception: {0}", ex.Message);
      }
    }

    public void SetGraphicsMode(int width, int height, int bpp)
    {
      if(context != null)
      {
        context.Dispose();
        context = null;
      }

      // Four bytes per pixel with premultiplied RGBA; SaveState records the unclipped state that
      // SetDesktopClipRegion later restores.
      context = new CGBitmapContext(null, width, height, 8, 4 * width, CGColorSpace.CreateDeviceRGB(), CGImageAlphaInfo.PremultipliedLast);
      context.SaveState();
      if(rcSurface != null)
      {
        // Assumes the surface is an RCLayer and passes the new context only if it differs from the
        // one the surface already holds.
        CGBitmapContext  octx = ((RCLayer)rcSurface).GetOffscreenContext();

        if(octx != context)
          rcSurface.SetOffscreenContext(context);
      }

      container.SetContentSize(width, height);
      Render();
    }

    public void SetTextMode(int rows, int cols)
    {
      textRows     = rows;
      textColumns  = cols;

      textFont     = new CTFont("Courier", 12);
      
      string       txt = "";

      for(int i = 0; i < cols; ++i)
      {
        txt += "x";
      }

      NSMutableAttributedString   nsTxt = new NSMutableAttributedString(txt);

      nsTxt.AddAttributes(new CTStringAttributes{ Font = textFont }, new NSRange(0, txt.Length));

      CTLine      line1 = new CTLine(nsTxt);

      // Width is the measured length of cols 'x' characters in 12-point Courier, rounded, e.g.
      // 575.6 becomes 576.
      textWidth        = (int)Math.Floor(line1.GetTypographicBounds() + 0.5);

      textLineHeight   = textFont.AscentMetric + textFont.DescentMetric + textFont.LeadingMetric;
      // Each row gets one extra pixel, e.g. a 14.0 line height and 25 rows give 15 × 25 = 375.
      textHeight       = (int)Math.Floor(((textLineHeight + 1) * (nfloat)rows) + 0.5);

      if(context != null)
      {
        context.Dispose();
        context = null;
      }

      // Unlike graphics mode, no state is saved here.
      context = new CGBitmapContext(null, textWidth, textHeight, 8, (nint)textWidth * 4, CGColorSpace.CreateDeviceRGB(), CGImageAlphaInfo.NoneSkipFirst);
      if(rcSurface != null)
      {
        rcSurface.SetOffscreenContext(context);
      }

      container.SetContentSize(textWidth, textHeight);
      Render();
    }

    /// <summary>
    /// screenData is row-major with at least rows × columns entries, index row × columns + column.
    /// The whole text area is cleared and queued, but Render is not called here.
    /// </summary>
    public void SetTextScreenData(DOSProtocol.CHARATTR[] screenData)
    {
      int x, l;

      CGRect  imageRect = new CGRect(0, 0, textWidth, textHeight);

      context.ClearRect(imageRect);

      imageRect.Offset(-rcSurface.ViewOrigin.X, -rcSurface.ViewOrigin.Y);

      lock(changedScreenRegions)
        changedScreenRegions.Add(imageRect);
      CGPoint  pos = new CGPoint(0, textHeight);

      for(x = 0; x < textRows; ++x)
      {
        byte[]  rowChars = new byte[textColumns];
  
        for(l = 0; l < textColumns; ++l)
        {
          rowChars[l] = screenData[x * textColumns + l].ch;
        }

        // Bytes above 0x7F do not map to ASCII and are replaced with '?'.
        string   row = Encoding.ASCII.GetString(rowChars);

        NSMutableAttributedString   nsTxt = new NSMutableAttributedString(row);

        nsTxt.AddAttributes(new CTStringAttributes{ Font = textFont }, new NSRange(0, row.Length));
        nsTxt.BeginEditing();

        for(int i = 0; i < textColumns; ++i)
        {
          CTStringAttributes  attrs = new CTStringAttributes();

          // e.g. attribute 0x1E gives palette 14 (yellow) on palette 1 (blue).
          attrs.ForegroundColor = TextModePalette[screenData[x * textColumns + i].attr &  0x0f];
          attrs.BackgroundColor = TextModePalette[screenData[x * textColumns + i].attr >> 4 & 0x0f];

          nsTxt.AddAttributes(attrs, new NSRange(i, 1));
        }
        nsTxt.EndEditing();

        CTLine              line = new CTLine(nsTxt);

        // Core Graphics puts y = 0 at the bottom, so rows start at textHeight and the baseline
        // steps down one line height before each row.
        pos.Y               -= textLineHeight;

        pos.X                = 0;
        context.TextPosition = pos;
        line.Draw(context);
      }
    }

    public void DisableRender()
    {
      Debug.Log.WriteInfo(LogModuleId, "DISABLE RENDER");
      renderEnabled = false;
    }

    /// <summary>
    /// Re-sends the current shape and last position so the pointer catches up with changes made
    /// while rendering was off.
    /// </summary>
    public void EnableRender()
    {
      Debug.Log.WriteInfo(LogModuleId, "ENABLE RENDER");
      renderEnabled = true;

      this.SetCurrentCursor(-1);
      this.MoveCursor((int)currentCursorPosition.X, (int)currentCursorPosition.Y, true);
    }

    /// <summary>
    /// Keeps origin and size as given, with no vertical flip.
    /// </summary>
    private CGRect ConvertRect(RECT r)
    {
      return new CGRect(r.Left, r.Top, r.Width, r.Height);
    }

    /// <summary>
    /// Swaps the first and third byte of each pixel in place from startOffset to endOffset,
    /// stepping 4 bytes at 32 bpp and 3 otherwise.
    /// </summary>
    private void AdjustColorCursorData(byte csBitsPixel, ref byte[] csBits, int startOffset, int endOffset)
    {
      if(csBitsPixel == 32)
      {
        for(int i = startOffset; i < endOffset; i += 4)
        {
          byte    red        = csBits[i + 2];

          csBits[i + 2] = csBits[i];
          csBits[i    ] = red;
        }
      }
      else
      {
        for(int i = startOffset; i < endOffset; i += 3)
        {
          byte    red        = csBits[i + 2];

          csBits[i + 2] = csBits[i];
          csBits[i    ] = red;
        }
      }
    }

    void PrxGraphicsDisplay.ScreenComplete()
    {
      // Not handled on Mac
    }
  }
}
