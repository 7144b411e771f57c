using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using NLog;

namespace Tallavel.Security
{
    /// <summary>
    /// Strings kept at rest with DPAPI, readable by any account of this machine and by no other machine.
    /// </summary>
    public static class StringEncryption
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Base64 of the DPAPI-protected UTF-8 bytes (LocalMachine scope).
        /// </summary>
        public static string EncryptString(string value)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.LocalMachine));
        }

        /// <summary>
        /// The plain text of a string from EncryptString, or null when it can't be decrypted.
        /// </summary>
        public static SecureString DecryptString(string encrypted, DataProtectionScope scope)
        {
            try
            {
                var secure = new SecureString();
                foreach (var c in Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, scope)))
                {
                    secure.AppendChar(c);
                }
                secure.MakeReadOnly();
                return secure;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Could not decrypt the string");
                return null;
            }
        }

        public static string FromSecureString(SecureString value)
        {
            if (value == null)
            {
                return null;
            }

            var pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
