using System;
using System.Runtime.InteropServices;

namespace Tallavel.Security
{
    /// <summary>
    /// crypt32 declarations (Windows only: Mono has no crypt32).
    /// </summary>
    public static class WinCrypt
    {
        public const string SzOidRsaSigningTime = "1.2.840.113549.1.9.5";
        public const string SzOidRsaCounterSign = "1.2.840.113549.1.9.6";

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CryptQueryObject(int dwObjectType, IntPtr pvObject, int dwExpectedContentTypeFlags, int dwExpectedFormatTypeFlags, int dwFlags,
            out int pdwMsgAndCertEncodingType, out int pdwContentType, out int pdwFormatType, ref IntPtr phCertStore, ref IntPtr phMsg, ref IntPtr ppvContext);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CryptMsgGetParam(IntPtr hCryptMsg, int dwParamType, int dwIndex, IntPtr pvData, ref int pcbData);

        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CryptMsgGetParam(IntPtr hCryptMsg, int dwParamType, int dwIndex, [In, Out] byte[] pvData, ref int pcbData);
    }
}
