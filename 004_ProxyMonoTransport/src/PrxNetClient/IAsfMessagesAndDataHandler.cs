/*
 * Lists one callback per parsed ASF message kind, grouped by name into timing, data,
 * medium-control, medium-request, medium start and stop, system FYI and system request calls. Only
 * OnDataMessage, OnSysFyiTls and OnSysReqTls return a Task; the rest return nothing to await.
 */
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient.Asf;

namespace Proxy.Mono.Transport.PrxNetClient
{
    /// <summary>
    /// Receives what AsfDataReader parses: one call per message, data blocks through OnDataMessage.
    /// </summary>
    internal interface IAsfMessagesAndDataHandler
    {
        void OnAsfTick(ASF_TICK tick);
        void OnAsfTime(ASF_TIME time);
        /// <summary>
        /// A data block arrives as a byte array, and the returned task lets the caller wait for its
        /// processing before reading on.
        /// </summary>
        Task OnDataMessage(byte[] dataMessage);
        void OnMediumChange(ASF_MEDIUM_CHANGE medChange);
        void OnMediumControlFyiActualProtocol(ASF_MED_FYI_ACTUAL_PROTOCOL actualProtocol);
        void OnMediumControlFyiActualScreenParameters(ASF_MED_FYI_ACTUALSCREENPARAMETERS payload);
        /// <summary>
        /// Control ids, active ids and viewer joints each come in a Guid form and a 64-bit form,
        /// with one call per form.
        /// </summary>
        void OnMediumControlFyiControlIdGuid(ASF_MED_FYI_CONTROLID_GUID controlIdGuid);
        void OnMediumControlFyiControlIdI64(ASF_MED_FYI_CONTROLID_I64 controlIdI64);
        void OnMediumControlFyiMetadata(ASF_MED_FYI_METADATA metadata);
        void OnMediumControlFyiScreenComplete(ASF_MED_FYI_SCREENCOMPLETE screenComplete);
        void OnMediumControlFyiScreenResolution(ASF_MED_FYI_SCREENRESOLUTION screenRes);
        void OnMediumControlFyiShowMessage(ASF_MED_FYI_SHOWMESSAGE showMessage);
        void OnMediumControlReqStart(ASF_MEDIUM_REQ_START reqStart);
        void OnMediumControlReqStop(ASF_MEDIUM_REQ_STOP reqStop);
        void OnMediumControlRestrictRights(ASF_MED_RESTRICT_RIGHTS restrictRights);
        void OnMediumControlRestrictRightsExtended(ASF_MED_RESTRICT_RIGHTS_EXTENDED restrictRights);
        void OnMediumControlSetCompression(ASF_PAYLOAD_SET_COMPRESSION setCompression);
        void OnMediumRequestAutocheckpoint(ASF_MED_REQ_AUTOCHECKPOINT autocheckpoint);
        void OnMediumRequestCommand(ASF_MED_REQ_COMMAND medReqCommand);
        void OnMediumRequestGrantControl(ASF_MED_REQ_GRANTCONTROL grantControl);
        /// <summary>
        /// Release-control requests arrive with the general ASF_MEDIUM_CONTROL payload.
        /// </summary>
        void OnMediumRequestReleaseControl(ASF_MEDIUM_CONTROL releaseControl);
        void OnMediumRequestScreenparameters(ASF_MED_REQ_SCREENPARAMETERS screenParameters);
        void OnMediumStart(ASF_MEDIUM_START mediumStart);
        void OnMediumStop(ASF_MEDIUM_STOP mediumStop);
        void OnSysFyiAcp(ASF_FYI_ACP acp);
        void OnSysFyiActiveIdGuid(ASF_FYI_ACTIVEID_GUID activeIdGuidMessage);
        void OnSysFyiActiveIdI64(ASF_FYI_ACTIVEID_I64 activeIdI64);
        void OnSysFyiAppOptions(ASF_FYI_APPOPTIONS appOptions);
        void OnSysFyiAppSinkAttached(ASF_FYI_APPSINKATTACHED appSinkAttached);
        void OnSysFyiApplications(ASF_FYI_APPLICATIONS applications);
        void OnSysFyiConnectProgress(ASF_FYI_CONNECTPROGRESS connectProgress);
        /// <summary>
        /// End of session and keep-alive carry no payload.
        /// </summary>
        void OnSysFyiEndOfSession();
        void OnSysFyiErrorCode(ASF_FYI_ERRORCODE errorCode);
        void OnSysFyiKeepAlive();
        void OnSysFyiNonFatalError(ASF_FYI_NONFATALERROR nonFatalError);
        void OnSysFyiSessionLength(ASF_FYI_SESSIONLENGTH sessionLength);
        /// <summary>
        /// The TLS notice and the TLS request return Tasks, so the caller can wait for them to
        /// finish before reading further.
        /// </summary>
        Task OnSysFyiTls();
        void OnSysFyiTrialInformation(ASF_FYI_TRIALINFORMATION trialInformation);
        void OnSysFyiUserId(ASF_FYI_USER_ID userId);
        void OnSysFyiUserIdEx(ASF_FYI_USER_ID_EX userIdEx);
        void OnSysFyiVersion(ASF_FYI_VERSION version);
        void OnSysFyiVersionDetail(ASF_FYI_VERSIONDETAIL versionDetail);
        void OnSysFyiViewerEnteredJointGuid(ASF_FYI_VIEWER_ENTERED_JOINT_GUID viewerJoint);
        void OnSysFyiViewerEnteredJointI64(ASF_FYI_VIEWER_ENTERED_JOINT_I64 viewerJoint);
        /// <summary>
        /// Left-joint notices take the same payload types as entered-joint notices.
        /// </summary>
        void OnSysFyiViewerLeftJointGuid(ASF_FYI_VIEWER_ENTERED_JOINT_GUID viewerJoint);
        void OnSysFyiViewerLeftJointI64(ASF_FYI_VIEWER_ENTERED_JOINT_I64 viewerJoint);
        void OnSysReqAppOptions(ASF_SYS_REQ_APPOPTIONS appOptions);
        void OnSysReqApplication(ASF_REQ_APPLICATION reqApplication);
        void OnSysReqConnect(ASF_REQ_CONNECT reqConnect);
        /// <summary>
        /// Encryption requests and encryption settings share the ASF_SET_OR_REQ_ENCRYPTION payload.
        /// </summary>
        void OnSysReqEncryption(ASF_SET_OR_REQ_ENCRYPTION encryption);
        void OnSysReqPauseTime(ASF_REQ_PAUSETIME pauseTime);
        void OnSysReqResumeTime(ASF_REQ_RESUMETIME resumeTime);
        Task OnSysReqTls();
        /// <summary>
        /// The version check arrives as the WITH_STORAGE variant of the payload.
        /// </summary>
        void OnSysReqVersionCheck(ASF_REQ_VERSION_CHECK_WITH_STORAGE versionCheck);
        void OnSysSetEncryption(ASF_SET_OR_REQ_ENCRYPTION encryption);
        void OnSysSetPlayTime(ASF_SET_PLAYTIME playTime);
    }
}
