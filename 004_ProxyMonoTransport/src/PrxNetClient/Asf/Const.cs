using System.Collections.Generic;

namespace Proxy.Mono.Transport.PrxNetClient.Asf
{
    /// <summary>
    /// ASF application names: a client application "c..." talks to its server twin "s...", and
    /// each writes one medium (the remote-control client its input, the host its screen; the
    /// clipboard applications each their side of the clipboard transfer).
    /// </summary>
    public static class Const
    {
        static readonly Dictionary<string, MediumType> media = new Dictionary<string, MediumType>
        {
            { "cRC2", MediumType.MEDIUM_INPUTCONTROL },
            { "sRC2", MediumType.MEDIUM_SCREENDISPLAY },
            { "cCLP", MediumType.MEDIUM_CLIPBOARDTRANSFER_CLIENT },
            { "sCLP", MediumType.MEDIUM_CLIPBOARDTRANSFER_SERVER },
        };

        public static string PeerAppFromLocalApp(string application)
        {
            if (string.IsNullOrEmpty(application))
                return application;
            char twin = application[0] == 'c' ? 's' : application[0] == 's' ? 'c' : application[0];
            return twin + application.Substring(1);
        }

        public static MediumType AppToMedium(string application)
        {
            MediumType medium;
            return application != null && media.TryGetValue(application, out medium) ? medium : MediumType.MEDIUM_NONE;
        }
    }
}
