/*
 * Key description whose Modifiers hold nested KeyInfo values and stay null unless assigned.
 */
namespace Proxy.Mono.Mac.Master
{
    public struct KeyInfo
    {
        public int ScanCode;
        public int WinKeyCode;
        public KeyInfo[] Modifiers;
    }
}
