/*
 * Shows a preferences window whose controls mirror the shared GeneralSettings singleton and write
 * each change straight back to it as the user acts. AwakeFromNib sends the close button to
 * WindowCloseViaButton and then fills the controls from the settings. RunModal seeds the exported
 * recent-items value and starts a modal session, which WindowCloseViaButton ends before closing
 * the window. Blanking the host screen forces the input-suppression checkbox on and disables it,
 * and both PopulateControls and the blank-screen handler apply this rule, so they must be kept in
 * step.
 */
using System;
using AppKit;
using Foundation;
using ObjCRuntime;
using Proxy.Mono.Master.CommonMaster;

namespace Proxy.Mono.Mac.Master {

    [Register("PreferencesWindowController")]
    public class PreferencesWindowController : NSWindowController {

        #region Private Instance Fields

        /// <summary>
        /// Standard close button taken from the window in AwakeFromNib and retargeted at this
        /// controller.
        /// </summary>
        NSButton windowCloseButton;

        #endregion

        #region Constructors

        // Called when created from unmanaged code
        public PreferencesWindowController (NativeHandle handle) : base (handle) => Initialize();

        // Called when created directly from a XIB file
        [Export ("initWithCoder:")]
        public PreferencesWindowController (NSCoder coder) : base (coder) => Initialize();

        // Call to load from the XIB/NIB file
        public PreferencesWindowController () : base ("PreferencesWindow") => Initialize();

        // Shared initialization code
        void Initialize () {}
        #endregion

        #region Public Instance Properties

        //strongly typed window accessor
        public PreferencesWindow Window {

            get {
                // A direct cast, so a window of another class in the nib throws
                // InvalidCastException instead of yielding null.
                return (PreferencesWindow)base.Window;
            }
        }

        #endregion

        #region Override Methods

        public override void AwakeFromNib () {

            base.AwakeFromNib ();

            // Get reference to window close button
            windowCloseButton = Window.StandardWindowButton (NSWindowButton.CloseButton);
            // With a new action and target, a click runs WindowCloseViaButton, so the modal
            // session from RunModal is stopped before the window closes.
            windowCloseButton.Action = new ObjCRuntime.Selector ("WindowCloseViaButton");
            windowCloseButton.Target = this;

            // Runs after the base AwakeFromNib, once the outlets used by PopulateControls are
            // connected.
            PopulateControls();
        }
        void PopulateControls() {

            // Set UI elements
            BlankHostScreenEntry.State = GeneralSettings.Instance.BlankHostScreen ? NSCellStateValue.On : NSCellStateValue.Off;
            // Shows the OR of both settings, so with BlankHostScreen true and
            // SuppressHostConsoleInput false the box reads On while the stored value stays false.
            SuppressHostInputEntry.State = (GeneralSettings.Instance.BlankHostScreen || GeneralSettings.Instance.SuppressHostConsoleInput) ?
                NSCellStateValue.On : NSCellStateValue.Off;
            // Disabled while blanking is on, so the forced On state cannot be unchecked.
            SuppressHostInputEntry.Enabled = !GeneralSettings.Instance.BlankHostScreen;
            RequestManageEffectsEntry.State = GeneralSettings.Instance.ManageVisualEffects ? NSCellStateValue.On : NSCellStateValue.Off;
            // Segment 1 stands for FitContentToWindow and any other mode shows as segment 0;
            // WindowFitModeEntryChanged maps the indexes back the same way.
            WindowFitModeEntry.SelectedSegment = (GeneralSettings.Instance.FitMode == GeneralSettings.FitModeType.FitContentToWindow) ? 1 : 0;
            EnableAutoShareClipboardEntry.State = GeneralSettings.Instance.EnableAutoShareClipboard ? NSCellStateValue.On : NSCellStateValue.Off;
        }
        #endregion

        #region Private Instance Properties

        [Outlet]
        NSButton BlankHostScreenEntry { get; set; }

        [Outlet]
        NSButton EnableAutoShareClipboardEntry { get; set; }

        [Outlet]
        NSTextField MaxItemsEntry { get; set; }

        [Outlet]
        NSButton RequestManageEffectsEntry { get; set; }

        [Outlet]
        NSButton SuppressHostInputEntry { get; set; }

        [Outlet]
        NSSegmentedControl WindowFitModeEntry { get; set; }

        /// <summary>
        /// Exported to Objective-C under this name so it can be read and set through key-value
        /// coding; RunModal loads it from MaximumListSize and both max-items handlers copy it back.
        /// </summary>
        [Export ("MaxRecentItems")]
        int MaxRecentItems { get; set; }

        #endregion

        #region Private Instance Methods

        [Action ("BlankHostScreenEntryChanged:")]
        void BlankHostScreenEntryChanged (NSObject sender) {
            // Stores the checkbox state first, so the recomputed suppression state below reads the
            // new value.
            GeneralSettings.Instance.BlankHostScreen = BlankHostScreenEntry.State == NSCellStateValue.On;
            //If host screen is blank we want to also suppress input from host input devices!
            SuppressHostInputEntry.State = (GeneralSettings.Instance.BlankHostScreen || GeneralSettings.Instance.SuppressHostConsoleInput) ?
                NSCellStateValue.On : NSCellStateValue.Off;
            SuppressHostInputEntry.Enabled = !GeneralSettings.Instance.BlankHostScreen;
        }
        [Action ("EnableAutoShareClipboardChanged:")]
        void EnableAutoShareClipboardChanged (NSObject sender) {
            // Writes the checkbox state to the setting on every click.
            GeneralSettings.Instance.EnableAutoShareClipboard = EnableAutoShareClipboardEntry.State == NSCellStateValue.On;
        }
        [Action ("MaxItemsEntryChanged:")]
        void MaxItemsEntryChanged (NSObject sender) {

            // Copies the exported value rather than reading MaxItemsEntry directly.
            GeneralSettings.Instance.MaximumListSize = MaxRecentItems;
        }
        [Action ("MaxItemsStepperChanged:")]
        void MaxItemsStepperChanged (NSObject sender) {

            // Same copy as MaxItemsEntryChanged, run when the stepper is the control that changed.
            GeneralSettings.Instance.MaximumListSize = MaxRecentItems;
        }
        [Action ("RequestManageEffectsEntryChanged:")]
        void RequestManageEffectsEntryChanged (NSObject sender) {
            // Stores whether the visual-effects checkbox is on.
            GeneralSettings.Instance.ManageVisualEffects = RequestManageEffectsEntry.State == NSCellStateValue.On;
        }
        [Action ("SuppressHostInputEntryChanged:")]
        void SuppressHostInputEntryChanged (NSObject sender) {
            // Reached only while the checkbox is enabled, meaning BlankHostScreen is off.
            GeneralSettings.Instance.SuppressHostConsoleInput = SuppressHostInputEntry.State == NSCellStateValue.On;
        }
        [Action ("WindowFitModeEntryChanged:")]
        void WindowFitModeEntryChanged (NSObject sender) {
            // Segment 0 gives NoScaling; any other index, such as 1, gives FitContentToWindow.
            GeneralSettings.Instance.FitMode = (WindowFitModeEntry.SelectedSegment == 0) ?
                GeneralSettings.FitModeType.NoScaling : GeneralSettings.FitModeType.FitContentToWindow;
        }

        /// <summary>
        /// Disposes each outlet that is set and clears its reference; MaxRecentItems is a plain
        /// property and is not touched.
        /// </summary>
        void ReleaseDesignerOutlets () {

            if (BlankHostScreenEntry != null) {
                BlankHostScreenEntry.Dispose ();
                BlankHostScreenEntry = null;
            }
            if (EnableAutoShareClipboardEntry != null) {
                EnableAutoShareClipboardEntry.Dispose();
                EnableAutoShareClipboardEntry = null;
            }
            if (MaxItemsEntry != null) {
                MaxItemsEntry.Dispose ();
                MaxItemsEntry = null;
            }
            if (RequestManageEffectsEntry != null) {
                RequestManageEffectsEntry.Dispose ();
                RequestManageEffectsEntry = null;
            }
            if (SuppressHostInputEntry != null) {
                SuppressHostInputEntry.Dispose ();
                SuppressHostInputEntry = null;
            }
            if (WindowFitModeEntry != null) {
                WindowFitModeEntry.Dispose ();
                WindowFitModeEntry = null;
            }
        }
        #endregion

        #region Public Instance Methods

        public void RunModal () {

            // Loaded before the window is shown, so controls reading MaxRecentItems start from the
            // stored size.
            MaxRecentItems = GeneralSettings.Instance.MaximumListSize;

            // Display window as model panel
            NSApplication.SharedApplication.RunModalForWindow (Window);
        }
        // Handle window closing due to close button press
        [Export ("WindowCloseViaButton")]
        public void WindowCloseViaButton () {

            // Ends the session started by RunModalForWindow in RunModal, so that call returns.
            NSApplication.SharedApplication.StopModal ();

            // Close window
            this.Close ();
        }
        #endregion
    }
}
