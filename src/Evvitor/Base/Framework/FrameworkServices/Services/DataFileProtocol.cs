/*
 * Exposes files under the application's data folder as a protocol whose keys are relative paths
 * with "__" in place of directory separators. FromKey turns a key into a path under the data
 * folder and rejects any path that resolves outside it. ToKey and ToName reverse the mapping for
 * the DataFile descriptors returned by GetFile and by the listing methods. Adding and deleting
 * files are not supported. Folders can be created, checked and deleted, with a blank key meaning
 * the data folder itself.
 */
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Services
{
	public class DataFileProtocol : IFileProtocol
	{
		/// <summary>
		/// Stands in for a directory separator inside a key, so "reports__a.pdf" names
		/// reports/a.pdf.
		/// </summary>
		private const string DIR_SEPARATOR = "__";

		private readonly FileProtocolSetting _setting;

		/// <summary>
		/// Descriptor built from a full file path, with Key, Name and ContentType all derived from
		/// that path on each access.
		/// </summary>
		private class DataFile : IFileProtocolFile
		{
			private readonly string _filePath;

			public DataFile(string filePath, IFileProtocol owner)
			{
				if (string.IsNullOrWhiteSpace(filePath))
				{
					throw new ParameterException("filePath", ".ctor");
				}

				if (owner == null)
				{
					throw new ParameterException("owner", ".ctor");
				}

				_filePath = filePath;
				Owner = owner;
			}

			public string ContentType => MimeTypeUtility.GetMIMEType(_filePath, null);

			public string Key => ToKey(_filePath);

			public string Name => ToName(_filePath);
			public IFileProtocol Owner { get; private set; }
			public string ShortName => Path.GetFileNameWithoutExtension(_filePath);
			public string Uri => Owner.Key + "://" + Key;
		}

		public DataFileProtocol(FileProtocolSetting setting)
		{
			if (setting == null)
			{
				throw new ParameterException("setting", ".ctor");
			}

			_setting = setting;
		}

		public bool CanAdd => false;

		public bool CanDelete => false;

		public string Key => _setting.Key;

		private static string FromKey(string key)
		{
			if (key == null)
			{
				throw new ParameterException("key", nameof(FromKey));
			}

			string fullKey = key.Replace(DIR_SEPARATOR, Path.DirectorySeparatorChar.ToString());
			// For example, "reports__a.pdf" becomes "reports\a.pdf" on Windows and is then joined
			// to the data folder.
			string filePath = Path.Combine(ApplicationPaths.DataFolder, fullKey);

			// Rejects keys whose resolved path, for example one containing ".." segments, ends up
			// outside the data folder.
			if (!IsInsideDataFolder(filePath))
			{
				throw new ParameterException("key", nameof(FromKey));
			}

			return filePath;
		}

		private static bool IsInsideDataFolder(string path)
		{
			string dataFolder = ApplicationPaths.DataFolder;
			// Both paths are made absolute and have trailing separators trimmed, and a blank value
			// counts as the current directory. A path then passes only if it equals the data
			// folder or starts with it followed by a separator, ignoring case, so a sibling folder
			// such as "data2" does not pass.
			string baseDir = Path.GetFullPath(string.IsNullOrEmpty(dataFolder) ? "." : dataFolder)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			string fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

			return fullPath.Equals(baseDir, StringComparison.OrdinalIgnoreCase)
				|| fullPath.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
		}

		private static string FromName(string name)
		{
			// Reverses ToName, so "reports - a.pdf" becomes the key "reports__a.pdf".
			var key = name.Replace(" - ", DIR_SEPARATOR);
			return FromKey(key);
		}

		private static string ToKey(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				throw new ParameterException("path", nameof(ToKey));
			}

			// Both sides are lowercased, so keys come out lowercase whatever the case on disk.
			path = Path.GetFullPath(new Uri(path).LocalPath)
					  .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
					  .ToLower();

			var dir = Path.GetFullPath(new Uri(ApplicationPaths.DataFolder).LocalPath)
					  .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
					  .ToLower();

			if (!path.StartsWith(dir))
			{
				// A path outside the data folder is returned as its full lowercased path rather
				// than as a relative key.
				return path;
			}

			string key = path.Substring(dir.Length).Replace(Path.DirectorySeparatorChar.ToString(), DIR_SEPARATOR)
				.Replace(Path.AltDirectorySeparatorChar.ToString(), DIR_SEPARATOR);

			// Strips the "__" left by the leading separator, e.g. "\reports\a.pdf" gives
			// "reports__a.pdf".
			return key.StartsWith(DIR_SEPARATOR) ? key.Substring(DIR_SEPARATOR.Length) : key;
		}

		private static string ToName(string path)
		{
			var key = ToKey(path);
			// Shows the folder levels as " - ", so "reports__a.pdf" becomes "reports - a.pdf".
			return key.Replace(DIR_SEPARATOR, " - ");
		}

		public IFileProtocolFile Add(string name, string contentType, byte[] content)
		{
			throw new NotSupportedException();
		}

		public IFileProtocolFile Add(string name, string contentType, Stream content)
		{
			throw new NotSupportedException();
		}

		public IFileProtocolFile Add(string name, string contentType, byte[] content, string key)
		{
			throw new NotSupportedException();
		}

		public IFileProtocolFile Add(string name, string contentType, Stream content, string key)
		{
			throw new NotSupportedException();
		}

		public bool AddFileToFolder(string folderKey, IFileProtocolFile file)
		{
			// Always reports failure instead of throwing, unlike the Add overloads.
			return false;
		}

		public bool ContainsKey(string key)
		{
			if (key == null)
			{
				return false;
			}

			// An invalid key makes FromKey throw ParameterException here rather than return false.
			var fi = new FileInfo(FromKey(key));
			return fi.Exists;
		}

		public bool CreateFolder(string key)
		{
			var di = new DirectoryInfo(string.IsNullOrWhiteSpace(key) ? ApplicationPaths.DataFolder : Path.Combine(ApplicationPaths.DataFolder, FromKey(key)));

			// Returns false both when the folder already exists and when creating it fails.
			if (!di.Exists)
			{
				try
				{
					di.Create();
					return true;
				}
				catch (Exception)
				{
					return false;
				}
			}

			return false;
		}

		public bool Delete(string key)
		{
			throw new NotSupportedException();
		}

		public bool DeleteFolder(string key)
		{
			var di = new DirectoryInfo(string.IsNullOrWhiteSpace(key) ? ApplicationPaths.DataFolder : Path.Combine(ApplicationPaths.DataFolder, FromKey(key)));

			if (di.Exists)
			{
				try
				{
					// A non-recursive delete, so a folder that still has contents raises an error,
					// which is caught and reported as false.
					di.Delete();
					return true;
				}
				catch (Exception)
				{
					return false;
				}
			}

			return false;
		}

		public bool FolderExists(string key)
		{
			var di = new DirectoryInfo(string.IsNullOrWhiteSpace(key) ? ApplicationPaths.DataFolder : Path.Combine(ApplicationPaths.DataFolder, FromKey(key)));
			return di.Exists;
		}

		public IEnumerable<IFileProtocolFile> GetAllFiles()
		{
			// Walks every subfolder, whereas GetFilesFromFolder lists only the folder's own files.
			IEnumerable<string> fileNames = Directory.GetFiles(ApplicationPaths.DataFolder, "*.*", SearchOption.AllDirectories).AsEnumerable();
			return fileNames.Select(f => new DataFile(f, this));
		}

		public byte[] GetAsBytes(string key)
		{
			if (key == null)
			{
				throw new ParameterException("key", nameof(GetAsBytes));
			}

			var fi = new FileInfo(FromKey(key));

			if (fi.Exists == false)
			{
				// A missing file throws here, whereas GetAsStream returns null for the same case.
				throw new InvalidOperationException();
			}

			return File.ReadAllBytes(fi.FullName);
		}

		public Stream GetAsStream(string key)
		{
			if (key == null)
			{
				throw new ParameterException("key", nameof(GetAsStream));
			}

			var fi = new FileInfo(FromKey(key));

			if (fi.Exists == false)
			{
				return null;
			}

			// The caller owns the returned FileStream and must dispose it.
			return new FileStream(fi.FullName, FileMode.Open, FileAccess.Read);
		}

		public string GetExtension(string key)
		{
			// Returns the extension without its dot, for example "pdf", or null for a blank key.
			return string.IsNullOrWhiteSpace(key) ? null : Path.GetExtension(FromKey(key)).TrimStart('.');
		}

		public IFileProtocolFile GetFile(string key)
		{
			return new DataFile(FromKey(key), this);
		}

		public IEnumerable<IFileProtocolFile> GetFilesFromFolder(string folderKey)
		{
			var di = new DirectoryInfo(string.IsNullOrWhiteSpace(folderKey) ? ApplicationPaths.DataFolder : Path.Combine(ApplicationPaths.DataFolder, FromKey(folderKey)));

			if (!di.Exists)
			{
				// A folder that does not exist yields an empty sequence instead of an error.
				return Enumerable.Empty<IFileProtocolFile>();
			}

			return di.GetFiles("*.*").Select(f => new DataFile(f.FullName, this));
		}

		public bool IsFilePath(string path)
		{
			return !IsFolderPath(path);
		}

		public bool IsFolderPath(string path)
		{
			// Decides by extension alone, so "reports" counts as a folder, "a.pdf" as a file, and
			// a file without an extension counts as a folder.
			return string.IsNullOrWhiteSpace(Path.GetExtension(path));
		}
	}
}
