/*
 * Outbound input contract: a handler takes a BinaryWriter in Init and sends mouse and keyboard
 * messages, and a stored message replays itself through such a handler.
 */
using System.IO;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    public interface IOutboundHandler
    {
        void Init(BinaryWriter wr);
        void SendMouseMessage(MouseControl control, MouseKeyState buttons, int x, int y, int wheelDelta);
        void SendKeyboardMessage(byte virtualKey, uint repetitionCount, bool keyUp, ushort scanCode);
    }

    internal interface IMessageStorage
    {
        void SendMessage(IOutboundHandler sender);
    }
}
