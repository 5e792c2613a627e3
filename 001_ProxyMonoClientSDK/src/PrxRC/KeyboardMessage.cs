namespace Proxy.Mono.ClientSDK.PrxRC
{
    /// <summary>
    /// Create a KeyboardMessage
    /// </summary>
    class KeyboardMessage : IMessageStorage
    {
        /// <summary>
        /// Captures a key event so it can be replayed later through whichever outbound handler is
        /// current.
        /// </summary>
        private byte WinVirtualKeyCode;
        private uint RepetitionCount;
        private bool KeyUp;
        private ushort ScanCode;

        /// <summary>
        /// Initialization
        /// </summary>
        /// <param name="virtualKey">Virtual Key Code</param>
        /// <param name="repetitionCount">Repetition count</param>
        /// <param name="keyUp">True if key up, otherwise false</param>
        /// <param name="scanCode">Scan Code</param>
        public KeyboardMessage(byte virtualKey, uint repetitionCount, bool keyUp, ushort scanCode)
        {
            WinVirtualKeyCode = virtualKey;
            RepetitionCount = repetitionCount;
            KeyUp = keyUp;
            ScanCode = scanCode;
        }

        /// <summary>
        /// Send the message to the host.
        /// </summary>
        /// <param name="o">IOutboundHandler</param>
        public void SendMessage(IOutboundHandler o)
        {
            // The outbound handler decides the wire format, and may ignore the repetition count.
            o.SendKeyboardMessage(WinVirtualKeyCode, RepetitionCount, KeyUp, ScanCode);
        }
    }
}
