using System.Diagnostics.CodeAnalysis;

namespace Tallavel.Modules
{
	/// <summary>
	/// A binding for the <see cref="LoadableModule.RootPath" />, used for removing an installation.
	/// </summary>
	[ExcludeFromCodeCoverage]
	public class RemovalStub
	{
		/// <summary>
		/// Path is stored as given; nothing here checks it.
		/// </summary>
		public string Name { get; set; }
		public string Path { get; set; }
	}
}
