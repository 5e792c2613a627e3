using System;
using System.IO;

using Proxy.Mono.ClientSDK.PrxRC;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    /// <summary>
    /// Deconstructs SendMouseMessage and SendKeyMessage into messages
    /// and sends them to the host.
    /// </summary>
    class OutboundHandlerDOS : IOutboundHandler
    {
        public void Init(BinaryWriter w)
        {

        }

        public void SendMouseMessage(MouseControl e, MouseKeyState s, int x, int y, int d)
        {

        }

        public void SendKeyboardMessage(byte v, UInt32 r, bool k, UInt16 s)
        {

        }
    }
}
