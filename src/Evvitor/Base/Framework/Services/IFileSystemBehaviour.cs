using System.Collections.Generic;
using System.IO;
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.Services
{
	/// <summary>
	/// Describes behaviours for file storage.
	/// This should be implemented by a component of the container to manage any necessary storage requests.
	/// </summary>
	public interface IFileSystemBehaviour : IBehaviour
	{
		/// <summary>
		/// Adds an existing file, addressed by path, to a folder; the byte[] overload writes the
		/// content as well.
		/// </summary>
		bool AddFileToFolder(string folderPath, string filename);

		bool AddFileToFolder(string folderPath, byte[] data, string filename);


		/// <summary>
		///     Gets a The <see cref="Stream" /> to write a specific a file.
		/// </summary>
		/// <param name="filename" type="string">The filename as proper path and filename.</param>
		/// <param name="contentType">The content type for new created files</param>
		/// <param name="displayFilename">Not a path - only a simple display name for new created files</param>
		/// <returns>A <see cref="Stream" /> for writing the file.</returns>
		Stream Create(string filename, string contentType, string displayFilename);

		/// <summary>
		/// The bool results report success instead of throwing.
		/// </summary>
		bool CreateFolder(string folderPath);

		/// <summary>
		/// Returns the path of a local copy for code that needs a real file on disk.
		/// </summary>
		string CreateLocalTempCopy(string filename);

		/// <summary>
		/// Delete and DeleteFile both exist; which one handles which kind of path is up to the
		/// implementation.
		/// </summary>
		bool Delete(string filename);

		bool DeleteFile(string filePath);

		bool DeleteFolder(string folderPath);

		/// <summary>
		///     Gets information if a file with the specified file name exists.
		/// </summary>
		/// <param name="filename" type="string">The filename as proper path and filename.</param>
		/// <returns>
		///     true if a file with the specified file name exists; Otherwise, false.
		/// </returns>
		bool Exists(string filename);

		bool FileExists(string filePath);

		bool FolderExists(string folderPath);

		string GetExtension(string filename);

		IEnumerable<string> GetFilenamesFromFolder(string folderPath);

		IEnumerable<IFileProtocolFile> GetFilesFromFolder(string folderPath);

		/// <summary>
		///     Gets a The <see cref="Stream" /> to read from a specific a file.
		/// </summary>
		/// <param name="filename">The filename as proper path and filename.</param>
		/// <returns>A <see cref="Stream" /> for reading from the file.</returns>
		/// <exception cref="System.ArgumentException">No file exists with the specified filename.</exception>
		Stream Open(string filename);

		/// <summary>
		///     Gets a The <see cref="Stream" /> to write a specific a file.
		/// </summary>
		/// <param name="filename" type="string">The filename as proper path and filename.</param>
		/// <param name="contentType">The content type for new created files</param>
		/// <param name="displayFilename">Not a path - only a simple display name for new created files</param>
		/// <returns>A <see cref="Stream" /> for writing the file.</returns>
		Stream OpenOrCreate(string filename, string contentType, string displayFilename);


		/// <summary>
		/// Tells file paths from folder paths, so callers pick the matching file or folder member.
		/// </summary>
		bool IsFilePath(string path);

		bool IsFolderPath(string path);

		bool RemoveFileFromFolder(string folderPath, string filename);

		/// <summary>
		/// Writes the whole stream or array to the named file.
		/// </summary>
		bool Save(Stream stream, string filename);

		bool Save(byte[] data, string filename);
	}
}
