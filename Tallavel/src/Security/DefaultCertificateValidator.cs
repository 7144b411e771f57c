using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using NLog;
using Tallavel.Utilities.Api;

namespace Tallavel.Security
{
    /// <summary>
    /// Accepts a file only when its Authenticode signature is intact (the signer's signature and the
    /// signed hash of the file both check out), the signer's certificate names Tallavel and the
    /// certificate's chain builds to a root this machine trusts. Works the same on .NET and Mono.
    /// </summary>
    public class DefaultCertificateValidator : ICertificateValidator
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly Regex _signerName = new Regex(@"^Tallavel\b");

        public static DefaultCertificateValidator Instance { get; } = new DefaultCertificateValidator();

        public bool CheckFileCertificate(string path)
        {
            try
            {
                var signature = ReadVerifiedSignature(File.ReadAllBytes(path));
                if (signature == null)
                {
                    _logger.Warn("{0} has no valid signature", path);
                    return false;
                }

                var certificate = signature.SignerInfos[0].Certificate;
                if (!_signerName.IsMatch(certificate.GetNameInfo(X509NameType.SimpleName, false)))
                {
                    _logger.Warn("{0} is signed by {1}, not by Tallavel", path, certificate.Subject);
                    return false;
                }

                using (var chain = new X509Chain())
                {
                    // Revocation lists are not fetched: the check must not depend on the network.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    if (!chain.Build(certificate))
                    {
                        _logger.Warn("The certificate of {0} is not trusted: {1}", path, string.Join(", ", chain.ChainStatus.Select(s => s.Status)));
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex, "Could not check the certificate of {0}", path);
                return false;
            }
        }

        /// <summary>
        /// The Authenticode signature of a PE file (the PKCS#7 message in its certificate table), or null when
        /// the file is not signed or its content no longer matches the signed hash. Throws when the signer's
        /// signature is broken.
        /// </summary>
        private static SignedCms ReadVerifiedSignature(byte[] file)
        {
            var peHeader = BitConverter.ToInt32(file, 0x3c);
            if (file[0] != 'M' || file[1] != 'Z' || BitConverter.ToUInt32(file, peHeader) != 0x4550)
            {
                return null;
            }

            var optionalHeader = peHeader + 24;
            var checksum = optionalHeader + 64;
            var certificateEntry = optionalHeader + (BitConverter.ToUInt16(file, optionalHeader) == 0x20b ? 144 : 128);
            var table = BitConverter.ToInt32(file, certificateEntry);
            var tableSize = BitConverter.ToInt32(file, certificateEntry + 4);
            if (table <= certificateEntry || tableSize <= 8 || table + tableSize > file.Length)
            {
                return null;
            }

            // The table's first entry (WIN_CERTIFICATE): its length, 4 more bytes of header, the PKCS#7 message.
            var signature = new SignedCms();
            signature.Decode(file.Skip(table + 8).Take(BitConverter.ToInt32(file, table) - 8).ToArray());
            signature.CheckSignature(true);

            // The signed hash covers the whole file except the checksum, the certificate table entry and the table.
            using (var hash = HashAlgorithm.Create(signature.SignerInfos[0].DigestAlgorithm.FriendlyName))
            {
                hash.TransformBlock(file, 0, checksum, null, 0);
                hash.TransformBlock(file, checksum + 4, certificateEntry - checksum - 4, null, 0);
                hash.TransformBlock(file, certificateEntry + 8, table - certificateEntry - 8, null, 0);
                hash.TransformFinalBlock(file, table + tableSize, file.Length - table - tableSize);

                // The signed content (SpcIndirectDataContent) ends with the digest of the file.
                var content = signature.ContentInfo.Content;
                var signedHash = content.Skip(content.Length - hash.Hash.Length);
                return signedHash.SequenceEqual(hash.Hash) ? signature : null;
            }
        }
    }
}
