/*
 * Defines the exception hierarchy for the network client. Every type here derives from
 * PrxNetClientException, whose constructors write the new exception to the debug log unless logIt
 * is false. Subclasses either use a fixed message from the strings resource or build the message
 * from an HRESULT-style code through HRESULT.GetProxyErrorString, storing that code in HResult.
 * TransportClosedException is the only one that turns logging off.
 */
using System;

using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Transport.PrxNetClient {

	// all of these can be initialized to include HRESULT
	public class PrxNetClientException : Exception {
		/// <summary>
		/// Logging runs inside the constructor, so an exception is logged when it is created, even
		/// if it is never thrown.
		/// </summary>
		public PrxNetClientException (String message, bool logIt = true) : base (message) {
			if (logIt)
				Debug.Log.WriteException (this);
		}
		public PrxNetClientException (String message, int hresult, bool logIt = true) : base (message) {
			HResult = hresult ;
			if (logIt)
				Debug.Log.WriteException (this);
		}
	}
	
	public class GenericException : PrxNetClientException {
		public GenericException (String message) : base (message) { }
	}

	public class PrxNetClientExceptionHRESULT : PrxNetClientException {
		public UInt32 ErrorCode ;
		/// <summary>
		/// The message is textAdd followed by the looked-up error text, so an empty textAdd gives
		/// just the lookup. ErrorCode holds the same bits as unsigned: an errCode of -1 becomes
		/// 0xFFFFFFFF.
		/// </summary>
		public PrxNetClientExceptionHRESULT (Int32 errCode, String textAdd = "")
			: base (textAdd + HRESULT.GetProxyErrorString (errCode), errCode) {
			ErrorCode = (UInt32) errCode ;
		}
	}


	public class FyiErrorException : PrxNetClientExceptionHRESULT {
		/// <summary>
		/// Puts strings.Error_FyiError in front of the error text for the code.
		/// </summary>
		public FyiErrorException (Int32 errCode) : base (errCode, strings.Error_FyiError) {
		}
	}
		
	public class FyiNonFatalErrorException : PrxNetClientExceptionHRESULT {
		public UInt32 RequestType;
		/// <summary>
		/// The unsigned code is cast to int in the default unchecked context, so a code with the
		/// high bit set becomes a negative HResult. ErrorCode restores the unsigned value, and the
		/// message has no prefix.
		/// </summary>
		public FyiNonFatalErrorException (uint reqType, uint errCode) : 
		base ((Int32) errCode, "") {
			RequestType = reqType;
		}
	}

	public class UnknownProtocolException : PrxNetClientException {
		/// <summary>
		/// Sets a fixed code as HResult, so callers can test for this case by code as well as by
		/// type.
		/// </summary>
		public UnknownProtocolException () : base (strings.Error_UnknownProtocol, unchecked ((int) 0xC004C000)) {
		}
	}

	public class BadProtocolTargetException : PrxNetClientException {
		/// <summary>
		/// Shares UnknownProtocolException's message but sets no HResult, so the two are told apart
		/// only by type.
		/// </summary>
		public BadProtocolTargetException () : base (strings.Error_UnknownProtocol) {
		}
	}

	public class AsfProtocolError : PrxNetClientException {
		public AsfProtocolError () : base (strings.Error_AsfProtocolError) {
			
		}

		/// <summary>
		/// Puts the extra detail into a format template from the strings resource.
		/// </summary>
		public AsfProtocolError (String additional) : base (
				String.Format (strings.Error_AsfProtocolError_Formatted, additional)) {
			
		}
	}

	public class UnsupportedScreenDataProtocolError : PrxNetClientException {
		public UnsupportedScreenDataProtocolError () : base (strings.Error_UnsupportedScreenDataProtocolError) {
			
		}
	}

	public class UnsupportedScreenModeError : PrxNetClientException {
		public UnsupportedScreenModeError () :
		base (strings.Error_UnsupportedScreenModeError) {
		}
	}
	
	public class UnsupportedRecordingFormatError : PrxNetClientException {
		public UnsupportedRecordingFormatError () :
		base (strings.Error_UnsupportedRecordingFormatError) {
		}
	}
	
	public class CredentialsDeniedException : PrxNetClientException {
		public CredentialsDeniedException (Int32 hresult) :
		base (strings.Error_CredentialsDenied) {
			HResult = hresult ;
		}
	}

	public class AccessDeniedException : PrxNetClientException {
		public AccessDeniedException (Int32 hresult) : 
		base (strings.Error_AccessDenied) {
			HResult = hresult ;
		}
	}

	public class UntrustedCertificateException : PrxNetClientException {
		/// <summary>
		/// The certificate error's code supplies both the message and HResult, and the whole
		/// ProxyCertError is kept for handlers that need more than the code.
		/// </summary>
		public UntrustedCertificateException (ProxyCertError proxyCertError) : 
				base (HRESULT.GetProxyErrorString (proxyCertError.Error)) {
			CertError = proxyCertError;
			HResult = proxyCertError.Error;
		}
		public ProxyCertError CertError { get; private set; }
	}

	public class FailedSSLAuthentication : PrxNetClientException {
		/// <summary>
		/// One constant feeds both the message lookup and HResult, so the two always agree.
		/// </summary>
		const int SslFailedAuth = unchecked ((int) 0xC004C030) ;

		public FailedSSLAuthentication () :
		base (HRESULT.GetProxyErrorString (SslFailedAuth)) {
			HResult = SslFailedAuth ;
		}
	}

	public class TransportClosedException : PrxNetClientException {
		/// <summary>
		/// Passes logIt false, so closing the transport leaves no exception entry in the debug log.
		/// </summary>
		public TransportClosedException () : base (strings.Error_TransportIsClosed, false) {
		}
	}
}
