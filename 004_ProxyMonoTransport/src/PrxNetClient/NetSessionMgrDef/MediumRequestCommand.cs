/*
 * Byte-sized request command codes. Codes 0 through 8 run in sequence, and 17 and 18 follow for
 * the WIN_ variants. REQ_DELAY, REQ_SUPPRESS and REQ_BLANKING match ApplicationOption's values 4,
 * 5 and 7.
 */
namespace Proxy.Mono.Transport.PrxNetClient.NetSessionMgrDef
{
    public enum MediumRequestCommand : byte
    {
        REQ_KEYBD_EVENT = 0,
        REQ_MOUSE_EVENT = 1,
        REQ_EXEC_LAUNCH = 2,
        REQ_REBOOT = 3,
        REQ_DELAY = 4,
        REQ_SUPPRESS = 5,
        REQ_SCANCODE_EVENT = 6,
        REQ_BLANKING = 7,
        REQ_EXEC_EXTRAINFO = 8,

        REQ_WIN_KEYBD_EVENT = 17,
        REQ_WIN_MOUSE_EVENT = 18
    }
}
