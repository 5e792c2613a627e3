// Part of the stand-in for Apple's frameworks (stubs/AppleFrameworks): CoreAnimation, headless.
// A layer keeps a real backing store the size of its frame: SetNeedsDisplayInRect has the main loop
// call DrawInContext with a bitmap context clipped to the dirty rectangle, and Contents is then a
// snapshot of the backing store (what the layer shows), rows top-down.
using System;
using CoreGraphics;
using Foundation;

namespace CoreAnimation
{
	public class CALayer : NSObject
	{
		readonly object dirtyLock = new object();
		CGRect dirty;
		bool scheduled;
		byte[] store;
		int storeWidth, storeHeight;

		public CALayer() { }

		public CGRect Frame { get; set; }
		public CGRect Bounds => new CGRect(0, 0, Frame.Width, Frame.Height);
		public CGImage Contents { get; set; }

		public virtual void DrawInContext(CGContext ctx) { }

		public void SetNeedsDisplay() => SetNeedsDisplayInRect(Bounds);

		public void SetNeedsDisplayInRect(CGRect r)
		{
			lock (dirtyLock) {
				if (dirty.IsEmpty) dirty = r;
				else {
					nfloat x = nfloat.Min(dirty.X, r.X), y = nfloat.Min(dirty.Y, r.Y);
					dirty = new CGRect(x, y, nfloat.Max(dirty.Right, r.Right) - x, nfloat.Max(dirty.Bottom, r.Bottom) - y);
				}
				if (scheduled) return;
				scheduled = true;
			}
			MainLoop.Post(Display);
		}

		/// <summary>Redraws the dirty part of the backing store (all of it when the size changed).</summary>
		public void Display()
		{
			CGRect r;
			lock (dirtyLock) { r = dirty; dirty = CGRect.Empty; scheduled = false; }
			int w = (int)Frame.Width, h = (int)Frame.Height;
			if (w <= 0 || h <= 0) return;
			if (store == null || w != storeWidth || h != storeHeight) {
				store = new byte[w * h * 4];
				storeWidth = w; storeHeight = h;
				r = Bounds;
			}
			r = CGRect.Intersect(r, Bounds);
			if (r.IsEmpty) return;
			lock (this) {
				var ctx = new CGBitmapContext(store, w, h, 8, 4 * w, CGColorSpace.CreateDeviceRGB(), CGImageAlphaInfo.PremultipliedLast);
				ctx.SetClip(r);
				DrawInContext(ctx);
				Contents = ctx.ToImage();
			}
		}
	}

	public static class CATransaction
	{
		public static bool DisableActions { get; set; }
		public static void Begin() { }
		public static void Commit() { }
		public static void Flush() { }
	}
}
