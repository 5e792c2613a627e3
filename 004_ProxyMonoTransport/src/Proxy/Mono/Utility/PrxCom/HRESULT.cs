/*
 * Keeps error codes and a code page as constants in nested static classes, and turns an error code
 * into the text shown for it.
 */
namespace Proxy.Mono.Utility.PrxCom
{
	public static class HRESULT
	{
		/// <summary>
		/// The text shown for an error code.
		/// </summary>
		public static string GetProxyErrorString(int errorCode)
		{
			// X8 prints eight hex digits, so a negative code shows in two's complement: -1 gives "
			// (error 0xFFFFFFFF)".
			return string.Format(" (error 0x{0:X8})", errorCode);
		}
	}

	public static class HResult
	{
		public const uint E_ACCESSDENIED = 0x80070005;
	}

	public static class ErrorCodes
	{
		public static class Types
		{
			public enum HRESULT : int
			{
				CONNECTION_CLOSED = unchecked((int)0xC004C010)
			}
		}
	}

	public static class ACP
	{
		public static class Types
		{
			public enum CODEPAGE : uint
			{
				Acp1252 = 1252
			}
		}
	}
}
