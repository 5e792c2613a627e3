/*
 * Defines two flag sets for mouse input. MouseControl packs movement, down and up events for five
 * buttons, the wheel and absolute positioning into a ushort, and SF_BUTTONS masks all ten button
 * bits. MouseKeyState records which buttons and modifier keys are held, with NONE as zero.
 */
using System;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    [Flags]
    public enum MouseControl : ushort
    {
        SF_MOVEMENT = 0x0001,
        SF_B1_DOWN = 0x0002,
        SF_B1_UP = 0x0004,
        SF_B2_DOWN = 0x0008,
        SF_B2_UP = 0x0010,
        SF_B3_DOWN = 0x0020,
        SF_B3_UP = 0x0040,
        SF_B4_DOWN = 0x0080,
        SF_B4_UP = 0x0100,
        SF_B5_DOWN = 0x0200,
        SF_B5_UP = 0x0400,
        SF_WHEEL = 0x0800,
        SF_ABSOLUTE = 0x8000,
        SF_BUTTONS = SF_B1_DOWN | SF_B1_UP |
                  SF_B2_DOWN | SF_B2_UP |
                  SF_B3_DOWN | SF_B3_UP |
                  SF_B4_DOWN | SF_B4_UP |
                  SF_B5_DOWN | SF_B5_UP
    }

    [Flags]
    public enum MouseKeyState
    {
        NONE = 0x0000,
        MK_LBUTTON = 0x0001,
        MK_RBUTTON = 0x0002,
        MK_SHIFT = 0x0004,
        MK_CONTROL = 0x0008,
        MK_MBUTTON = 0x0010,
        MK_XBUTTON1 = 0x0020,
        MK_XBUTTON2 = 0x0040
    }
}
