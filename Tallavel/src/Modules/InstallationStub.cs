using System.Diagnostics.CodeAnalysis;

namespace Tallavel.Modules
{
    /// <summary>
    /// A binding for the <see cref="LoadableModule.RootPath" />, used for hosting an installation zip.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class InstallationStub
    {
        /// <summary>
        /// Both values are stored as set; nothing here checks ZipPath.
        /// </summary>
        public string Name { get; set; }
        public string ZipPath { get; set; }
    }
}
