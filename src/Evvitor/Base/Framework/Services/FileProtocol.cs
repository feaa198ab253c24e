/*
 * Contracts for a keyed file store. IFileProtocol adds, reads, lists and deletes files and folders
 * by string key, and reports through CanAdd and CanDelete whether adding and deleting are offered.
 * Each stored file comes back as an IFileProtocolFile that links back to its protocol through
 * Owner. IFileInfo stands apart as a plain pair of bytes and a file name.
 */
using System.Collections.Generic;
using System.IO;

namespace Evvitor.Base.Framework.Services
{
	public interface IFileInfo
	{
		byte[] Data { get; }

		string Filename { get; }
	}

	public interface IFileProtocol
	{
		bool CanAdd { get; }

		bool CanDelete { get; }

		string Key { get; }

		IFileProtocolFile Add(string name,
			string contentType,
			byte[] content);

		IFileProtocolFile Add(string name,
			string contentType,
			Stream content);

		/// <summary>
		/// These overloads take the key from the caller; the two above take none, so the
		/// implementation chooses the key.
		/// </summary>
		IFileProtocolFile Add(string name, 
			string contentType, 
			byte[] content, 
			string key);

		IFileProtocolFile Add(string name,
			string contentType,
			Stream content,
			string key);

		/// <summary>
		/// Files are placed into a folder by passing an existing file object, so the file has to be
		/// added before this call.
		/// </summary>
		bool AddFileToFolder(string folderKey, IFileProtocolFile file);

		bool ContainsKey(string key);
		
		bool CreateFolder(string key);

		bool Delete(string key);

		bool DeleteFolder(string key);

		bool FolderExists(string key);

		IEnumerable<IFileProtocolFile> GetAllFiles();

		/// <summary>
		/// The byte and stream readers offer two ways to read the content stored under the same
		/// key.
		/// </summary>
		byte[] GetAsBytes(string key);

		Stream GetAsStream(string key);

		string GetExtension(string key);

		IFileProtocolFile GetFile(string key);

		IEnumerable<IFileProtocolFile> GetFilesFromFolder(string folderKey);

		bool IsFilePath(string path);
        bool IsFolderPath(string path);
    }

	public interface IFileProtocolFile
	{
		string ContentType { get; }

		string Key { get; }

		string Name { get; }

		IFileProtocol Owner { get; }

		string ShortName { get; }

		string Uri { get; }
	}
}
