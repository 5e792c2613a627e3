/*
 * Lets code react when the user starts and stops dragging a slider. The cell hooks AppKit's
 * mouse-tracking callbacks and forwards each one to its control view, which raises a plain .NET
 * event for subscribers.
 */
using System;
using AppKit;
using Foundation;
using CoreGraphics;
using ObjCRuntime;

namespace Proxy.Mono.Mac.Master;

[Register("TrackableNSSlider")]
public class TrackableNSSlider : NSSlider
{
	public event EventHandler StartedTracking;
	public event EventHandler StoppedTracking;
	
	public TrackableNSSlider(NativeHandle Handle) : base(Handle)
	{
	}
	
	public void NotifyStartedTracking()
	{
		StartedTracking?.Invoke(this, new EventArgs());
	}

	public void NotifyStoppedTracking()
	{
		StoppedTracking?.Invoke(this, new EventArgs());
	}
}

[Register("TrackableNSSliderCell")]
public class TrackableNSCell : NSSliderCell
{
	public TrackableNSCell(NativeHandle Handle) : base(Handle)
	{
	}
	
	public override bool StartTracking(CGPoint startPoint, NSView inView)
	{
		// The base result is kept so that the event fires after AppKit has begun tracking, while
		// the caller still gets AppKit's answer.
		bool RetVal = base.StartTracking(startPoint, inView);

		NotifyStartedTracking();

		return RetVal;
	}

	public override void StopTracking(CGPoint lastPoint, CGPoint stopPoint, NSView inView, bool mouseIsUp)
	{
		base.StopTracking(lastPoint, stopPoint, inView, mouseIsUp);

		NotifyStoppedTracking();
	}
	
	void NotifyStartedTracking()
	{
		// The type check is exact, so a control view that is a subclass of TrackableNSSlider gets
		// no events.
		if(ControlView.GetType() == typeof(TrackableNSSlider))
		{
			(ControlView as TrackableNSSlider)?.NotifyStartedTracking();
		}
	}

	void NotifyStoppedTracking()
	{
		if(ControlView.GetType() == typeof(TrackableNSSlider))
		{
			(ControlView as TrackableNSSlider)?.NotifyStoppedTracking();
		}
	}
}
