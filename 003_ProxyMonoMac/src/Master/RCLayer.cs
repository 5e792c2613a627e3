using System.Linq;
using System.Collections.Generic;
using System.Reflection;

using Foundation;
using CoreAnimation;
using CoreGraphics;
using ObjCRuntime;


namespace Proxy.Mono.Mac.Master
{
	public class RCLayer : CALayer, IRemoteControlSurface
	{
		public bool ViewOnlyMode {
			get;
			set;
		}
		CGImage blackImage,   // Main display hide shape (to knockout underlying image)
				cursorImageNoMask,   // Cursor shape without mask
				maskImage;
		CGBitmapContext offscreen;
		CGPoint pointerHotPoint;
		CGRect pointerFrame;

		CGPoint viewOrigin;
		public CGPoint ViewOrigin {
			get {
				return viewOrigin;
			}
			set {
				viewOrigin = value;
			}
		}

		CGSize desktopSize;
		public CGSize DesktopSize {
			get {
				return desktopSize;
			}
			set {
				desktopSize = value;
			}
		}

		public RCLayer() : base()
		{
			cursorImageNoMask = null;
			maskImage = null;
			blackImage = null;
			pointerFrame = CGRect.Empty;
			viewOrigin = new CGPoint(0.0f, 0.0f);
		}

		protected override void Dispose(bool disposing)
		{
			if (blackImage != null) {
				blackImage.Dispose();
				blackImage = null;
			}
			
			base.Dispose(disposing);
		}
		
		public override void DrawInContext(CGContext context)
		{
			if (offscreen == null) {
				// No offscreen context to draw with
				return;
			}
			
			lock (this)
				using (var mainImage = offscreen.ToImage())
                {
                    
				if (mainImage == null) {
					// Display buffer is empty
					return;
				}
				
				CGRect flipedClipRect = context.GetClipBoundingBox(), r;
				
				// Clip to the rect requested, taking origin offset into account
				r = new CGRect(flipedClipRect.X, (DesktopSize.Height - flipedClipRect.Y - flipedClipRect.Height),
						flipedClipRect.Width, flipedClipRect.Height);
				// Adding the view origin scrolls the buffer under the layer, so layer point (0,0)
				// shows buffer point viewOrigin.
				r.X += viewOrigin.X;   
				r.Y += viewOrigin.Y;   
				using (var rectImage = mainImage.WithImageInRect(r))
                    {
                    
					// WithImageInRect yields null when the rect lies wholly outside the buffer. In
					// that case nothing is drawn for this pass.
					if (rectImage == null) {
						// Rect outside the offscreen context's fBounds
						return;
					}

					CGRect clipRect = context.GetClipBoundingBox();

					// Copy affected offscreen context to screen  
					context.SetBlendMode(CGBlendMode.Copy);
					context.DrawImage(clipRect, rectImage);

					if (cursorImageNoMask != null && maskImage != null && pointerFrame != CGRect.Empty) {
					    CGRect f = pointerFrame;
						
						// Adjust for origin
						f.X -= viewOrigin.X;
						f.Y += viewOrigin.Y;
						
						// Now draw the cursor on top & clip to it's frame
						context.SetBlendMode(CGBlendMode.Normal);
						// The black image carries the cursor mask, so only the masked shape is
						// knocked out to black. The copy that WithMask returns is disposed after
						// each draw.
						using (var r1 = blackImage?.WithMask(maskImage))
                        {
						if (r1 != null)
                        {
						context.DrawImage(f, r1);
						}
                        }

						// Difference blending inverts the screen pixels under the cursor's light
						// parts. This only gives the intended shape because the masked black image
						// was just drawn over the same frame f.
						context.SetBlendMode(CGBlendMode.Difference);
						context.DrawImage(f, cursorImageNoMask); 
					}
					return;
				}
                }
			
		}

		/// <summary>
		/// Called with offscreen context after updates
		/// </summary>
		public void SetOffscreenContext(CGBitmapContext OffscreenContext)
		{
			// The same lock is used by SetPointer, RenderDisplay and CurrentPointerPosition.
			lock (this) {   
				offscreen = OffscreenContext;
				
				// Update display
				InternalRender(Frame);
			}
		}
		
		/// <summary>
		/// Return our offscreen context
		/// </summary>
		/// <returns>The offscreen context.</returns>
		public CGBitmapContext GetOffscreenContext()
		{
			return offscreen;
		}

		/// <summary>
		/// Set the cursor position, shape, and mask
		/// </summary>
		/// <param name="CursorImage">New cursor mask image (may be null)</param>
		public void SetPointer(CGPoint NewPointerPosition, bool FlagSameAsMaster, CGImage MaskImage, CGImage CursorImage, int HotX, int HotY)
		{
			// Flip New Pointer Position
			NewPointerPosition = new CGPoint(NewPointerPosition.X, desktopSize.Height - NewPointerPosition.Y);

			lock (this)
			{
				// A null cursor image keeps the current shape and mask, so only the position
				// changes.
				if (CursorImage != null)
				{
					cursorImageNoMask = CursorImage;
					maskImage = MaskImage;
					GenerateBlackImage();  // Make a new 'hide' image

				} 
				// A cursor is only drawn once both an image and a mask have been received. Until
				// then, position updates are ignored.
				if (cursorImageNoMask != null && maskImage != null) 
				{
					// The old frame has to be invalidated before UpdatePosition overwrites
					// pointerFrame. Otherwise the previous cursor image would stay on screen.
					CGRect oldPoiterFrame = pointerFrame;
					
					// Setup layer cursor in one atomic step
					CATransaction.Begin();
					CATransaction.DisableActions = true;
					
					// Remove current cursor image & mask
					oldPoiterFrame.X -= viewOrigin.X;
					oldPoiterFrame.Y += viewOrigin.Y;
					InternalRender(oldPoiterFrame);
					
					// move to new position
					UpdatePosition(NewPointerPosition, FlagSameAsMaster, HotX, HotY);

					// Add current cursor image & mask
					CGRect newPointerFrame = pointerFrame;

					// Adjust for origin
					newPointerFrame.X -= viewOrigin.X;
					newPointerFrame.Y += viewOrigin.Y;
					InternalRender(newPointerFrame);

					CATransaction.Commit();
					CATransaction.Flush(); 
				}
			}
		}

		public void RenderDisplay(List<CGRect> ChangedRegions)
		{
			lock (this)
			{
				// Change all of the updated regions
				CATransaction.Begin();
				CATransaction.DisableActions = true;

				// Add each changed region
				foreach (var Rect in ChangedRegions)
				{
					// Changed regions arrive in top-down desktop coordinates and are flipped to
					// the layer's space. For example, a height of 800 and a rect at y 0 with
					// height 10 gives y 790.
					CGRect r = new CGRect(Rect.X, (desktopSize.Height - Rect.Y - Rect.Height),
                            Rect.Width, Rect.Height);
					SetNeedsDisplayInRect(r);
				}
					
				CATransaction.Commit();
				CATransaction.Flush(); 
			}			
		}
		
		/// <summary>
		/// flip y 
		/// </summary>
		/// <value>The current pointer position.</value>
		public CGPoint CurrentPointerPosition
		{
			get { 
				CGPoint p;
				lock (this)
                {
					p = pointerFrame.Location;
					// The pointer frame's bottom-left location is flipped back by the desktop
					// height, as SetPointer flipped it, to give top-down coordinates.
					p = new CGPoint (p.X, desktopSize.Height - p.Y); 
				}

				return p;
			}  
		}
		/// <summary>
		/// Ensure that a frame (dirty region) gets updated on the layer in device space (unlfipped)
		/// </summary>
		void InternalRender(CGRect RectInDeviceSpace)
        {
            SetNeedsDisplayInRect(RectInDeviceSpace);               
                
		}

		/// <summary>
		/// Update current cursor position
		/// </summary>
		/// <param name="NewCursorPosition">New cursor position.</param>
		void UpdatePosition(CGPoint NewPointerPosition, bool FlagSameAsMaster, int HotX, int HotY)
		{
			// Move the frame unless the local cursor is at the same position (view-only mode or no frame yet always move)
			if (!FlagSameAsMaster || this.ViewOnlyMode || pointerFrame == CGRect.Empty) 
			{	
				//  NewPointerPosition becomes the position of the hot point if HotX and HotY are given
				if (HotX != -1) 
				{
					pointerHotPoint = new CGPoint((float)HotX, (float)HotY);
				}

				// Calculte new position if valid x
				if (NewPointerPosition.X != float.MaxValue && cursorImageNoMask != null) 
				{
					// The hot point is measured from the image's top left, while the frame origin
					// sits at its bottom left. This places the hot point exactly on the flipped
					// position: a 32 pixel high cursor with hot Y 4 at y 500 gives a frame Y of
					// 472.
					pointerFrame = new CGRect(NewPointerPosition.X - pointerHotPoint.X,
									NewPointerPosition.Y - cursorImageNoMask.Height + pointerHotPoint.Y,
					                (float)cursorImageNoMask.Width, (float)cursorImageNoMask.Height);
				} 

				Debug.Log.WriteDebug(2097152ul, "UpdatePosition: NewPointerPosition: {0},{1} (view frame moved to: {2},{3}) hot={4},{5}", 
                        NewPointerPosition.X, NewPointerPosition.Y, pointerFrame.X, pointerFrame.Y, 
				                   pointerHotPoint.X, pointerHotPoint.Y);
			}
			else {
				CGPoint priorPointerHotPoint;

				// Compute differnce needed to make pointer look like it is moving locally 
				priorPointerHotPoint = pointerHotPoint;

				//  NewPointerPosition becomes the position of the hot point if HotX and HotY are given
				if (HotX != -1) 
				{
					pointerHotPoint = new CGPoint((float)HotX, (float)HotY);
				}

				// Calculate new position if valid x
				if (pointerFrame.X != float.MaxValue && cursorImageNoMask != null) 
				{
					// If the local cursor already sits where the master's does, only the hot point
					// change moves the frame. This keeps the image still relative to the local
					// pointer.
					pointerFrame = new CGRect(new CGPoint(pointerFrame.X - (priorPointerHotPoint.X - pointerHotPoint.X),
					                          pointerFrame.Y + (priorPointerHotPoint.Y - pointerHotPoint.Y)),
					                          new CGSize((float)cursorImageNoMask.Width, (float)cursorImageNoMask.Height));
				} 
				Debug.Log.WriteDebug(2097152ul, "UpdatePosition: Image update only [ NewPointerPosition: {0},{1} (view frame: {2},{3})", 
					NewPointerPosition.X, NewPointerPosition.Y, pointerFrame.X, pointerFrame.Y);
			}
		}

		/// <summary>
		/// Generate a layer of black shapes from a well formed cursor mask
		/// </summary>
		void GenerateBlackImage()
		{
			// Free old image
			if (blackImage != null) {
				blackImage.Dispose();
				blackImage = null;
			}
			if (cursorImageNoMask != null)
			{
				// Passing 0 for bytes per row lets Core Graphics choose the stride. The buffer is
				// sized exactly to the current cursor image.
				var blackContext = new CGBitmapContext(null, cursorImageNoMask.Width, cursorImageNoMask.Height, 
						8, 0, CGColorSpace.CreateDeviceRGB(), CGImageAlphaInfo.PremultipliedLast);	
				blackContext.SetFillColor(0, 0, 0, 1);	
				blackContext.FillRect(new CGRect(0, 0, cursorImageNoMask.Width, cursorImageNoMask.Height));
				blackImage = blackContext.ToImage();
				blackContext.Dispose();
			}
			
		}
	}
}
