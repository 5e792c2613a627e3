using System;
using WebKit;
using Foundation;
using AppKit;
using CoreAnimation;
using Proxy.Mono.Master.CommonMaster;
using System.Linq;
using static ProxyPort.SshfsCom.ConstantsSshfsCom;
using static ProxyPort.ClipboardCom.ConstantsClipboardCom;
using static ProxyPort.GraphicsCommon.ConstantsGraphicsCommon;
#if BYTEBEAMER
using Collections.Pooled;

#else
using System.Collections.Concurrent;
#endif
using ProxyPort.NetSecurity;

namespace Proxy.Mono.Mac.Master
{
    [Register("RemoteControlConnectionWindowController")]
    public partial class RemoteControlConnectionWindowController : NSWindowController, IRemoteControlScreenContainer, IProxyGraphicsContainer
    {
        #region Constructors

        // Called when created from unmanaged code
        public RemoteControlConnectionWindowController(IntPtr handle) : base(handle)
        {
            Initialize();
        }
        [Export("initWithCoder:")]
        public RemoteControlConnectionWindowController(NSCoder coder) : base(coder)
        {
            Initialize();
        }

        // Call to load from the XIB/NIB file
        public RemoteControlConnectionWindowController() : base("RemoteControlConnectionWindow")
        {
            Initialize ();
        }

        #endregion

        //strongly typed window accessor
        public new RemoteControlConnectionWindow Window
		{
			get
			{
				return (RemoteControlConnectionWindow)base.Window;
			}
		}
	}
}
