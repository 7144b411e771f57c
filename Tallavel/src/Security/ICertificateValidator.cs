namespace Tallavel.Security
{
    /// <summary>
    ///     Interface, completing verifiers handle the actual verification of the cert
    /// </summary>
    public interface ICertificateValidator
    {
        /// <summary>
        ///     Checks the certificate
        /// </summary>
        /// <param name="path">Path of the file to check</param>
        /// <returns>True if the certificate checks out, false if not</returns>
        bool CheckFileCertificate(string path);
    }
}
