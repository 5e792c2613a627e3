/*
 * Holds the host protocol's constants as nested enums: command codes, message box identifiers with
 * option flags, and the host's operating mode.
 */
using System;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    public class HostDef
    {
        /// <summary>
        /// Command codes from a DOS host; the values are not in numeric order.
        /// </summary>
        public enum Cmd
        {
            CMD_ROWDATA = 0x0,
            CMD_SCROLLUP = 0x1,
            CMD_SCROLLDOWN = 0x2,
            CMD_EOS = 0x3,

            CMD_CURSORPOS = 0x80,
            CMD_CURSORMODE = 0x81,
            CMD_SWITCH_WIN_TO_TEXT = 0x90,
            CMD_SWITCH_TEXT_TO_WIN = 0x91,

            CMD_BLOCKDATA = 0x10,
            CMD_PAL_START = 0x11,
            CMD_PAL_END = 0xe0,
            CMD_BLOCKDATACGA = 0x13,
            CMD_BLOCKDATA256 = 0x14,
            CMD_TEXTMODE = 0xf0,
            CMD_GRAPHICSMODE = 0xf1,

            CMD_DISPMODE = 0xfe,
            CMD_OSMODE = 0xff,

            CMD_EXEC_ACK = 0x20,
            CMD_EXEC_DONE = 0x21
        };

        /// <summary>
        /// The low 12 bits (MSGBOX_MESSAGEID_MASK) hold a message number and the high bits hold
        /// options, so 0x40000001 combines MSGID_WAITINGFORPERMISSION with MSGBOX_WAIT_FOR_CONNECT.
        /// </summary>
        [Flags]
        public enum MessageId
        {
            MSGBOX_MESSAGEID_MASK = 0xfff,
            MSGBOX_WAIT_FOR_CONNECT = 0x40000000,
            MSGBOX_ALLOW_DISCONNECT = 0x20000000,
            MSGBOX_ALLOW_OK = 0x10000000,
            MSGID_WAITINGFORPERMISSION = 1
        }

        /// <summary>
        /// Operating mode reported by the host.
        /// </summary>
        public enum OSMode
        {
            /// <summary>
            /// The values run from 0 to 3 without gaps, so a host value above 3 matches no named
            /// member.
            /// </summary>
            OS_DOS = 0,
            OS_WINDOWS = 1,
            OS_DOS_VM = 2,
            OS_SSP2007 = 3
        }
    }
}
