using System;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    /// <summary>
    /// Create a mouse message event.
    /// </summary>
    class MouseMessage : IMessageStorage
    {
        /// <summary>
        /// Captures a mouse event so it can be replayed later through the current outbound handler.
        /// </summary>
        private MouseControl Event;
        private MouseKeyState Flags;
        private Int32 X;
        private Int32 Y;
        private Int32 WheelData;

        /// <summary>
        /// Initialization
        /// </summary>
        /// <param name="m">MouseControl event</param>
        /// <param name="f">MouseKeyState flags</param>
        /// <param name="x">x</param>
        /// <param name="y">y</param>
        /// <param name="w">Wheel delta</param>
        public MouseMessage(MouseControl m, MouseKeyState f, Int32 x, Int32 y, Int32 w)
        {
            Event = m;
            Flags = f;
            X = x;
            Y = y;
            WheelData = w;
        }

        /// <summary>
        /// Send the mouse message to the host.
        /// </summary>
        /// <param name="o">IOutboundHandler</param>
        public void SendMessage(IOutboundHandler o)
        {
            // Coordinates and wheel delta are passed as given; any narrowing happens in the
            // handler.
            o.SendMouseMessage(Event, Flags, X, Y, WheelData);
        }
    }
}
