namespace Proxy.Mono.Transport.PrxNetClient.NetSessionMgrDef
{
    using System;

    /// <summary>
    /// The low bits pick which devices are suppressed. Each bit shifted left by 16 marks that
    /// device's setting as valid. For example, KEYBOARD 0x1 pairs with KEYBOARD_VALID 0x10000.
    /// </summary>
    [Flags]
    public enum InputSuppression : uint
    {
        KEYBOARD = 0x00000001,
        MOUSE = 0x00000002,
        POINTER = 0x00000004,
        JOYSTICK = 0x00000008,
        GAMEPAD = 0x00000010,
        KEYPAD = 0x00000020,
        SYSTEM_CTL = 0x00000040,

        KEYBOARD_VALID = 0x00010000,
        MOUSE_VALID = 0x00020000,
        POINTER_VALID = 0x00040000,
        JOYSTICK_VALID = 0x00080000,
        GAMEPAD_VALID = 0x00100000,
        KEYPAD_VALID = 0x00200000,
        SYSTEM_CTL_VALID = 0x00400000,

        /// <summary>
        /// State bits the host reports, above the device and valid blocks; the client shows
        /// console input as suppressed only when both are set.
        /// </summary>
        SuppressionActive = 0x40000000,
        SuppressionActiveWithInput = 0x80000000,
    }
}
