/*
 * Controls the main window: once the nib has loaded, it connects two table views to the objects
 * that serve as both their data source and delegate, and it removes the manual-entry tab unless a
 * setting enables it. Deletion reaches those objects in three ways: the delete: menu action, the
 * Delete key, and DeleteRecentItem, which uses the clicked row. The save action turns the
 * manual-entry fields into a session request and shows any exception message in a modal alert.
 */
using System;
using System.Linq;
using Foundation;
using AppKit;
using ObjCRuntime;
using Proxy.Mono.Master.CommonMaster;

namespace Proxy.Mono.Mac.Master
{
	public partial class MainWindowController : NSWindowController
	{
		/// <summary>
		/// Only assigned in AwakeFromNib, so the delete paths depend on the nib having loaded
		/// first.
		/// </summary>
		RecentHostsViewDataSource recentHostsViewDataSource;
		RecentRecordingsViewDataSource recentRecordingsViewDataSource;
        
        #region Constructors

        // Called when created from unmanaged code
        public MainWindowController (NativeHandle handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public MainWindowController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		// Call to load from the XIB/NIB file
		public MainWindowController () : base ("MainWindow")
		{
			Initialize ();
		}
		
		// Shared initialization code
		void Initialize ()
		{
		}
		#endregion

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			// Outlets are only connected by the time AwakeFromNib runs, which is why this setup is
			// not in Initialize.
			recentHostsViewDataSource = new RecentHostsViewDataSource ( RecentHostsTableView );
			// The tables reach these objects only through weak properties, so the fields above
			// keep them referenced.
			RecentHostsTableView.WeakDelegate = recentHostsViewDataSource;
			RecentHostsTableView.WeakDataSource = recentHostsViewDataSource;

			recentRecordingsViewDataSource = new RecentRecordingsViewDataSource ( RecentRecordingsTableView );
			RecentRecordingsTableView.WeakDelegate = recentRecordingsViewDataSource;
			RecentRecordingsTableView.WeakDataSource = recentRecordingsViewDataSource;

			if (!GeneralSettings.Instance.EnableManualEntryTab) {
				ManualEntryTab.TabView.Remove(ManualEntryTab);
			}
		}

        private void OnRemoteControlSessionConnectionClosed(RemoteControlSessionInfo SessionInfo)
        {
            InvokeOnMainThread(() =>
            {

            });
            
        }

		//strongly typed window accessor
		public new MainWindow Window {
			get {
				return (MainWindow)base.Window;
			}
		}

		[Export ("validateMenuItem:")]
		public bool ValidateMenuItem(NSMenuItem Item)
        {
			// Only delete: is gated; every other action stays enabled. Delete is enabled when
			// either table has a selected row.
			if (Item.Action is not null && Item.Action.Name == "delete:") {
				if (RecentRecordingsTableView.SelectedRowCount > 0 ||
				    RecentHostsTableView.SelectedRowCount > 0) {
					return true;
				}
				return false;
			}
			return true;
        }

		public override void KeyDown(NSEvent theEvent)
		{
			// Delete Key Pressed
			if (theEvent.KeyCode == (ushort)KeyMapper.AppleVirtualKey.kVK_Delete) {
				// Returning here keeps the Delete key from being passed on to base handling.
				delete(this);
				return;
			}
			base.KeyDown(theEvent);
		}

		partial void delete(NSObject sender)
		{
                // SelectedRow is -1 with no selection. The hosts table is checked first, so if
                // both tables have a selection, only the host row is deleted.
                if (RecentHostsTableView.SelectedRow != -1)
                {
                    recentHostsViewDataSource.DeleteItem((int)RecentHostsTableView.SelectedRow);
                }
                else if (RecentRecordingsTableView.SelectedRow != -1)
                {
                    recentRecordingsViewDataSource.DeleteItem((int) RecentRecordingsTableView.SelectedRow);
                }
        }

		partial void DeleteRecentItem(NSObject sender)
		{
			// ClickedRow is the row the user clicked, which may differ from the selected row.
			if (RecentHostsTableView.ClickedRow != -1)
			{
				recentHostsViewDataSource.DeleteItem((int)RecentHostsTableView.ClickedRow);
			}
			else if (RecentRecordingsTableView.ClickedRow != -1)
			{
				recentRecordingsViewDataSource.DeleteItem((int) RecentRecordingsTableView.ClickedRow);
			}
		}

		partial void SaveAction(NSObject sender)
		{
			var GatewayAddress = GatewayAddressEntry.StringValue;
			var GatewayPort = GatewayPortEntry.IntValue;
			var ItemType = RemoteControlSessionInfo.ItemTypeEnum.Room;
			var ItemId = ItemIdEntry.StringValue;
			var HostName = HostNameEntry.StringValue;

			// Only segment 1 means Person; any other segment, or none, leaves Room.
			if (ItemTypeEntry.SelectedSegment == 1)
			{
				ItemType = RemoteControlSessionInfo.ItemTypeEnum.Person;
			}

			var stringProtocolEntry = "unknown";
			// Segments 0 to 3 map to WS, WSS, TCP and SSL; any other index passes "unknown".
			if (GatewayProtocolEntry.SelectedSegment == 0)
			{
				stringProtocolEntry = "WS";
			}
			else if (GatewayProtocolEntry.SelectedSegment == 1)
			{
				stringProtocolEntry = "WSS";
			}
			else if (GatewayProtocolEntry.SelectedSegment == 2)
			{
				stringProtocolEntry = "TCP";
			}
			else if (GatewayProtocolEntry.SelectedSegment == 3)
			{
				stringProtocolEntry = "SSL";
			}

			try
			{
				// The return value is not used; any exception it throws is shown only as an alert.
				RemoteControlSessionManager.Instance.CreateOrFind(
					stringProtocolEntry, GatewayAddress,
					GatewayPort, ItemType, ItemId, HostName
				);
			}
			catch (Exception e)
			{
				NSAlert alert = new NSAlert() { MessageText = e.Message };
				alert.RunModal();
			}
		}
	}
}
