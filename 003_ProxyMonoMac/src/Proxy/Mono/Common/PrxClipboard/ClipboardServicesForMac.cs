/*
 * Watches the local pasteboard for changes and connects it to a clipboard message server. Once
 * events are enabled, a background loop polls the pasteboard change count every 500 ms and raises
 * ContentsChanged whenever it differs from the stored count. CaptureLocalClipboard caches the
 * local contents into a new data object. GetClientClipboard fetches remote formats, places them
 * for delayed rendering and records the resulting change count, so this write is not reported as a
 * local change.
 */
using AppKit;
using Foundation;
using System;
using System.Threading.Tasks;
using Proxy.Mono.Common;
using Proxy.Mono.Common.PrxDataObject;
using Proxy.Mono.Transport.MsgServer;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Common.PrxClipboard
{
	public class ClipboardServicesForMac: ClipboardServices
	{
		public event OnContentsChanged ContentsChanged;

		PrxCriticalSection	critsec_ = new PrxCriticalSection();
		/// <summary>
		/// Last pasteboard change count seen; each poll compares against it, so it is reset when
		/// polling starts and when this object writes the pasteboard.
		/// </summary>
		nint				changeCount_ = 0;
		bool				enableEvents_ = false;
		bool				settingClipboardContents_ = false;

		InstanceLogger? instanceLogger;
		InstanceLogger Log => instanceLogger ?? (instanceLogger = new InstanceLogger(Debug.Log, this));

		public ClipboardServicesForMac ()
		{
			changeCount_ = ProxyDataObjectForMac.GetChangeCount();
		}

		public void EnableContentsChangedEvents(bool enable)
		{
			bool startTimer = false;

			using (new SimpleLock(ref critsec_, true))
			{
				if (enable)
				{
					if (!enableEvents_)
					{
						enableEvents_ = true;
						// Only the disabled-to-enabled transition starts a loop, so repeated
						// enable calls do not spawn extra polling tasks.
						startTimer = true;

						// Resynchronizes so that changes made while events were off are not
						// reported on the first poll.
						changeCount_ = ProxyDataObjectForMac.GetChangeCount();
					}
				}
				else
				{
					enableEvents_ = false;
				}
			}

			if (startTimer)
			{
				StartTimer();
			}
		}

		void StartTimer ()
		{
			Task.Factory.StartNew( () => { RunTimer(); });
		}

		async Task RunTimer ()
		{
			// After events are disabled, the loop exits at its next check, up to one 500 ms delay
			// later.
			while (enableEvents_)
			{
				CheckChangeCount();

				await Task.Delay(500).ConfigureAwait(false);
			}
		}

		void CheckChangeCount ()
		{
			if (!settingClipboardContents_)
			{
				nint changeCount = ProxyDataObjectForMac.GetChangeCount();

				if (changeCount != changeCount_)
				{
					changeCount_ = changeCount;

					if (ContentsChanged != null)
					{
						Log.WriteInfo(0x80000000UL, "ClipboardServicesForMac detected local change");

						ContentsChanged();
					}
				}
			}
		}

		public async Task<ProxyDataObject> CaptureLocalClipboard ()
		{
			Log.WriteInfo(0x80000000UL, $"CaptureLocalClipboard cacheing local contents");

			ProxyDataObjectForMac macobj = new ProxyDataObjectForMac();
			await macobj.CacheClipboard().ConfigureAwait(false);

			return macobj;
		}

		public async Task<int> GetClientClipboard (ClipboardMessageServer messageServer)
		{
			Log.WriteInfo(0x80000000UL, $"GetClientClipboard about to retrieve remote formats");

			ProxyDataObjectForMac macobj = new ProxyDataObjectForMac();
			await macobj.DelayRenderDataset(messageServer).ConfigureAwait(false);

			// While this is set, polls skip the comparison, so the write below is not mistaken for
			// a local change.
			settingClipboardContents_ = true;

			changeCount_ = macobj.DelayRenderDataObject();

			settingClipboardContents_ = false;

			messageServer.DataObject = macobj;
			messageServer.DataObjectUsesMessageServer = true;

			return 0;
		}

		public int StopClipboard ()
		{
			return 0;
		}
	}
}
