/*
 * Translates macOS keyboard input into Windows key identifiers. An Apple key code becomes a
 * KeyInfo holding a Windows virtual-key code and a scan code. A typed ASCII character becomes the
 * Apple key that produces it, plus a shift flag. A change between two AppKit modifier masks
 * becomes lists of modifier keys that went up and down. The three lookup tables are built once per
 * instance by InitTable, called from the constructor, and the other methods only read them
 * afterwards. GetModifierKeys passes each changed modifier through AddKeyToUpDownList into
 * GetKeyInfoForAppleKeyCode, which queries both dictionaries, and unmapped input comes back as -1
 * codes or a 0xFFFF key instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using Proxy.Mono.Mac.Master;
using AppKit;
namespace Proxy.Mono.Mac.Master
{
    /// <summary>
    /// Every lookup reads the tables that InitTable fills in the constructor, so an instance can be
    /// used as soon as it exists. The public entry points are the two GetKeyInfoForAppleKeyCode
    /// overloads, GetAppleKeyCodeForChar and GetModifierKeys, plus the static byte helpers and the
    /// static NumPadKeys array.
    /// </summary>
    public class KeyMapper
    {
        /// <summary>
        /// Maps an Apple key to a Windows virtual-key code. Left and right modifiers share one
        /// value here: kVK_Shift and kVK_RightShift both give 0x10, and Option and RightOption both
        /// give 0x12. Only the scan code tells the two sides apart.
        /// </summary>
        Dictionary<AppleVirtualKey, int> appleToWindowsVirtualKeyCodes;
        /// <summary>
        /// Maps an Apple key to a Windows scan code. Values above 0xFF carry 0x100 on top of a
        /// one-byte code, as with keypad Enter 0x11C against Return 0x1C, and LoByte and HiByte
        /// split 0x11C into 0x1C and 0x01.
        /// </summary>
        Dictionary<AppleVirtualKey, int> appleToWindowsScanCodes;
        /// <summary>
        /// Indexed directly by ASCII code 0x00 to 0x7F, so it must keep exactly 128 entries in code
        /// order. The position in the array decides which entry a character gets; the Char field of
        /// the entry does not.
        /// </summary>
        CharToAppleVirtualKey[] charToAppleVirtualKeyCodes;

        /// <summary>
        /// Keeps the low 8 bits of a 16-bit value by masking with 0xff: 0x0141 gives 0x41.
        /// </summary>
        public static byte LoByte(UInt16 value) => (byte)(value & 0xff);
        /// <summary>
        /// Keeps the high 8 bits by shifting right 8: 0x0141 gives 0x01, the byte where
        /// KEYEVENTF_SHIFT (0x0100) sits.
        /// </summary>
        public static byte HiByte(UInt16 value) => (byte)(value >> 8);

        /// <summary>
        /// Fills all three tables before the instance is returned. Every lookup method depends on
        /// this having run, since the fields are otherwise null.
        /// </summary>
        public KeyMapper()
        {
            InitTable();
        }

        /// <summary>
        /// Looks the code up in both dictionaries independently, so either field can be -1 on its
        /// own, and each miss writes its own warning. Example: kVK_ANSI_A (0x00) gives WinKeyCode
        /// 0x41 and ScanCode 0x1E, while an undefined code such as 0xFFFF gives -1 for both and two
        /// warnings.
        /// </summary>
        public KeyInfo GetKeyInfoForAppleKeyCode(int keyCode)
        {
            return new KeyInfo()
            {
                WinKeyCode = ConvertAppleKeyCodeToWindowsVirtualKeyCode(keyCode),
                ScanCode = ConvertAppleKeyCodeToWindowsScanCode(keyCode),
            };
        }

        /// <summary>
        /// Typed overload that casts the enum back to its int value, so Prx_ keys such as
        /// Prx_RightCommand (0xFF01) pass through unchanged and find their own table entries.
        /// </summary>
        public KeyInfo GetKeyInfoForAppleKeyCode(AppleVirtualKey key)
        {
            return GetKeyInfoForAppleKeyCode((int)key); 
        }

        /// <summary>
        /// Returns the Apple key that types the character, paired with a flag word. The flag is 2
        /// (AppleShiftKeyState.shiftKey) when Shift must be held and 0 otherwise. Example: '?'
        /// gives (kVK_ANSI_Slash, 2), 'a' gives (kVK_ANSI_A, 0) and 'A' gives (kVK_ANSI_A, 2).
        /// </summary>
        public Tuple<AppleVirtualKey, UInt16> GetAppleKeyCodeForChar(char key)
        {
            // UTF-8 keeps characters up to 0x7F as one identical byte and starts every longer
            // sequence with a byte of 0x80 or more, so the first byte alone separates ASCII from
            // everything else.
            byte[] keyBytes = Encoding.UTF8.GetBytes(new char[] { key });

            // A first byte below 128 is a valid index into the 128-entry table, so no range
            // exception is possible here. Control characters other than Tab and Return still come
            // back with the 0xFFFF key, taken from the table itself.
            if ((keyBytes.Length > 0) && (keyBytes[0] < 128))
                return new Tuple<AppleVirtualKey, ushort>(charToAppleVirtualKeyCodes[keyBytes[0]].Key, charToAppleVirtualKeyCodes[keyBytes[0]].Flags);

            // Non-ASCII input gets key 0xFFFF, which matches no enum member and no dictionary key,
            // with flags 0. Passing this key on to GetKeyInfoForAppleKeyCode yields -1 for both
            // codes.
            return new Tuple<AppleVirtualKey, UInt16>((KeyMapper.AppleVirtualKey) 0xFFFF, 0);
        }


        /// <summary>
        /// Compares the previous and current AppKit modifier masks and reports each modifier whose
        /// bit changed. The order is Shift, Option, Command, Control, then Fn, with the right side
        /// checked before the left. Both lists are new on every call and empty when nothing
        /// changed. The caller must keep the last mask and pass it back as oldModifierKeys on the
        /// next call, or changes will be reported twice or missed.
        /// </summary>
        public void GetModifierKeys(NSEventModifierMask oldModifierKeys, NSEventModifierMask newModifierKeys, out List<KeyInfo> up, out List<KeyInfo> down)
        {
            bool isKeyUp;
            // Set once a side-specific bit has changed, so the generic mask check that follows
            // does not report the same press a second time. It is reset before each modifier
            // group.
            bool doneLeftRight = false;
            // Both lists are created before any check, so both out parameters are non-null even
            // when no modifier changed.
            down = new List<KeyInfo>();
            up = new List<KeyInfo>();

            // Left or Right Shift key
            if (CheckKeyChange(oldModifierKeys, newModifierKeys, DeviceDependentModifiers.RightShift, out isKeyUp))
            {
                doneLeftRight = true;
                // A right-side change maps to kVK_RightShift. Its scan code 0x36 differs from the
                // left key's 0x2A, while both share virtual key 0x10.
                AddKeyToUpDownList(AppleVirtualKey.kVK_RightShift, isKeyUp, ref up, ref down);
                // Only the Shift branches log; the other modifiers are reported without a log
                // line.
                Debug.Log.WriteInfo("MODKEY right-shift {0}", isKeyUp ? "UP" : "DOWN");
            }

            // Checked independently of the right side, so if both Shift bits change in one event
            // both keys are reported, the right one first in its list.
            if (CheckKeyChange(oldModifierKeys, newModifierKeys, DeviceDependentModifiers.LeftShift, out isKeyUp))
            {
                doneLeftRight = true;
                AddKeyToUpDownList(AppleVirtualKey.kVK_Shift, isKeyUp, ref up, ref down);
                Debug.Log.WriteInfo("MODKEY left-shift {0}", isKeyUp ? "UP" : "DOWN");
            }

            // Only reached when neither side bit changed, which covers masks that carry the
            // generic Shift bit without device bits. Example: old 0 and new ShiftKeyMask alone
            // gives one kVK_Shift down. If LeftShift is also newly set, the left branch reports it
            // and this branch is skipped.
            if (!doneLeftRight && CheckKeyChange(oldModifierKeys, newModifierKeys, NSEventModifierMask.ShiftKeyMask, out isKeyUp)) // generic
            {
                AddKeyToUpDownList(AppleVirtualKey.kVK_Shift, isKeyUp, ref up, ref down);
                Debug.Log.WriteInfo("MODKEY generic-shift {0}", isKeyUp ? "UP" : "DOWN");
            }

            // Left or Right Option key
            doneLeftRight = false;
            // Same three steps as Shift: right side, then left side, then the generic
            // AlternateKeyMask only if neither side changed. Right Option maps to scan code 0x138
            // and left Option to 0x38, both with virtual key 0x12.
            if (CheckKeyChange(oldModifierKeys, newModifierKeys, DeviceDependentModifiers.RightOption, out isKeyUp))
            {
                doneLeftRight = true;
                AddKeyToUpDownList(AppleVirtualKey.kVK_RightOption, isKeyUp, ref up, ref down);
            }

            if (CheckKeyChange(oldModifierKeys, newModifierKeys, DeviceDependentModifiers.LeftOption, out isKeyUp))
            {
                doneLeftRight = true;
                AddKeyToUpDownList(AppleVirtualKey.kVK_Option, isKeyUp, ref up, ref down);
            }

            if (!doneLeftRight && CheckKeyChange(oldModifierKeys, newModifierKeys, NSEventModifierMask.AlternateKeyMask, out isKeyUp))
            {
                AddKeyToUpDownList(AppleVirtualKey.kVK_Option, isKeyUp, ref up, ref down);
            }

            // Left or Right Command key
            doneLeftRight = false;

            // There is no kVK_RightCommand - use Prx_RightCommand for Right Command
            doneLeftRight = false;
            // Maps to Prx_RightCommand, which the tables translate to virtual key 0x5C and scan
            // code 0x15C. Left Command gives 0x5B and 0x15B.
            if (CheckKeyChange(oldModifierKeys, newModifierKeys, DeviceDependentModifiers.RightCommand, out isKeyUp))
            {
                doneLeftRight = true;
                AddKeyToUpDownList(AppleVirtualKey.Prx_RightCommand, isKeyUp, ref up, ref down);
            }

            if (CheckKeyChange(oldModifierKeys, newModifierKeys, DeviceDependentModifiers.LeftCommand, out isKeyUp))
            {
                doneLeftRight = true;
                AddKeyToUpDownList(AppleVirtualKey.kVK_Command, isKeyUp, ref up, ref down);
            }

            // Generic CommandKeyMask fallback, used as for Shift only when neither Command side
            // bit changed.
            if (!doneLeftRight && CheckKeyChange(oldModifierKeys, newModifierKeys, NSEventModifierMask.CommandKeyMask, out isKeyUp))
            {
                AddKeyToUpDownList(AppleVirtualKey.kVK_Command, isKeyUp, ref up, ref down);
            }

            // Left or Right Control key
            doneLeftRight = false;
            // RightControl is bit 0x2000, apart from the other side bits in the low byte, but
            // CheckKeyChange handles every mask the same way.
            if (CheckKeyChange(oldModifierKeys, newModifierKeys, DeviceDependentModifiers.RightControl, out isKeyUp))
            {
                doneLeftRight = true;
                AddKeyToUpDownList(AppleVirtualKey.kVK_RightControl, isKeyUp, ref up, ref down);
            }

            // Both Control sides can change in the same call, and each gets its own entry.
            if (CheckKeyChange(oldModifierKeys, newModifierKeys, DeviceDependentModifiers.LeftControl, out isKeyUp))
            {
                doneLeftRight = true;
                AddKeyToUpDownList(AppleVirtualKey.kVK_Control, isKeyUp, ref up, ref down);
            }

            if (!doneLeftRight && CheckKeyChange(oldModifierKeys, newModifierKeys, NSEventModifierMask.ControlKeyMask, out isKeyUp))
            {
                AddKeyToUpDownList(AppleVirtualKey.kVK_Control, isKeyUp, ref up, ref down);
            }

            // Fn key
            if (CheckKeyChange(oldModifierKeys, newModifierKeys, NSEventModifierMask.FunctionKeyMask, out isKeyUp))
            {
                // Fn has no side bits, so only the generic FunctionKeyMask is checked. The tables
                // send it as virtual key 0x2D with scan code 0x152, the values listed as Insert.
                AddKeyToUpDownList(AppleVirtualKey.kVK_Function, isKeyUp, ref up, ref down);
            }

        }

        #region Conversion Functions 

        /// <summary>
        /// Casts the raw code to the enum without a range check, so any int is accepted. A code
        /// missing from the table logs a warning and gives -1, which callers have to treat as "no
        /// scan code".
        /// </summary>
        private int ConvertAppleKeyCodeToWindowsScanCode(int appleKeyCode)
        {
            AppleVirtualKey appleVirtualkey = (AppleVirtualKey)appleKeyCode;

            // Calls ContainsKey before the indexer so that a missing key falls through to the
            // warning instead of throwing KeyNotFoundException.
            if (appleToWindowsScanCodes.ContainsKey(appleVirtualkey)) return appleToWindowsScanCodes[appleVirtualkey];

            Debug.Log.WriteWarning("No conversion from apple key code {0} to windows scan code", appleKeyCode);

            return -1;
        }

        /// <summary>
        /// Same lookup against the virtual-key table; -1 means no Windows virtual key exists for
        /// this code.
        /// </summary>
        private int ConvertAppleKeyCodeToWindowsVirtualKeyCode(int appleKeyCode)
        {
            AppleVirtualKey appleVirtualkey = (AppleVirtualKey)appleKeyCode;

            if (appleToWindowsVirtualKeyCodes.ContainsKey(appleVirtualkey)) return appleToWindowsVirtualKeyCodes[appleVirtualkey];

            Debug.Log.WriteWarning("No conversion from apple key code {0} to windows virtual key code", appleKeyCode);

            return -1;
        }


        /// <summary>
        /// Overload for the AppKit generic masks; it widens the mask to uint for the shared bit
        /// test.
        /// </summary>
        private bool CheckKeyChange(NSEventModifierMask oldModifierKeys, NSEventModifierMask newModifierKeys, NSEventModifierMask modifierKey, out bool isKeyUp)
        {
            return CheckKeyChange(oldModifierKeys, newModifierKeys, (uint)modifierKey, out isKeyUp);
        }

        /// <summary>
        /// Overload for the side-specific bits; the ushort enum widens to uint so it can be ANDed
        /// with the AppKit mask.
        /// </summary>
        private bool CheckKeyChange(NSEventModifierMask oldModifierKeys, NSEventModifierMask newModifierKeys, DeviceDependentModifiers modifierKey, out bool isKeyUp)
        {
            return CheckKeyChange(oldModifierKeys, newModifierKeys, (uint)modifierKey, out isKeyUp);
        }
        /// <summary>
        /// Returns true only when the masked bits differ between the old and new masks, and isKeyUp
        /// then tells a release from a press. Example with LeftShift 0x0002: old 0x0002 and new
        /// 0x0000 returns true with isKeyUp true, and old 0x0002 with new 0x0002 returns false.
        /// </summary>
        private bool CheckKeyChange(NSEventModifierMask oldModifierKeys, NSEventModifierMask newModifierKeys, uint modifierKey, out bool isKeyUp)
        {
            // Assigned first because an out parameter must be set on every path, including the
            // path where nothing changed.
            isKeyUp = false;

            if (((uint)oldModifierKeys & modifierKey) != ((uint)newModifierKeys & modifierKey))
            {
                // For the single-bit masks passed here, this asks whether the bit is set now. Set
                // means the key went down, and clear means it was released.
                if (((uint)newModifierKeys & modifierKey) == modifierKey)
                {
                    isKeyUp = false;
                }
                else
                {
                    isKeyUp = true;
                }
                return true;
            }
            return false;
        }
        #endregion

        #region Helper Functions

        /// <summary>
        /// Converts the key through GetKeyInfoForAppleKeyCode, so an unmapped modifier still lands
        /// in a list, carrying -1 codes.
        /// </summary>
        private void AddKeyToUpDownList(AppleVirtualKey key, bool isKeyUp, ref List<KeyInfo> up, ref List<KeyInfo> down)
        {
            var keyInfo = GetKeyInfoForAppleKeyCode((int)key);
            if (isKeyUp)
                up.Add(keyInfo);
            else
                down.Add(keyInfo);
        }

        #endregion

        #region KeyCode Mapping Tables

        /// <summary>
        /// Keypad keys in digit order, so index n holds the key for digit n. Their Apple codes are
        /// not contiguous (Keypad7 is 0x59, Keypad8 is 0x5B), so adding a digit to the Keypad0
        /// value would give wrong keys from 8 on.
        /// </summary>
        public static AppleVirtualKey[] NumPadKeys = { AppleVirtualKey.kVK_ANSI_Keypad0, AppleVirtualKey.kVK_ANSI_Keypad1, AppleVirtualKey.kVK_ANSI_Keypad2,
            AppleVirtualKey.kVK_ANSI_Keypad3, AppleVirtualKey.kVK_ANSI_Keypad4, AppleVirtualKey.kVK_ANSI_Keypad5, AppleVirtualKey.kVK_ANSI_Keypad6,
            AppleVirtualKey.kVK_ANSI_Keypad7, AppleVirtualKey.kVK_ANSI_Keypad8, AppleVirtualKey.kVK_ANSI_Keypad9
        };


        /// <summary>
        /// Flag bits in the layout of the Windows keyboard input flags; each is a separate bit and
        /// they combine with OR.
        /// </summary>
        public enum KeyEventFlags
        {
            /// <summary>
            /// Scan codes in the table above 0xFF, such as 0x148 for the up arrow, carry their
            /// extended marker in HiByte, which a consumer can turn into this flag while sending
            /// LoByte as the scan code.
            /// </summary>
            KEYEVENTF_EXTENDEDKEY = 0x0001,
            /// <summary>
            /// Marks a release; without it the event is a press.
            /// </summary>
            KEYEVENTF_KEYUP = 0x0002,
            KEYEVENTF_UNICODE = 0x0004,
            /// <summary>
            /// Means the scan code, not the virtual key, identifies the key, so KeyInfo carries
            /// both for whichever form a consumer sends.
            /// </summary>
            KEYEVENTF_SCANCODE = 0x0008,
            // Marks a shifted character in the high byte of a virtual-key code, as VkKeyScan does.
            KEYEVENTF_SHIFT = 0x0100,
        }

        /// <summary>
        /// The shift state of the character table: 2 for a character typed with Shift.
        /// </summary>
        public static class AppleShiftKeyState
        {
            /// <summary>
            /// Compare against the second item of the Tuple that GetAppleKeyCodeForChar returns to
            /// decide whether to wrap the key in a Shift press.
            /// </summary>
            public const ushort shiftKey = 2;
        }

        /// <summary>
        /// macOS hardware key codes, whose values follow physical position rather than letter
        /// order, which is why A is 0x00 and S is 0x01. Members named Prx_ use 0xFF01 to 0xFF05,
        /// above every hardware code listed, except Prx_PCMenu at 0x6E.
        /// </summary>
        public enum AppleVirtualKey : int
        {
            kVK_ANSI_A = 0x00,
            kVK_ANSI_S = 0x01,
            kVK_ANSI_D = 0x02,
            kVK_ANSI_F = 0x03,
            kVK_ANSI_H = 0x04,
            kVK_ANSI_G = 0x05,
            kVK_ANSI_Z = 0x06,
            kVK_ANSI_X = 0x07,
            kVK_ANSI_C = 0x08,
            kVK_ANSI_V = 0x09,
            kVK_ANSI_B = 0x0B,
            kVK_ANSI_Q = 0x0C,
            kVK_ANSI_W = 0x0D,
            kVK_ANSI_E = 0x0E,
            kVK_ANSI_R = 0x0F,
            kVK_ANSI_Y = 0x10,
            kVK_ANSI_T = 0x11,
            kVK_ANSI_1 = 0x12,
            kVK_ANSI_2 = 0x13,
            kVK_ANSI_3 = 0x14,
            kVK_ANSI_4 = 0x15,
            kVK_ANSI_6 = 0x16,
            kVK_ANSI_5 = 0x17,
            kVK_ANSI_Equal = 0x18,
            kVK_ANSI_9 = 0x19,
            kVK_ANSI_7 = 0x1A,
            kVK_ANSI_Minus = 0x1B,
            kVK_ANSI_8 = 0x1C,
            kVK_ANSI_0 = 0x1D,
            kVK_ANSI_RightBracket = 0x1E,
            kVK_ANSI_O = 0x1F,
            kVK_ANSI_U = 0x20,
            kVK_ANSI_LeftBracket = 0x21,
            kVK_ANSI_I = 0x22,
            kVK_ANSI_P = 0x23,
            kVK_ANSI_L = 0x25,
            kVK_ANSI_J = 0x26,
            kVK_ANSI_Quote = 0x27,
            kVK_ANSI_K = 0x28,
            kVK_ANSI_Semicolon = 0x29,
            kVK_ANSI_Backslash = 0x2A,
            kVK_ANSI_Comma = 0x2B,
            kVK_ANSI_Slash = 0x2C,
            kVK_ANSI_N = 0x2D,
            kVK_ANSI_M = 0x2E,
            kVK_ANSI_Period = 0x2F,
            kVK_ANSI_Grave = 0x32,
            kVK_ANSI_KeypadDecimal = 0x41,
            kVK_ANSI_KeypadMultiply = 0x43,
            kVK_ANSI_KeypadPlus = 0x45,
            kVK_ANSI_KeypadClear = 0x47,
            kVK_ANSI_KeypadDivide = 0x4B,
            kVK_ANSI_KeypadEnter = 0x4C,
            kVK_ANSI_KeypadMinus = 0x4E,
            kVK_ANSI_KeypadEquals = 0x51,
            kVK_ANSI_Keypad0 = 0x52,
            kVK_ANSI_Keypad1 = 0x53,
            kVK_ANSI_Keypad2 = 0x54,
            kVK_ANSI_Keypad3 = 0x55,
            kVK_ANSI_Keypad4 = 0x56,
            kVK_ANSI_Keypad5 = 0x57,
            kVK_ANSI_Keypad6 = 0x58,
            kVK_ANSI_Keypad7 = 0x59,
            kVK_ANSI_Keypad8 = 0x5B,
            kVK_ANSI_Keypad9 = 0x5C,

            /* keycodes for keys that are independent of keyboard layout*/
            kVK_Return = 0x24,
            kVK_Tab = 0x30,
            kVK_Space = 0x31,
            kVK_Delete = 0x33,
            kVK_Escape = 0x35,
            /// <summary>
            /// The left Command key; the right one has no member of its own in this block and uses
            /// Prx_RightCommand.
            /// </summary>
            kVK_Command = 0x37,
            kVK_Shift = 0x38,
            kVK_CapsLock = 0x39,
            kVK_Option = 0x3A,
            kVK_Control = 0x3B,
            /// <summary>
            /// The right-hand modifiers have their own codes, which GetModifierKeys picks from the
            /// side-specific mask bits.
            /// </summary>
            kVK_RightShift = 0x3C,
            kVK_RightOption = 0x3D,
            kVK_RightControl = 0x3E,
            /// <summary>
            /// The Fn key, which GetModifierKeys reports from FunctionKeyMask alone.
            /// </summary>
            kVK_Function = 0x3F,
            kVK_F17 = 0x40,
            kVK_VolumeUp = 0x48,
            kVK_VolumeDown = 0x49,
            kVK_Mute = 0x4A,
            kVK_F18 = 0x4F,
            kVK_F19 = 0x50,
            kVK_F20 = 0x5A,
            kVK_F5 = 0x60,
            kVK_F6 = 0x61,
            kVK_F7 = 0x62,
            kVK_F3 = 0x63,
            kVK_F8 = 0x64,
            kVK_F9 = 0x65,
            kVK_F11 = 0x67,
            kVK_F13 = 0x69,
            kVK_F16 = 0x6A,
            kVK_F14 = 0x6B,
            kVK_F10 = 0x6D,
            kVK_F12 = 0x6F,
            kVK_F15 = 0x71,
            kVK_Help = 0x72,
            kVK_Home = 0x73,
            kVK_PageUp = 0x74,
            kVK_ForwardDelete = 0x75,
            kVK_F4 = 0x76,
            kVK_End = 0x77,
            kVK_F2 = 0x78,
            kVK_PageDown = 0x79,
            kVK_F1 = 0x7A,
            kVK_LeftArrow = 0x7B,
            kVK_RightArrow = 0x7C,
            kVK_DownArrow = 0x7D,
            kVK_UpArrow = 0x7E,


            /// <summary>
            /// Values from 0xFF01 upward lie above every hardware code listed here, so they never
            /// collide with them as dictionary keys.
            /// </summary>
            Prx_RightCommand = 0xFF01,
            Prx_NumLock = 0xFF02,
            Prx_ScrollLock = 0xFF03,
            Prx_Pause = 0xFF04,
            Prx_PrintScreen = 0xFF05,
            /// <summary>
            /// Prx_PCMenu uses 0x6E, inside the hardware range, which no other member of the enum
            /// uses.
            /// </summary>
            Prx_PCMenu = 0x6E,
        }

        /// <summary>
        /// Side-specific modifier bits as they sit in the low bits of the AppKit modifier mask. The
        /// enum is private to this class and is only used through CheckKeyChange, after widening to
        /// uint.
        /// </summary>
        enum DeviceDependentModifiers : ushort
        {
            /// <summary>
            /// Left control key.
            /// </summary>
            LeftControl = 0x0001,

            /// <summary>
            /// Left shift key.
            /// </summary>
            LeftShift = 0x0002,

            /// <summary>
            /// Right shift key.
            /// </summary>
            RightShift = 0x0004,

            /// <summary>
            /// Left command key.
            /// </summary>
            LeftCommand = 0x0008,

            /// <summary>
            /// Right command key.
            /// </summary>
            RightCommand = 0x0010,

            /// <summary>
            /// Left option key.
            /// </summary>
            LeftOption = 0x0020,

            /// <summary>
            /// Right option key.
            /// </summary>
            RightOption = 0x0040,

            /// <summary>
            /// Right control key.
            /// </summary>
            RightControl = 0x2000,
        }

        /// <summary>
        /// One row of the character table: the key to press and the flag word returned with it.
        /// Char labels the row, but the lookup reads only Key and Flags.
        /// </summary>
        private class CharToAppleVirtualKey
        {
            public char Char;
            public AppleVirtualKey Key;
            public ushort Flags;
            public CharToAppleVirtualKey(char c, AppleVirtualKey key, ushort flags)
            {
                Char = c;
                Key = key;
                Flags = flags;
            }
        }

        /// <summary>
        /// Builds the two dictionaries and the character array. The dictionaries use collection
        /// initializers, so adding the same key twice throws ArgumentException when a KeyMapper is
        /// constructed. Values may repeat, as with Return and keypad Enter both giving virtual key
        /// 0x0D. When a key appears in only one dictionary, GetKeyInfoForAppleKeyCode returns a
        /// KeyInfo whose other field is -1.
        /// </summary>
        private void InitTable()
        {
            /// Convert an Apple KeyCode to a Windows ScanCode
            ///  
            /// note:  this is for games
            appleToWindowsScanCodes = new Dictionary<AppleVirtualKey, int>()
            {
                // These scan codes are determined from the following page
                // http://www.microsoft.com/typography/developers/fdk/docs/scancode.htm


                { AppleVirtualKey.kVK_Return, 0x1C }, // DIK_RETURN
                { AppleVirtualKey.kVK_Space, 0x39 }, // DIK_SPACE

                { AppleVirtualKey.kVK_ANSI_A, 0x1E }, // DIK_A
                { AppleVirtualKey.kVK_ANSI_B, 0x30 }, // DIK_B
                { AppleVirtualKey.kVK_ANSI_C, 0x2E }, // DIK_C
                { AppleVirtualKey.kVK_ANSI_D, 0x20 }, // DIK_D
                { AppleVirtualKey.kVK_ANSI_E, 0x12 }, // DIK_E
                { AppleVirtualKey.kVK_ANSI_F, 0x21 }, // DIK_F
                { AppleVirtualKey.kVK_ANSI_G, 0x22 }, // DIK_G
                { AppleVirtualKey.kVK_ANSI_H, 0x23 }, // DIK_H
                { AppleVirtualKey.kVK_ANSI_I, 0x17 }, // DIK_I
                { AppleVirtualKey.kVK_ANSI_J, 0x24 }, // DIK_J
                { AppleVirtualKey.kVK_ANSI_K, 0x25 }, // DIK_K
                { AppleVirtualKey.kVK_ANSI_L, 0x26 }, // DIK_L
                { AppleVirtualKey.kVK_ANSI_M, 0x32 }, // DIK_M
                { AppleVirtualKey.kVK_ANSI_N, 0x31 }, // DIK_N
                { AppleVirtualKey.kVK_ANSI_O, 0x18 }, // DIK_O
                { AppleVirtualKey.kVK_ANSI_P, 0x19 }, // DIK_P
                { AppleVirtualKey.kVK_ANSI_Q, 0x10 }, // DIK_Q
                { AppleVirtualKey.kVK_ANSI_R, 0x13 }, // DIK_R
                { AppleVirtualKey.kVK_ANSI_S, 0x1F }, // DIK_S
                { AppleVirtualKey.kVK_ANSI_T, 0x14 }, // DIK_T
                { AppleVirtualKey.kVK_ANSI_U, 0x16 }, // DIK_U
                { AppleVirtualKey.kVK_ANSI_V, 0x2F }, // DIK_V
                { AppleVirtualKey.kVK_ANSI_W, 0x11 }, // DIK_W
                { AppleVirtualKey.kVK_ANSI_X, 0x2D }, // DIK_X
                { AppleVirtualKey.kVK_ANSI_Y, 0x15 }, // DIK_Y
                { AppleVirtualKey.kVK_ANSI_Z, 0x2C }, // DIK_Z

                { AppleVirtualKey.kVK_ANSI_0, 0x0B }, // DIK_0
                { AppleVirtualKey.kVK_ANSI_1, 0x02 }, // DIK_1
                { AppleVirtualKey.kVK_ANSI_2, 0x03 }, // DIK_2
                { AppleVirtualKey.kVK_ANSI_3, 0x04 }, // DIK_3
                { AppleVirtualKey.kVK_ANSI_4, 0x05 }, // DIK_4
                { AppleVirtualKey.kVK_ANSI_5, 0x06 }, // DIK_5
                { AppleVirtualKey.kVK_ANSI_6, 0x07 }, // DIK_6
                { AppleVirtualKey.kVK_ANSI_Period, 0x34 }, // DIK_PERIOD
                { AppleVirtualKey.kVK_ANSI_7, 0x08 }, // DIK_7
                { AppleVirtualKey.kVK_ANSI_8, 0x09 }, // DIK_8
                { AppleVirtualKey.kVK_ANSI_9, 0x0A }, // DIK_9

                { AppleVirtualKey.kVK_ANSI_Grave, 0x29 }, // DIK_GRAVE
                { AppleVirtualKey.kVK_ANSI_Minus, 0x0C }, // DIK_MINUS
                { AppleVirtualKey.kVK_ANSI_Equal, 0x0D }, // DIK_EQUALS
                { AppleVirtualKey.kVK_ANSI_Backslash, 0x2B }, // DIK_BACKSLASH
                { AppleVirtualKey.kVK_ANSI_LeftBracket, 0x1A }, // DIK_LBRACKET
                { AppleVirtualKey.kVK_ANSI_RightBracket, 0x1B }, // DIK_RBRACKET
                { AppleVirtualKey.kVK_ANSI_Semicolon, 0x27 }, // DIK_SEMICOLON
                { AppleVirtualKey.kVK_ANSI_Quote, 0x28 }, // DIK_APOSTROPHE
                { AppleVirtualKey.kVK_ANSI_Comma, 0x33 }, // DIK_COMMA
                { AppleVirtualKey.kVK_ANSI_Slash, 0x35 }, // DIK_SLASH

                { AppleVirtualKey.kVK_ANSI_KeypadDecimal, 0x53 }, // DIK_NUMPADPERIOD
                { AppleVirtualKey.kVK_ANSI_KeypadMultiply, 0x37 }, // DIK_MULTIPLY
                { AppleVirtualKey.kVK_ANSI_KeypadPlus, 0x4E }, // DIK_ADD
                { AppleVirtualKey.kVK_ANSI_KeypadDivide, 0x135 }, // DIK_DIVIDE
                { AppleVirtualKey.kVK_ANSI_KeypadEnter, 0x11C }, // DIK_NUMPADENTER
                { AppleVirtualKey.kVK_ANSI_KeypadMinus, 0x4A }, // DIK_SUBTRACT
                { AppleVirtualKey.kVK_ANSI_KeypadEquals, 0x0D }, // DIK_ASCIICIRCUM 
                { AppleVirtualKey.kVK_ANSI_Keypad0, 0x52 }, // DIK_NUMPAD0
                { AppleVirtualKey.kVK_ANSI_Keypad1, 0x4F }, // DIK_NUMPAD1
                { AppleVirtualKey.kVK_ANSI_Keypad2, 0x50 }, // DIK_NUMPAD2
                { AppleVirtualKey.kVK_ANSI_Keypad3, 0x51 }, // DIK_NUMPAD3
                { AppleVirtualKey.kVK_ANSI_Keypad4, 0x4B }, // DIK_NUMPAD4
                { AppleVirtualKey.kVK_ANSI_Keypad5,0x4C }, // DIK_NUMPAD5
                { AppleVirtualKey.kVK_ANSI_Keypad6, 0x4D }, // DIK_NUMPAD6
                { AppleVirtualKey.kVK_ANSI_Keypad7, 0x47 }, // DIK_NUMPAD7
                { AppleVirtualKey.kVK_ANSI_Keypad8, 0x48 }, // DIK_NUMPAD8
                { AppleVirtualKey.kVK_ANSI_Keypad9,0x49 }, // DIK_NUMPAD9

                { AppleVirtualKey.kVK_Tab, 0x0F }, // DIK_TAB
                { AppleVirtualKey.kVK_Delete, 0x0E }, // DIK_BACK
                { AppleVirtualKey.kVK_Escape, 0x01 }, // DIK_ESCAPE
                { AppleVirtualKey.kVK_Command, 0x15B }, // DIK_LWIN
                { AppleVirtualKey.Prx_RightCommand, 0x15C }, // DIK_RWIN   // Prx_RightCommand was macOS=0x36 not in dictionary windows=0x15C
                { AppleVirtualKey.kVK_Shift, 0x2A }, // DIK_LSHIFT
                { AppleVirtualKey.kVK_CapsLock, 0x3A }, // DIK_CAPITAL // kVK_CapsLock was macOS=0x39 windows=0x3A
                { AppleVirtualKey.kVK_Option, 0x38 }, // DIK_LMENU
                { AppleVirtualKey.kVK_Control, 0x1D }, // DIK_LCONTROL
                { AppleVirtualKey.kVK_RightShift, 0x36 }, // DIK_RSHIFT
                { AppleVirtualKey.kVK_RightOption, 0x138 }, // DIK_RMENU
                { AppleVirtualKey.kVK_RightControl, 0x11D }, // DIK_RCONTROL
                { AppleVirtualKey.kVK_Function, 0x152 }, // DIK_INSERT

                { AppleVirtualKey.kVK_F1, 0x3B}, // DIK_F1
                { AppleVirtualKey.kVK_F2, 0x3C}, // DIK_F2
                { AppleVirtualKey.kVK_F3, 0x3D}, // DIK_F3
                { AppleVirtualKey.kVK_F4, 0x3E}, // DIK_F4
                { AppleVirtualKey.kVK_F5, 0x3F}, // DIK_F5
                { AppleVirtualKey.kVK_F6, 0x40}, // DIK_F6
                { AppleVirtualKey.kVK_F7, 0x41}, // DIK_F7
                { AppleVirtualKey.kVK_F8, 0x42}, // DIK_F8
                { AppleVirtualKey.kVK_F9, 0x43}, // DIK_F9
                { AppleVirtualKey.kVK_F10, 0x44}, // DIK_F10
                { AppleVirtualKey.kVK_F11, 0x57}, // DIK_F11
                { AppleVirtualKey.kVK_F12, 0x58}, // DIK_F12
                { AppleVirtualKey.kVK_F13, 0x64}, // DIK_F13
                { AppleVirtualKey.kVK_F14, 0x65}, // DIK_F14
                { AppleVirtualKey.kVK_F15, 0x66}, // DIK_F15
                { AppleVirtualKey.kVK_F16, 0x67}, // DIK_F16
                { AppleVirtualKey.kVK_F17, 0x68}, // DIK_F17
                { AppleVirtualKey.kVK_F18, 0x69}, // DIK_F18
                { AppleVirtualKey.kVK_F19, 0x6A}, // DIK_F19
                { AppleVirtualKey.kVK_F20, 0x6B}, // DIK_F20
                { AppleVirtualKey.kVK_Help, 0x152}, // DIK_INSERT
                { AppleVirtualKey.kVK_Home, 0x147}, // DIK_HOME
                { AppleVirtualKey.kVK_PageUp, 0x149}, // DIK_PRIOR
                { AppleVirtualKey.kVK_ForwardDelete, 0x153}, // DIK_DELETE
                { AppleVirtualKey.kVK_End, 0x14F}, // DIK_END
                { AppleVirtualKey.kVK_PageDown, 0x151},
                { AppleVirtualKey.kVK_LeftArrow, 0x14B}, // DIK_LEFT
                { AppleVirtualKey.kVK_RightArrow, 0x14D}, // DIK_RIGHT
                { AppleVirtualKey.kVK_DownArrow, 0x150}, // DIK_DOWN
                { AppleVirtualKey.kVK_UpArrow, 0x148}, // DIK_UP
                { AppleVirtualKey.Prx_PCMenu, 0x15D}, // DIK_APPS

                { AppleVirtualKey.Prx_NumLock, 0x145 }, // DIK_NUMLOCK
                { AppleVirtualKey.Prx_ScrollLock, 0x46 }, // Apple Scroll Lock and Windows Sroll Lock are both 0x46
                { AppleVirtualKey.Prx_Pause, 0x45 }, // Apple Pause and Windows Pause are both 0x45
                { AppleVirtualKey.Prx_PrintScreen, 0x137 }, // Apple Print Screen and Windows Print Screen are both 0x137
            };


            /// Convert an Apple KeyCode to a Windows VirtualKeyCode
            ///  
            /// note:  there is another function that does this but the scan code is always 0x00, but
            /// this one sets the scanCode correctly (and sends the extended flag for certain keys to make things work)
            appleToWindowsVirtualKeyCodes = new Dictionary<AppleVirtualKey, int>()
            {
                // Virtual Key Codes are defined in WinUser.h
                { AppleVirtualKey.kVK_Return, 0x0D }, // Enter key
                { AppleVirtualKey.kVK_Space, 0x20 }, // Spacebar

                { AppleVirtualKey.kVK_ANSI_A, 0x41 }, // A
                { AppleVirtualKey.kVK_ANSI_B, 0x42 }, // B
                { AppleVirtualKey.kVK_ANSI_C, 0x43 }, // C
                { AppleVirtualKey.kVK_ANSI_D, 0x44 }, // D
                { AppleVirtualKey.kVK_ANSI_E, 0x45 }, // E
                { AppleVirtualKey.kVK_ANSI_F, 0x46 }, // F
                { AppleVirtualKey.kVK_ANSI_G, 0x47 }, // G
                { AppleVirtualKey.kVK_ANSI_H, 0x48 }, // H
                { AppleVirtualKey.kVK_ANSI_I, 0x49 }, // I
                { AppleVirtualKey.kVK_ANSI_J, 0x4A }, // J
                { AppleVirtualKey.kVK_ANSI_K, 0x4B }, // K
                { AppleVirtualKey.kVK_ANSI_L, 0x4C }, // L
                { AppleVirtualKey.kVK_ANSI_M, 0x4D }, // M
                { AppleVirtualKey.kVK_ANSI_N, 0x4E }, // N
                { AppleVirtualKey.kVK_ANSI_O, 0x4F }, // O
                { AppleVirtualKey.kVK_ANSI_P, 0x50 }, // P
                { AppleVirtualKey.kVK_ANSI_Q, 0x51 }, // Q
                { AppleVirtualKey.kVK_ANSI_R, 0x52 }, // R
                { AppleVirtualKey.kVK_ANSI_S, 0x53 }, // S
                { AppleVirtualKey.kVK_ANSI_T, 0x54 }, // T
                { AppleVirtualKey.kVK_ANSI_U, 0x55 }, // U
                { AppleVirtualKey.kVK_ANSI_V, 0x56 }, // V
                { AppleVirtualKey.kVK_ANSI_W, 0x57 }, // W
                { AppleVirtualKey.kVK_ANSI_X, 0x58 }, // X
                { AppleVirtualKey.kVK_ANSI_Y, 0x59 }, // Y
                { AppleVirtualKey.kVK_ANSI_Z, 0x5A }, // Z

                { AppleVirtualKey.kVK_ANSI_0, 0x30 }, // 0
                { AppleVirtualKey.kVK_ANSI_1, 0x31 }, // 1
                { AppleVirtualKey.kVK_ANSI_2, 0x32 }, // 2
                { AppleVirtualKey.kVK_ANSI_3, 0x33 }, // 3
                { AppleVirtualKey.kVK_ANSI_4, 0x34 }, // 4
                { AppleVirtualKey.kVK_ANSI_5, 0x35 }, // 5
                { AppleVirtualKey.kVK_ANSI_6, 0x36 }, // 6
                { AppleVirtualKey.kVK_ANSI_Period, 0xBE }, // OEM Period (.)  , 
                { AppleVirtualKey.kVK_ANSI_7, 0x37 }, // 7
                { AppleVirtualKey.kVK_ANSI_8, 0x38 }, // 8
                { AppleVirtualKey.kVK_ANSI_9, 0x39 }, // 9

                { AppleVirtualKey.kVK_ANSI_Grave, 0xC0 }, // OEM Grave (`)
                { AppleVirtualKey.kVK_ANSI_Minus, 0xBD }, // OEM Minus            
                { AppleVirtualKey.kVK_ANSI_Equal, 0xBB }, // OEM Plus            
                { AppleVirtualKey.kVK_ANSI_Backslash, 0xDC }, // OEM Backslash (\)
                { AppleVirtualKey.kVK_ANSI_LeftBracket, 0xDB }, // OEM Open Bracket ([)
                { AppleVirtualKey.kVK_ANSI_RightBracket, 0xDD }, // OEM Close Bracket (])
                { AppleVirtualKey.kVK_ANSI_Semicolon, 0xBA }, // OEM Semicolon (;)   
                { AppleVirtualKey.kVK_ANSI_Quote, 0xDE }, // OEM  Quote
                { AppleVirtualKey.kVK_ANSI_Comma, 0xBC }, // OEM Comma (,)   
                { AppleVirtualKey.kVK_ANSI_Slash, 0xBF }, // OEM Forward Slash (/)

                { AppleVirtualKey.kVK_ANSI_KeypadDecimal, 0x6E }, // Numpad Decimal
                { AppleVirtualKey.kVK_ANSI_KeypadMultiply, 0x6A }, // Numpad Multiply
                { AppleVirtualKey.kVK_ANSI_KeypadPlus, 0x6B }, // Numpad Plus
                { AppleVirtualKey.kVK_ANSI_KeypadDivide, 0x6F }, // Numpad Divide
                { AppleVirtualKey.kVK_ANSI_KeypadEnter, 0x0D }, // Numpad Enter key
                { AppleVirtualKey.kVK_ANSI_KeypadMinus, 0x6D }, // Numpad Minus
                { AppleVirtualKey.kVK_ANSI_KeypadEquals, 0xBB }, // Numpad Equals / OEM_PLUS
                { AppleVirtualKey.kVK_ANSI_Keypad0, 0x60 }, // Numpad 0
                { AppleVirtualKey.kVK_ANSI_Keypad1, 0x61 }, // Numpad 1
                { AppleVirtualKey.kVK_ANSI_Keypad2, 0x62 }, // Numpad 2
                { AppleVirtualKey.kVK_ANSI_Keypad3, 0x63 }, // Numpad 3
                { AppleVirtualKey.kVK_ANSI_Keypad4, 0x64 }, // Numpad 4
                { AppleVirtualKey.kVK_ANSI_Keypad5, 0x65 }, // Numpad 5
                { AppleVirtualKey.kVK_ANSI_Keypad6, 0x66 }, // Numpad 6
                { AppleVirtualKey.kVK_ANSI_Keypad7, 0x67 }, // Numpad 7
                { AppleVirtualKey.kVK_ANSI_Keypad8, 0x68 }, // Numpad 8
                { AppleVirtualKey.kVK_ANSI_Keypad9, 0x69 }, // Numpad 9

                { AppleVirtualKey.kVK_Tab,  0x09 }, // Tab key (VK_TAB)
                { AppleVirtualKey.kVK_Delete, 0x08 }, // Backspace key (VK_BACK)
                { AppleVirtualKey.kVK_Escape, 0x1B }, // Escape key (VK_ESCAPE)
                { AppleVirtualKey.kVK_Command, 0x5B }, // Left Windows key (VK_LWIN)
                { AppleVirtualKey.Prx_RightCommand, 0x5C },  // Right Windows key (VK_RWIN)
                { AppleVirtualKey.kVK_Shift, 0x10 }, // Shift key (VK_SHIFT)
                { AppleVirtualKey.kVK_CapsLock, 0x14 }, // Caps Lock key (VK_CAPITAL)
                { AppleVirtualKey.kVK_Option, 0x12 }, // Alt key (also Option) (VK_MENU)
                { AppleVirtualKey.kVK_Control, 0x11 }, // Control key (VK_CONTROL)
                { AppleVirtualKey.kVK_RightShift, 0x10 }, // Shift key (VK_SHIFT)
                { AppleVirtualKey.kVK_RightOption, 0x12 }, // Alt key (also Option) (VK_MENU)
                { AppleVirtualKey.kVK_RightControl, 0x11 }, // Control key (VK_CONTROL)
                { AppleVirtualKey.kVK_Function, 0x2D }, // Insert key (VK_INSERT)

                { AppleVirtualKey.kVK_F1, 0x70 }, // F1
                { AppleVirtualKey.kVK_F2, 0x71 }, // F2
                { AppleVirtualKey.kVK_F3, 0x72 }, // F3
                { AppleVirtualKey.kVK_F4, 0x73 }, // F4
                { AppleVirtualKey.kVK_F5, 0x74 }, // F5
                { AppleVirtualKey.kVK_F6, 0x75 }, // F6
                { AppleVirtualKey.kVK_F7, 0x76 }, // F7
                { AppleVirtualKey.kVK_F8, 0x77 }, // F8
                { AppleVirtualKey.kVK_F9, 0x78 }, // F9
                { AppleVirtualKey.kVK_F10, 0x79 }, // F10
                { AppleVirtualKey.kVK_F11, 0x7A }, // F11
                { AppleVirtualKey.kVK_F12, 0x7B }, // F12
                { AppleVirtualKey.kVK_F13, 0x7C }, // F13
                { AppleVirtualKey.kVK_F14, 0x7D }, // F14
                { AppleVirtualKey.kVK_F15, 0x7E }, // F15
                { AppleVirtualKey.kVK_F16, 0x7F }, // F16
                { AppleVirtualKey.kVK_F17, 0x80 }, // F17
                { AppleVirtualKey.kVK_F18, 0x81 }, // F18
                { AppleVirtualKey.kVK_F19, 0x82 }, // F19
                { AppleVirtualKey.kVK_F20, 0x83 }, // F20
                { AppleVirtualKey.kVK_Help, 0x2D }, // Insert key like the mac one used to be (VK_INSERT)
                { AppleVirtualKey.kVK_Home, 0x24 }, // Home key (VK_HOME)
                { AppleVirtualKey.kVK_PageUp, 0x21 }, // Page up key (VK_PRIOR)
                { AppleVirtualKey.kVK_ForwardDelete, 0x2E }, // Delete key (VK_DELETE)
                { AppleVirtualKey.kVK_End, 0x23 }, // End key (VK_END)
                { AppleVirtualKey.kVK_PageDown, 0x22  }, // Page down key (VK_NEXT)
                { AppleVirtualKey.kVK_LeftArrow, 0x25  }, // Left arrow key (VK_LEFT)
                { AppleVirtualKey.kVK_RightArrow, 0x27  }, // Right arrow key (VK_RIGHT)
                { AppleVirtualKey.kVK_DownArrow, 0x28  }, // Down arrow key (VK_DOWN)
                { AppleVirtualKey.kVK_UpArrow, 0x26 }, // Up arrow key (VK_UP)
                { AppleVirtualKey.Prx_PCMenu,  0x5D }, // Apps key (VK_APPS)


                { AppleVirtualKey.Prx_NumLock, 0x90 }, // NumLock key (VK_NUMLOCK)
                { AppleVirtualKey.Prx_ScrollLock, 0x91 }, // ScrollLock key (VK_SCROLL)
                { AppleVirtualKey.Prx_Pause, 0x13 }, // Pause key (VK_PAUSE)
                { AppleVirtualKey.Prx_PrintScreen, 0x2C }, // Print Screen key (VK_SNAPSHOT)
            };


            // Rows for 0x00 to 0x7F in order. Shifted symbols follow a US layout: '!' 0x21 is
            // kVK_ANSI_1 with flag 2, '"' 0x22 is kVK_ANSI_Quote with flag 2, and each uppercase
            // letter shares the lowercase key with flag 2. Rows with key 0xFFFF are control
            // characters with no key. Among the codes below 0x21 and 0x7F, only Tab, Return, Space
            // and DEL (kVK_Delete) map to a key.
            charToAppleVirtualKeyCodes = new CharToAppleVirtualKey[] {
                new CharToAppleVirtualKey((char)0x0, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x1, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x2, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x3, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x4, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x5, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x6, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x7, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x8, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x9, AppleVirtualKey.kVK_Tab, 0), 
                new CharToAppleVirtualKey((char)0xA, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0xB, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0xC, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0xD, AppleVirtualKey.kVK_Return, 0), 
                new CharToAppleVirtualKey((char)0xE, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0xF, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x10, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x11, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x12, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x13, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x14, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x15, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x16, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x17, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x18, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x19, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x1A, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x1B, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x1C, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x1D, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x1E, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x1F, (AppleVirtualKey) 0xFFFF, 0), 
                new CharToAppleVirtualKey((char)0x20, AppleVirtualKey.kVK_Space, 0), 
                new CharToAppleVirtualKey((char)0x21, AppleVirtualKey.kVK_ANSI_1, 2), 
                new CharToAppleVirtualKey((char)0x22, AppleVirtualKey.kVK_ANSI_Quote, 2), 
                new CharToAppleVirtualKey((char)0x23, AppleVirtualKey.kVK_ANSI_3, 2), 
                new CharToAppleVirtualKey((char)0x24, AppleVirtualKey.kVK_ANSI_4, 2), 
                new CharToAppleVirtualKey((char)0x25, AppleVirtualKey.kVK_ANSI_5, 2), 
                new CharToAppleVirtualKey((char)0x26, AppleVirtualKey.kVK_ANSI_7, 2), 
                new CharToAppleVirtualKey((char)0x27, AppleVirtualKey.kVK_ANSI_Quote, 0), 
                new CharToAppleVirtualKey((char)0x28, AppleVirtualKey.kVK_ANSI_9, 2), 
                new CharToAppleVirtualKey((char)0x29, AppleVirtualKey.kVK_ANSI_0, 2), 
                new CharToAppleVirtualKey((char)0x2A, AppleVirtualKey.kVK_ANSI_8, 2), 
                new CharToAppleVirtualKey((char)0x2B, AppleVirtualKey.kVK_ANSI_Equal, 2), 
                new CharToAppleVirtualKey((char)0x2C, AppleVirtualKey.kVK_ANSI_Comma, 0), 
                new CharToAppleVirtualKey((char)0x2D, AppleVirtualKey.kVK_ANSI_Minus, 0), 
                new CharToAppleVirtualKey((char)0x2E, AppleVirtualKey.kVK_ANSI_Period, 0), 
                new CharToAppleVirtualKey((char)0x2F, AppleVirtualKey.kVK_ANSI_Slash, 0), 
                new CharToAppleVirtualKey((char)0x30, AppleVirtualKey.kVK_ANSI_0, 0), 
                new CharToAppleVirtualKey((char)0x31, AppleVirtualKey.kVK_ANSI_1, 0), 
                new CharToAppleVirtualKey((char)0x32, AppleVirtualKey.kVK_ANSI_2, 0), 
                new CharToAppleVirtualKey((char)0x33, AppleVirtualKey.kVK_ANSI_3, 0), 
                new CharToAppleVirtualKey((char)0x34, AppleVirtualKey.kVK_ANSI_4, 0), 
                new CharToAppleVirtualKey((char)0x35, AppleVirtualKey.kVK_ANSI_5, 0), 
                new CharToAppleVirtualKey((char)0x36, AppleVirtualKey.kVK_ANSI_6, 0), 
                new CharToAppleVirtualKey((char)0x37, AppleVirtualKey.kVK_ANSI_7, 0), 
                new CharToAppleVirtualKey((char)0x38, AppleVirtualKey.kVK_ANSI_8, 0), 
                new CharToAppleVirtualKey((char)0x39, AppleVirtualKey.kVK_ANSI_9, 0), 
                new CharToAppleVirtualKey((char)0x3A, AppleVirtualKey.kVK_ANSI_Semicolon, 2), 
                new CharToAppleVirtualKey((char)0x3B, AppleVirtualKey.kVK_ANSI_Semicolon, 0), 
                new CharToAppleVirtualKey((char)0x3C, AppleVirtualKey.kVK_ANSI_Comma, 2), 
                new CharToAppleVirtualKey((char)0x3D, AppleVirtualKey.kVK_ANSI_Equal, 0), 
                new CharToAppleVirtualKey((char)0x3E, AppleVirtualKey.kVK_ANSI_Period, 2), 
                new CharToAppleVirtualKey((char)0x3F, AppleVirtualKey.kVK_ANSI_Slash, 2), 
                new CharToAppleVirtualKey((char)0x40, AppleVirtualKey.kVK_ANSI_2, 2), 
                new CharToAppleVirtualKey((char)0x41, AppleVirtualKey.kVK_ANSI_A, 2), 
                new CharToAppleVirtualKey((char)0x42, AppleVirtualKey.kVK_ANSI_B, 2), 
                new CharToAppleVirtualKey((char)0x43, AppleVirtualKey.kVK_ANSI_C, 2), 
                new CharToAppleVirtualKey((char)0x44, AppleVirtualKey.kVK_ANSI_D, 2), 
                new CharToAppleVirtualKey((char)0x45, AppleVirtualKey.kVK_ANSI_E, 2), 
                new CharToAppleVirtualKey((char)0x46, AppleVirtualKey.kVK_ANSI_F, 2), 
                new CharToAppleVirtualKey((char)0x47, AppleVirtualKey.kVK_ANSI_G, 2), 
                new CharToAppleVirtualKey((char)0x48, AppleVirtualKey.kVK_ANSI_H, 2), 
                new CharToAppleVirtualKey((char)0x49, AppleVirtualKey.kVK_ANSI_I, 2), 
                new CharToAppleVirtualKey((char)0x4A, AppleVirtualKey.kVK_ANSI_J, 2), 
                new CharToAppleVirtualKey((char)0x4B, AppleVirtualKey.kVK_ANSI_K, 2), 
                new CharToAppleVirtualKey((char)0x4C, AppleVirtualKey.kVK_ANSI_L, 2), 
                new CharToAppleVirtualKey((char)0x4D, AppleVirtualKey.kVK_ANSI_M, 2), 
                new CharToAppleVirtualKey((char)0x4E, AppleVirtualKey.kVK_ANSI_N, 2), 
                new CharToAppleVirtualKey((char)0x4F, AppleVirtualKey.kVK_ANSI_O, 2), 
                new CharToAppleVirtualKey((char)0x50, AppleVirtualKey.kVK_ANSI_P, 2), 
                new CharToAppleVirtualKey((char)0x51, AppleVirtualKey.kVK_ANSI_Q, 2), 
                new CharToAppleVirtualKey((char)0x52, AppleVirtualKey.kVK_ANSI_R, 2), 
                new CharToAppleVirtualKey((char)0x53, AppleVirtualKey.kVK_ANSI_S, 2), 
                new CharToAppleVirtualKey((char)0x54, AppleVirtualKey.kVK_ANSI_T, 2), 
                new CharToAppleVirtualKey((char)0x55, AppleVirtualKey.kVK_ANSI_U, 2), 
                new CharToAppleVirtualKey((char)0x56, AppleVirtualKey.kVK_ANSI_V, 2), 
                new CharToAppleVirtualKey((char)0x57, AppleVirtualKey.kVK_ANSI_W, 2), 
                new CharToAppleVirtualKey((char)0x58, AppleVirtualKey.kVK_ANSI_X, 2), 
                new CharToAppleVirtualKey((char)0x59, AppleVirtualKey.kVK_ANSI_Y, 2), 
                new CharToAppleVirtualKey((char)0x5A, AppleVirtualKey.kVK_ANSI_Z, 2), 
                new CharToAppleVirtualKey((char)0x5B, AppleVirtualKey.kVK_ANSI_LeftBracket, 0), 
                new CharToAppleVirtualKey((char)0x5C, AppleVirtualKey.kVK_ANSI_Backslash, 0), 
                new CharToAppleVirtualKey((char)0x5D, AppleVirtualKey.kVK_ANSI_RightBracket, 0), 
                new CharToAppleVirtualKey((char)0x5E, AppleVirtualKey.kVK_ANSI_6, 2), 
                new CharToAppleVirtualKey((char)0x5F, AppleVirtualKey.kVK_ANSI_Minus, 2), 
                new CharToAppleVirtualKey((char)0x60, AppleVirtualKey.kVK_ANSI_Grave, 0), 
                new CharToAppleVirtualKey((char)0x61, AppleVirtualKey.kVK_ANSI_A, 0), 
                new CharToAppleVirtualKey((char)0x62, AppleVirtualKey.kVK_ANSI_B, 0), 
                new CharToAppleVirtualKey((char)0x63, AppleVirtualKey.kVK_ANSI_C, 0), 
                new CharToAppleVirtualKey((char)0x64, AppleVirtualKey.kVK_ANSI_D, 0), 
                new CharToAppleVirtualKey((char)0x65, AppleVirtualKey.kVK_ANSI_E, 0), 
                new CharToAppleVirtualKey((char)0x66, AppleVirtualKey.kVK_ANSI_F, 0), 
                new CharToAppleVirtualKey((char)0x67, AppleVirtualKey.kVK_ANSI_G, 0), 
                new CharToAppleVirtualKey((char)0x68, AppleVirtualKey.kVK_ANSI_H, 0), 
                new CharToAppleVirtualKey((char)0x49, AppleVirtualKey.kVK_ANSI_I, 0), 
                new CharToAppleVirtualKey((char)0x6A, AppleVirtualKey.kVK_ANSI_J, 0), 
                new CharToAppleVirtualKey((char)0x6B, AppleVirtualKey.kVK_ANSI_K, 0), 
                new CharToAppleVirtualKey((char)0x6C, AppleVirtualKey.kVK_ANSI_L, 0), 
                new CharToAppleVirtualKey((char)0x6D, AppleVirtualKey.kVK_ANSI_M, 0), 
                new CharToAppleVirtualKey((char)0x6E, AppleVirtualKey.kVK_ANSI_N, 0), 
                new CharToAppleVirtualKey((char)0x6F, AppleVirtualKey.kVK_ANSI_O, 0), 
                new CharToAppleVirtualKey((char)0x70, AppleVirtualKey.kVK_ANSI_P, 0), 
                new CharToAppleVirtualKey((char)0x71, AppleVirtualKey.kVK_ANSI_Q, 0), 
                new CharToAppleVirtualKey((char)0x72, AppleVirtualKey.kVK_ANSI_R, 0), 
                new CharToAppleVirtualKey((char)0x73, AppleVirtualKey.kVK_ANSI_S, 0), 
                new CharToAppleVirtualKey((char)0x74, AppleVirtualKey.kVK_ANSI_T, 0),
                new CharToAppleVirtualKey((char)0x75, AppleVirtualKey.kVK_ANSI_U, 0), 
                new CharToAppleVirtualKey((char)0x76, AppleVirtualKey.kVK_ANSI_V, 0), 
                new CharToAppleVirtualKey((char)0x77, AppleVirtualKey.kVK_ANSI_W, 0), 
                new CharToAppleVirtualKey((char)0x78, AppleVirtualKey.kVK_ANSI_X, 0), 
                new CharToAppleVirtualKey((char)0x79, AppleVirtualKey.kVK_ANSI_Y, 0), 
                new CharToAppleVirtualKey((char)0x7A, AppleVirtualKey.kVK_ANSI_Z, 0), 
                new CharToAppleVirtualKey((char)0x7B, AppleVirtualKey.kVK_ANSI_LeftBracket, 2), 
                new CharToAppleVirtualKey((char)0x7C, AppleVirtualKey.kVK_ANSI_Backslash, 2), 
                new CharToAppleVirtualKey((char)0x7D, AppleVirtualKey.kVK_ANSI_RightBracket, 2), 
                new CharToAppleVirtualKey((char)0x7E, AppleVirtualKey.kVK_ANSI_Grave, 2), 
                new CharToAppleVirtualKey((char)0x7F, AppleVirtualKey.kVK_Delete, 0),
            };

        }
        #endregion
    }
}
