/*
 * Remote-control option codes stored as ushort. The second group are aliases that share numbers
 * with the first, so SuppressScreen and REMOTECONTROL_BLANKING are both 0x0007.
 * REMOTECONTROL_DELAY has no alias.
 */
namespace Proxy.Mono.Transport.PrxNetClient.NetSessionMgrDef
{
    public enum ApplicationOption : ushort
    {
        REMOTECONTROL_DELAY = 0x0004,
        REMOTECONTROL_SUPPRESS = 0x0005,
        REMOTECONTROL_BLANKING = 0x0007,
        REMOTECONTROL_VISUALEFFECTS = 0x0020,
        REMOTECONTROL_HOSTCAPS = 0x0028,

        // The client SDK's names for the same options.
        MuteVisualEffect = REMOTECONTROL_VISUALEFFECTS,
        DisableInputSuppression = REMOTECONTROL_SUPPRESS,
        SuppressScreen = REMOTECONTROL_BLANKING,
        ServiceFeatures = REMOTECONTROL_HOSTCAPS,
    }
}
