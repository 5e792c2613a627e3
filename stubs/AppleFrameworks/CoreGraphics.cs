// Part of the stand-in for Apple's frameworks (stubs/AppleFrameworks): CoreGraphics, headless.
// Bitmap contexts and images keep real pixel buffers: DrawImage, FillRect and ClearRect write pixels
// (blend modes Copy, Normal, Difference; clip rectangles; image masks), so what the app draws can be
// read back: context.ToImage().DataProvider.CopyData().ToArray() gives the bytes, rows top-down.
// As in CoreGraphics, user space has its origin at the bottom left and y growing upward, while an
// image's (and a bitmap's memory) rows run from the top. CGImage.FromJPEG decodes with the
// JpegLibrary package.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Foundation;
using JpegLibrary;

namespace CoreGraphics
{
	public struct CGPoint : IEquatable<CGPoint>
	{
		public nfloat X, Y;
		public CGPoint(nfloat x, nfloat y) { X = x; Y = y; }
		public CGPoint(double x, double y) { X = (nfloat)x; Y = (nfloat)y; }
		public static bool operator ==(CGPoint a, CGPoint b) => a.X == b.X && a.Y == b.Y;
		public static bool operator !=(CGPoint a, CGPoint b) => !(a == b);
		public bool Equals(CGPoint o) => this == o;
		public override bool Equals(object o) => o is CGPoint p && this == p;
		public override int GetHashCode() => HashCode.Combine(X, Y);
		public override string ToString() => $"{{X={X}, Y={Y}}}";
	}

	public struct CGSize : IEquatable<CGSize>
	{
		public nfloat Width, Height;
		public CGSize(nfloat width, nfloat height) { Width = width; Height = height; }
		public CGSize(double width, double height) { Width = (nfloat)width; Height = (nfloat)height; }
		public static bool operator ==(CGSize a, CGSize b) => a.Width == b.Width && a.Height == b.Height;
		public static bool operator !=(CGSize a, CGSize b) => !(a == b);
		public bool Equals(CGSize o) => this == o;
		public override bool Equals(object o) => o is CGSize s && this == s;
		public override int GetHashCode() => HashCode.Combine(Width, Height);
		public override string ToString() => $"{{Width={Width}, Height={Height}}}";
	}

	/// <summary>Top is Y and Bottom is Y + Height, as in the bindings 003 is written against.</summary>
	public struct CGRect : IEquatable<CGRect>
	{
		public nfloat X, Y, Width, Height;
		public CGRect(nfloat x, nfloat y, nfloat width, nfloat height) { X = x; Y = y; Width = width; Height = height; }
		public CGRect(double x, double y, double width, double height) : this((nfloat)x, (nfloat)y, (nfloat)width, (nfloat)height) { }
		public CGRect(CGPoint location, CGSize size) : this(location.X, location.Y, size.Width, size.Height) { }

		public static readonly CGRect Empty = default;
		public CGPoint Location { get => new CGPoint(X, Y); set { X = value.X; Y = value.Y; } }
		public CGSize Size { get => new CGSize(Width, Height); set { Width = value.Width; Height = value.Height; } }
		public nfloat Left => X;
		public nfloat Top => Y;
		public nfloat Right => X + Width;
		public nfloat Bottom => Y + Height;
		public bool IsEmpty => Width <= 0 || Height <= 0;

		public bool Contains(CGPoint p) => p.X >= X && p.X < X + Width && p.Y >= Y && p.Y < Y + Height;
		public void Offset(nfloat dx, nfloat dy) { X += dx; Y += dy; }
		public void Inflate(nfloat dx, nfloat dy) { X -= dx; Y -= dy; Width += 2 * dx; Height += 2 * dy; }

		public static CGRect Intersect(CGRect a, CGRect b)
		{
			nfloat x = nfloat.Max(a.X, b.X), y = nfloat.Max(a.Y, b.Y);
			nfloat r = nfloat.Min(a.Right, b.Right), t = nfloat.Min(a.Bottom, b.Bottom);
			return r > x && t > y ? new CGRect(x, y, r - x, t - y) : Empty;
		}

		public static bool operator ==(CGRect a, CGRect b) => a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;
		public static bool operator !=(CGRect a, CGRect b) => !(a == b);
		public bool Equals(CGRect o) => this == o;
		public override bool Equals(object o) => o is CGRect r && this == r;
		public override int GetHashCode() => HashCode.Combine(X, Y, Width, Height);
		public override string ToString() => $"{{X={X}, Y={Y}, Width={Width}, Height={Height}}}";
	}

	public enum CGImageAlphaInfo : uint { None = 0, PremultipliedLast = 1, PremultipliedFirst = 2, Last = 3, First = 4, NoneSkipLast = 5, NoneSkipFirst = 6, Only = 7 }

	[Flags]
	public enum CGBitmapFlags : uint { None = 0, PremultipliedLast = 1, PremultipliedFirst = 2, Last = 3, First = 4, NoneSkipLast = 5, NoneSkipFirst = 6, Only = 7, AlphaInfoMask = 0x1F }

	/// <summary>
	/// Only three of CoreGraphics's blend modes, at its numbers; Paint treats every mode other than
	/// Copy and Difference as Normal.
	/// </summary>
	public enum CGBlendMode : int { Normal = 0, Difference = 10, Copy = 17 }
	public enum CGColorRenderingIntent : int { Default = 0 }

	public class CGColor : IDisposable
	{
		public CGColor(nfloat red, nfloat green, nfloat blue) : this(red, green, blue, 1) { }
		public CGColor(nfloat red, nfloat green, nfloat blue, nfloat alpha) { Components = new[] { red, green, blue, alpha }; }
		public nfloat[] Components { get; }
		public nfloat Alpha => Components[3];
		internal byte Byte(int i) => (byte)Math.Round(Math.Clamp((double)Components[i], 0, 1) * 255);
		public void Dispose() { }
	}

	public class CGColorSpace : IDisposable
	{
		internal readonly bool Gray;
		CGColorSpace(bool gray) { Gray = gray; }
		public static CGColorSpace CreateDeviceRGB() => new CGColorSpace(false);
		public static CGColorSpace CreateDeviceGray() => new CGColorSpace(true);
		public void Dispose() { }
	}

	public class CGDataProvider : IDisposable
	{
		internal readonly byte[] Bytes;
		public CGDataProvider(byte[] buffer, int offset, int count) { Bytes = new byte[count]; Array.Copy(buffer, offset, Bytes, 0, count); }
		public NSData CopyData() => NSData.FromArray(Bytes);
		public void Dispose() { }
	}

	/// <summary>A pixel buffer in one of the layouts the app uses; reads as straight RGBA.</summary>
	internal sealed class Raster
	{
		internal enum Layout { Rgba, Argb, Rgbx, Xrgb, Gray8, Gray1, Mask8, Mask1, None }

		public readonly byte[] Data;
		public readonly int Width, Height, BytesPerRow, BitsPerPixel;
		public readonly Layout Kind;

		public Raster(byte[] data, int width, int height, int bytesPerRow, int bitsPerPixel, Layout kind)
		{
			Width = Math.Max(0, width); Height = Math.Max(0, height); BitsPerPixel = bitsPerPixel; Kind = kind;
			BytesPerRow = bytesPerRow > 0 ? bytesPerRow : (Width * bitsPerPixel + 7) / 8;
			Data = data ?? new byte[BytesPerRow * Height];
		}

		public static Layout LayoutOf(int bitsPerPixel, bool gray, uint alphaInfo, bool mask) => (bitsPerPixel, gray || mask, mask, alphaInfo & 0x1F) switch {
			(1, _, true, _) => Layout.Mask1,
			(8, _, true, _) => Layout.Mask8,
			(1, true, _, _) => Layout.Gray1,
			(8, true, _, _) => Layout.Gray8,
			(32, false, _, 1 or 3) => Layout.Rgba,
			(32, false, _, 2 or 4) => Layout.Argb,
			(32, false, _, 0 or 5) => Layout.Rgbx,
			(32, false, _, 6) => Layout.Xrgb,
			_ => Layout.None
		};

		public void Get(int x, int y, out byte r, out byte g, out byte b, out byte a)
		{
			r = g = b = a = 0;
			int row = y * BytesPerRow, i = row + x * (BitsPerPixel / 8);
			if (x < 0 || y < 0 || x >= Width || y >= Height || row + BytesPerRow > Data.Length) return;
			switch (Kind) {
			case Layout.Rgba: r = Data[i]; g = Data[i + 1]; b = Data[i + 2]; a = Data[i + 3]; break;
			case Layout.Argb: a = Data[i]; r = Data[i + 1]; g = Data[i + 2]; b = Data[i + 3]; break;
			case Layout.Rgbx: r = Data[i]; g = Data[i + 1]; b = Data[i + 2]; a = 255; break;
			case Layout.Xrgb: r = Data[i + 1]; g = Data[i + 2]; b = Data[i + 3]; a = 255; break;
			case Layout.Gray8: r = g = b = Data[i]; a = 255; break;
			case Layout.Mask8: a = (byte)(255 - Data[i]); break;
			case Layout.Gray1: r = g = b = Bit(row, x) ? (byte)255 : (byte)0; a = 255; break;
			case Layout.Mask1: a = Bit(row, x) ? (byte)0 : (byte)255; break;   // a mask's 1 samples are masked out
			}
		}

		bool Bit(int row, int x) => ((Data[row + x / 8] >> (7 - x % 8)) & 1) != 0;

		public void Set(int x, int y, byte r, byte g, byte b, byte a)
		{
			int i = y * BytesPerRow + x * 4;
			switch (Kind) {
			case Layout.Rgba: Data[i] = r; Data[i + 1] = g; Data[i + 2] = b; Data[i + 3] = a; break;
			case Layout.Argb: Data[i] = a; Data[i + 1] = r; Data[i + 2] = g; Data[i + 3] = b; break;
			case Layout.Rgbx: Data[i] = r; Data[i + 1] = g; Data[i + 2] = b; Data[i + 3] = 255; break;
			case Layout.Xrgb: Data[i] = 255; Data[i + 1] = r; Data[i + 2] = g; Data[i + 3] = b; break;
			}
		}

		/// <summary>The pixels in the (top-down, integral) rectangle, in the same layout when it is byte-sized, else as RGBA.</summary>
		public Raster Crop(int x, int y, int w, int h)
		{
			bool bytes = BitsPerPixel == 32;
			var c = new Raster(null, w, h, 0, 32, bytes ? Kind : Layout.Rgba);
			for (int row = 0; row < h; row++) {
				if (bytes) { Buffer.BlockCopy(Data, (y + row) * BytesPerRow + x * 4, c.Data, row * c.BytesPerRow, w * 4); continue; }
				for (int col = 0; col < w; col++) { Get(x + col, y + row, out var r, out var g, out var b, out var a); c.Set(col, row, r, g, b, a); }
			}
			return c;
		}
	}

	/// <summary>A JPEG's decoded 8x8 blocks of samples (image coordinates, every component at full size), made RGB.</summary>
	internal sealed class JpegPlanes : JpegBlockOutputWriter
	{
		readonly int width, height;
		readonly short[][] planes;

		public JpegPlanes(int width, int height, int components)
		{
			this.width = width; this.height = height;
			planes = Enumerable.Range(0, components).Select(_ => new short[width * height]).ToArray();
		}

		public override void WriteBlock(ref short blockRef, int componentIndex, int x, int y)
		{
			for (int j = 0; j < 8 && y + j < height; j++)
				for (int i = 0; i < 8 && x + i < width; i++)
					planes[componentIndex][(y + j) * width + x + i] = Unsafe.Add(ref blockRef, j * 8 + i);
		}

		public Raster ToRaster()
		{
			var r = new Raster(null, width, height, 0, 32, Raster.Layout.Rgbx);
			bool colour = planes.Length == 3;
			for (int i = 0; i < width * height; i++) {
				double y = planes[0][i], cb = colour ? planes[1][i] - 128 : 0, cr = colour ? planes[2][i] - 128 : 0;
				r.Set(i % width, i / width, Clamp(y + 1.402 * cr), Clamp(y - 0.344136 * cb - 0.714136 * cr), Clamp(y + 1.772 * cb), 255);
			}
			return r;
		}

		static byte Clamp(double v) => (byte)Math.Clamp(Math.Round(v), 0, 255);
	}

	public class CGImage : IDisposable
	{
		internal readonly Raster Pixels;
		internal readonly CGImage Mask;

		internal CGImage(Raster pixels, CGImage mask = null) { Pixels = pixels; Mask = mask; }

		/// <summary>
		/// bitsPerComponent, decode, shouldInterpolate and intent are ignored here, where
		/// CoreGraphics maps samples through a decode array. Layouts other than 1- or 8-bit gray
		/// and 32-bit RGB read as transparent black here, while CoreGraphics also takes others,
		/// such as 16-bit components.
		/// </summary>
		public CGImage(int width, int height, int bitsPerComponent, int bitsPerPixel, int bytesPerRow, CGColorSpace colorSpace,
			CGBitmapFlags bitmapFlags, CGDataProvider provider, nfloat[] decode, bool shouldInterpolate, CGColorRenderingIntent intent)
			: this(new Raster((byte[])provider.Bytes.Clone(), width, height, bytesPerRow, bitsPerPixel,
				Raster.LayoutOf(bitsPerPixel, colorSpace?.Gray ?? false, (uint)bitmapFlags, false)))
		{
		}

		/// <summary>An image mask: its 1 samples are masked out, its 0 samples painted.</summary>
		public static CGImage CreateMask(int width, int height, int bitsPerComponent, int bitsPerPixel, int bytesPerRow,
			CGDataProvider provider, nfloat[] decode, bool shouldInterpolate) =>
			new CGImage(new Raster((byte[])provider.Bytes.Clone(), width, height, bytesPerRow, bitsPerPixel, Raster.LayoutOf(bitsPerPixel, true, 0, true)));

		/// <summary>8-bit samples, one component (gray) or three (YCbCr, as JFIF); null for data it can't decode.</summary>
		public static CGImage FromJPEG(CGDataProvider provider, nfloat[] decode, bool shouldInterpolate, CGColorRenderingIntent intent)
		{
			// decode, shouldInterpolate and intent are ignored. A four-component (CMYK) JPEG gives
			// null here, while CoreGraphics decodes it.
			try {
				var decoder = new JpegDecoder();
				decoder.SetInput(provider.Bytes);
				decoder.Identify();
				if (decoder.Precision != 8 || (decoder.NumberOfComponents != 1 && decoder.NumberOfComponents != 3)) return null;
				var planes = new JpegPlanes(decoder.Width, decoder.Height, decoder.NumberOfComponents);
				decoder.SetOutputWriter(planes);
				decoder.Decode();
				return new CGImage(planes.ToRaster());
			} catch (Exception) {
				return null;
			}
		}

		public nint Width => Pixels.Width;
		public nint Height => Pixels.Height;
		public nint BitsPerPixel => Pixels.BitsPerPixel;
		public nint BytesPerRow => Pixels.BytesPerRow;
		public CGDataProvider DataProvider => new CGDataProvider(Pixels.Data, 0, Pixels.Data.Length);

		/// <summary>The part of the image in the rectangle (image coordinates, rows from the top), or null if none.</summary>
		public CGImage WithImageInRect(CGRect rect)
		{
			// Unless its pixels are 32-bit, the piece comes back as 32-bit RGBA here, while
			// CoreGraphics keeps the source image's format. Example: rect (0.5, 0.5, 2, 2) gives
			// x0 = floor 0.5 = 0 and x1 = ceil 2.5 = 3, so a 3 by 3 crop.
			int x0 = Math.Max(0, (int)Math.Floor((double)rect.X)), y0 = Math.Max(0, (int)Math.Floor((double)rect.Y));
			int x1 = Math.Min(Pixels.Width, (int)Math.Ceiling((double)rect.Right)), y1 = Math.Min(Pixels.Height, (int)Math.Ceiling((double)rect.Bottom));
			return x1 > x0 && y1 > y0 ? new CGImage(Pixels.Crop(x0, y0, x1 - x0, y1 - y0)) : null;
		}

		public CGImage WithMask(CGImage mask) => mask == null ? null : new CGImage(Pixels, mask);

		internal void Get(int x, int y, out byte r, out byte g, out byte b, out byte a)
		{
			Pixels.Get(x, y, out r, out g, out b, out a);
			if (Mask == null) return;
			Mask.Pixels.Get(x * Mask.Pixels.Width / Math.Max(1, Pixels.Width), y * Mask.Pixels.Height / Math.Max(1, Pixels.Height), out _, out _, out _, out var m);
			a = (byte)(a * m / 255);
		}

		public void Dispose() { }
	}

	public class CGContext : IDisposable
	{
		internal Raster Target;
		byte[] fill = { 0, 0, 0, 255 };
		CGBlendMode blend = CGBlendMode.Normal;
		CGRect[] clip;

		public CGPoint TextPosition { get; set; }

		public void SetFillColor(CGColor color) => fill = new[] { color.Byte(0), color.Byte(1), color.Byte(2), color.Byte(3) };
		public void SetFillColor(nfloat red, nfloat green, nfloat blue, nfloat alpha) => SetFillColor(new CGColor(red, green, blue, alpha));
		public void SetBlendMode(CGBlendMode mode) => blend = mode;
		public void Flush() { }

		/// <summary>Bitmap device space has its rows from the top: y becomes height - y - rect height.</summary>
		public CGRect ConvertRectToDeviceSpace(CGRect rect) => new CGRect(rect.X, Target.Height - rect.Y - rect.Height, rect.Width, rect.Height);

		public CGRect GetClipBoundingBox()
		{
			var all = new CGRect(0, 0, Target.Width, Target.Height);
			if (clip == null) return all;
			nfloat x = clip.Min(r => r.X), y = clip.Min(r => r.Y);
			return CGRect.Intersect(all, new CGRect(x, y, clip.Max(r => r.Right) - x, clip.Max(r => r.Bottom) - y));
		}

		readonly Stack<(CGRect[], byte[], CGBlendMode)> saved = new Stack<(CGRect[], byte[], CGBlendMode)>();
		public void SaveState() => saved.Push((clip, fill, blend));
		public void RestoreState() { if (saved.Count > 0) (clip, fill, blend) = saved.Pop(); }

		public void ClipToRects(CGRect[] rects)
		{
			// Each rectangle is cut only to the bounding box of the current clip, not to the clip
			// itself, so a clip of several rectangles can widen; CoreGraphics intersects with the
			// clip region.
			var box = GetClipBoundingBox();
			clip = rects.Select(r => CGRect.Intersect(r, box)).Where(r => !r.IsEmpty).ToArray();
		}

		internal void SetClip(CGRect rect) => clip = new[] { rect };

		public void FillRect(CGRect rect) => Paint(rect, blend, (x, y, u, v) => (fill[0], fill[1], fill[2], fill[3]));
		internal void Fill(CGRect rect, CGColor color) => Paint(rect, blend, (x, y, u, v) => (color.Byte(0), color.Byte(1), color.Byte(2), color.Byte(3)));
		public void ClearRect(CGRect rect) => Paint(rect, CGBlendMode.Copy, (x, y, u, v) => ((byte)0, (byte)0, (byte)0, (byte)0));

		/// <summary>Draws the image scaled into the rectangle (user space), its first row at the rectangle's top.</summary>
		public void DrawImage(CGRect rect, CGImage image)
		{
			// Takes the nearest source pixel, with no interpolation, while CoreGraphics
			// interpolates scaled images by default. Example: a 4-pixel-wide image in a rectangle
			// 8 wide gives u = 0.5/8 and 1.5/8 for the first two columns, so source column 0 for
			// both.
			if (image == null || rect.Width <= 0 || rect.Height <= 0) return;
			int iw = image.Pixels.Width, ih = image.Pixels.Height;
			Paint(rect, blend, (x, y, u, v) => {
				image.Get(Math.Min(iw - 1, (int)(u * iw)), Math.Min(ih - 1, (int)(v * ih)), out var r, out var g, out var b, out var a);
				return (r, g, b, a);
			});
		}

		delegate (byte r, byte g, byte b, byte a) Source(int x, int y, double u, double v);

		/// <summary>Blends source pixels into the target over the rectangle's pixels that lie in the clip;
		/// u, v run 0..1 across the rectangle from its left and from its top.</summary>
		void Paint(CGRect rect, CGBlendMode mode, Source source)
		{
			// A pixel is painted whole when its centre lies in the rectangle and clip, with none
			// of the edge antialiasing CoreGraphics applies by default. Example: an area from x
			// 0.4 to 1.4 gives x0 = ceil(-0.1) = 0 and x1 = ceil(0.9) = 1, so only column 0.
			var t = Target;
			if (t == null) return;
			var area = CGRect.Intersect(rect, GetClipBoundingBox());
			int x0 = (int)Math.Ceiling((double)area.X - 0.5), x1 = (int)Math.Ceiling((double)area.Right - 0.5);
			int y0 = (int)Math.Ceiling((double)area.Y - 0.5), y1 = (int)Math.Ceiling((double)area.Bottom - 0.5);
			for (int uy = y0; uy < y1; uy++) {
				int row = t.Height - 1 - uy;
				double v = ((double)rect.Bottom - (uy + 0.5)) / (double)rect.Height;
				for (int x = x0; x < x1; x++) {
					if (clip != null && clip.Length > 1 && !clip.Any(c => c.Contains(new CGPoint(x + 0.5, uy + 0.5)))) continue;
					var (sr, sg, sb, sa) = source(x, row, (x + 0.5 - (double)rect.X) / (double)rect.Width, v);
					if (mode == CGBlendMode.Copy) { t.Set(x, row, sr, sg, sb, sa); continue; }
					if (sa == 0) continue;
					t.Get(x, row, out var dr, out var dg, out var db, out var da);
					if (mode == CGBlendMode.Difference) { sr = (byte)Math.Abs(dr - sr); sg = (byte)Math.Abs(dg - sg); sb = (byte)Math.Abs(db - sb); sa = 255; }
					int k = sa;
					t.Set(x, row, Mix(dr, sr, k), Mix(dg, sg, k), Mix(db, sb, k), mode == CGBlendMode.Difference ? da : (byte)(k + da * (255 - k) / 255));
				}
			}
		}

		static byte Mix(byte d, byte s, int k) => (byte)((s * k + d * (255 - k)) / 255);

		public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
		protected virtual void Dispose(bool disposing) { }
	}

	public class CGBitmapContext : CGContext
	{
		public CGBitmapContext(byte[] data, nint width, nint height, nint bitsPerComponent, nint bytesPerRow, CGColorSpace colorSpace, CGImageAlphaInfo bitmapInfo)
		{
			// With a gray colour space the target is a 1- or 8-bit gray raster. Drawing leaves it
			// unchanged here, since pixels are written only in 32-bit layouts, while CoreGraphics
			// draws into 8-bit gray bitmaps.
			int bpp = (colorSpace?.Gray ?? false) ? (int)bitsPerComponent : 4 * (int)bitsPerComponent;
			Target = new Raster(data, (int)width, (int)height, (int)bytesPerRow, bpp, Raster.LayoutOf(bpp, colorSpace?.Gray ?? false, (uint)bitmapInfo, false));
		}

		public nint Width => Target.Width;
		public nint Height => Target.Height;
		public nint BitsPerComponent => Target.BitsPerPixel / 4;
		public nint BitsPerPixel => Target.BitsPerPixel;
		public nint BytesPerRow => Target.BytesPerRow;

		/// <summary>A snapshot of the pixels.</summary>
		public CGImage ToImage() => new CGImage(new Raster((byte[])Target.Data.Clone(), Target.Width, Target.Height, Target.BytesPerRow, Target.BitsPerPixel, Target.Kind));
	}
}
