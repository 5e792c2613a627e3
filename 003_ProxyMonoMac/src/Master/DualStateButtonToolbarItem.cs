/*
 * Turns a toolbar item into a toggle that swaps its image between two states on each click while
 * still running an action supplied by the caller. The constructor points the native action and
 * target at the item's own exported method. The overridden Action and Target properties only store
 * the caller's pair and leave the native ones alone. A click runs InternalAction, which flips
 * State and so swaps the shown image, and then performs the stored selector on the stored target.
 */
using System;
using AppKit;
using Foundation;
using ObjCRuntime;

namespace Proxy.Mono.Mac.Master;

[Register("DualStateButtonToolbarItem")]
public class DualStateButtonToolbarItem : NSToolbarItem
{
    NSImage selectedStateImage = null;
    NSImage unselectedStateImage = null;
    Selector externalAction = null;
    NSObject externalTarget = null;
    bool currentState = false;
    
    public DualStateButtonToolbarItem(NativeHandle Handle) : base(Handle)
    {
        // Set the general internal target and action variables 
        // so that the state switch is properly handled.
        base.Action = new Selector("DualStateButtonToolbarItemInternalAction");
        // These are assigned through base so that the overrides below, which only hold the
        // external pair, are bypassed.
        base.Target = this;
    }
    
    public override Selector Action
    {
        get
        {
            return externalAction;
        }
        set
        {
            externalAction = value;
        }
    }
    
    public override NSObject Target
    {
        get
        {
            return externalTarget;
        }
        set
        {
            externalTarget = value;
        }
    }

    public override NSImage Image
    {
        get
        {
            return base.Image;
        }
        set
        {
            base.Image = value;
      
            // Setting Image resets both state images to the same picture, so call SetImageForState
            // afterwards to give the two states different images.
            selectedStateImage = value;
            unselectedStateImage = value;
        }
    }
    	 
    public bool State
    {
        get
        {
            return currentState;
        }
        set
        {
            if(value)
            {
                base.Image = selectedStateImage;
            }
            else
            {
                base.Image = unselectedStateImage;
            }
            
            currentState = value;
        }
    }
    
    public void SetImageForState(bool SelectedState, NSImage Image)
    {
        if(SelectedState)
        {
            selectedStateImage = Image;
        }
        else
        {
            unselectedStateImage = Image;
        }
        
        if(currentState)
        {
            base.Image = selectedStateImage;
        }
        else
        {
            base.Image = unselectedStateImage;
        }
    }
    
    // This is called every time the toolbar is redrawn,
    // and we want to make sure we don't
	// re-enable it if the controller disables it
    public override void Validate()
    {
    }
    
    [Export("DualStateButtonToolbarItemInternalAction")]
    public void InternalAction()
    {
        if(Enabled)
        {
            State = !State;
            
            if(externalTarget != null && externalAction != null)
            {
                // This runs after the flip, so the target already sees the new State.
                externalTarget.PerformSelector(externalAction, null, 0);
            }
        }
    }
}
