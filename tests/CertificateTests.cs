using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Tallavel.CloudInventoryModule.Storage;
using Tallavel.Security;
using Xunit;

namespace Tallavel.Tests
{
    /// <summary>
    /// The module check. The build signs the modules with the certificate of tools/setup-signing.sh,
    /// which must have run (it also makes this machine trust that certificate).
    /// </summary>
    public class CertificateTests : IDisposable
    {
        private static readonly string _module = new Uri(typeof(CloudInventoryStore).Assembly.CodeBase).LocalPath;
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "certificate_tests_" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private static bool Check(string path) => DefaultCertificateValidator.Instance.CheckFileCertificate(path);

        private string UnsignedCopy()
        {
            var file = File.ReadAllBytes(_module);
            var certificateEntry = BitConverter.ToInt32(file, 0x3c) + 24 + 128;
            var table = BitConverter.ToInt32(file, certificateEntry);
            Array.Clear(file, certificateEntry, 8);
            var path = Path.Combine(_dir, "unsigned.dll");
            File.WriteAllBytes(path, file.Take(table).ToArray());
            return path;
        }

        private void Run(string tool, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(tool, arguments) { WorkingDirectory = _dir, UseShellExecute = false, RedirectStandardOutput = true });
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        [Fact]
        public void ModuleSignedByTheSetupCertificate_Passes()
        {
            Assert.True(Check(_module));
        }

        [Fact]
        public void UnsignedCopy_IsRefused()
        {
            Assert.False(Check(UnsignedCopy()));
        }

        [Fact]
        public void ModifiedCopy_IsRefused()
        {
            var file = File.ReadAllBytes(_module);
            file[file.Length / 2] ^= 1;
            var path = Path.Combine(_dir, "modified.dll");
            File.WriteAllBytes(path, file);

            Assert.False(Check(path));
        }

        [Fact]
        public void FileSignedByAnotherTallavelCertificate_IsRefused()
        {
            var path = UnsignedCopy();
            Run("makecert", "-r -n CN=Tallavel -sv other.pvk other.cer");
            Run("cert2spc", "other.cer other.spc");
            Run("signcode", "-spc other.spc -v other.pvk -a sha256 unsigned.dll");
            Assert.Equal("CN=Tallavel", X509Certificate.CreateFromSignedFile(path).Subject);

            Assert.False(Check(path));
        }
    }
}
