using Evvitor.Base.Framework.FrameworkServices.Services;

namespace Evvitor.Base.Framework.Services
{
	/// <summary>
	/// The protocol argument is where the generated PDF is looked up and stored.
	/// </summary>
	public interface IPdfGenerationService
	{
		/// <summary>
		///     Generates PDF file from source file based on the registered services.
		///     No PDF generation will be performed if file already exists.
		/// </summary>
		/// <param name="sourceFile"> The source file.</param>
		/// <param name="pdfFile"> The resulting PDF file.</param>
		/// <returns> Returns true if PDF file was generated or exists, false if no capable service was found.</returns>
		bool TryGeneratePdfFile(IFileProtocolFile sourceFile, StorageFileProtocol protocol, out IFileProtocolFile pdfFile);
	}
}
