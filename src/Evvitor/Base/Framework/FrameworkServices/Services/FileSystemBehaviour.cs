using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace Evvitor.Base.Framework.FrameworkServices.Services
{
	/// <summary>
	/// Routes each path in a fixed order: a registered file protocol from a valid context first,
	/// then http/https addresses, then the local disk; Exists and the open members take a base64
	/// name's bytes from the name itself. Most members log failures and return false, null or an
	/// empty result; Create, Open and OpenData log and rethrow instead.
	/// </summary>
	public class FileSystemBehaviour : BehaviourBase, IFileSystemBehaviour
	{
		private readonly BehaviourSetting _settings;

		public FileSystemBehaviour(IContext context, BehaviourSetting settings) : base(context) {
			_settings = settings;
		}

		/// <summary>
		/// Stores data as a new file named filename inside folderPath. For a protocol folder the
		/// bytes are first added as a protocol file with no content type and then linked under the
		/// folder key; a null from Add gives false. On disk it never overwrites: an existing file,
		/// a missing folder or a web address all give false.
		/// </summary>
		public bool AddFileToFolder(string folderPath, byte[] data, string filename) {
			try {
				var context = Context;
				if (context != null && context.IsValid && FileSystemUtility.TryGetFileProtocol(context.FileProtocols, folderPath, out var firstKey, out var firstProtocol)) {
					var file = firstProtocol.Add(filename, null, data);
					if (file == null)
						return false;
					return firstProtocol.AddFileToFolder(firstKey, file);
				}
				if (folderPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || folderPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
					return false;
				if (Directory.Exists(folderPath)) {
					var file = Path.Combine(folderPath, filename);
					if (File.Exists(file))
						return false;
					File.WriteAllBytes(file, data);
					return true;
				}
				return false;
			}
			catch (Exception e) {
                Utilities.LoggingUtility.LogException(e);
				return false;
			}
		}

		/// <summary>
		/// Copies an existing file, given by its name, into folderPath. The protocol branch needs
		/// both names to resolve: the source file object is fetched from its own protocol and
		/// linked under the folder's key, which may belong to a different protocol. If only one
		/// name resolves, control falls through to the web and disk checks on folderPath.
		/// </summary>
		public bool AddFileToFolder(string folderPath, string filename) {
			try {
				var context = Context;
				if (context != null && context.IsValid && FileSystemUtility.TryGetFileProtocol(context.FileProtocols, folderPath, out var key, out var protocol)
					&& FileSystemUtility.TryGetFileProtocol(context.FileProtocols, filename, out var filenameKey, out var filenameProtocol)) {
					var file = filenameProtocol.GetFile(filenameKey);
					if (file == null)
						return false;
					return protocol.AddFileToFolder(key, file);
				}
				if (folderPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || folderPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
					return false;
				if (Directory.Exists(folderPath)) {
					// GetExtension strips the leading dot, so the dot is put back between name and
					// extension: "report.pdf" stays "report.pdf".
					var sextension = GetExtension(filename);
					// GetFileNameWithoutExtension also drops the directory, so a source
					// "C:\in\a.txt" lands as "a.txt" in the target folder, and "notes" with no
					// extension stays "notes".
					var sfilename = string.IsNullOrEmpty(sextension) ? Path.GetFileNameWithoutExtension(filename) : string.Format("{0}.{1}", Path.GetFileNameWithoutExtension(filename), sextension);
					var sfile = Path.Combine(folderPath, sfilename);
					if (File.Exists(sfile))
						return false;
					var data = OpenData(filename);
					File.WriteAllBytes(sfile, data);
					return true;
				}
				return false;
			}
			catch (Exception e) {
                Utilities.LoggingUtility.LogException(e);
				return false;
			}
		}

		public Stream Create(string filename, string contentType, string displayFilename) {
			try {
				if (Exists(filename))
					throw new InvalidOperationException(string.Format("Could not create the file '{0}' because the file already exits.", filename));
				var context = Context;
				if (context != null && context.IsValid && FileSystemUtility.TryGetFileProtocol(context.FileProtocols, filename, out var key, out var protocol)) {
					if (protocol != null)
						protocol.Add(displayFilename, contentType, new byte[] { }, key);
					var result = protocol?.GetAsStream(key);
					return result ?? Stream.Null;
				}
				if (filename.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || filename.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
					throw new NotSupportedException("You cannot create a file on http or https location.");
				if (filename.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
					filename = new Uri(filename).AbsolutePath;
				// FileMode.CreateNew makes the open itself throw if the file appeared after the
				// Exists check.
				return new FileStream(filename, FileMode.CreateNew);
			}
			catch (Exception e) {
                Utilities.LoggingUtility.LogException(e);
				throw;
			}
		}

		/// <summary>
		/// FolderExists is false for any relative disk path, so such a path still reaches
		/// Directory.CreateDirectory and is created relative to the working directory.
		/// </summary>
		public bool CreateFolder(string folderPath) {
			try {
				if (FolderExists(folderPath))
					return false;
				var context = Context;
				if (context != null && context.IsValid && FileSystemUtility.TryGetFileProtocol(context.FileProtocols, folderPath, out var key, out var protocol))
					return protocol.CreateFolder(key);
				if (folderPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || folderPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
					return false;
				// CreateDirectory also creates any missing parent folders.
				Directory.CreateDirectory(folderPath);
				return true;
			}
			catch (Exception e) {
                Utilities.LoggingUtility.LogException(e);
				return false;
			}
		}

		/// <summary>
		/// Copies any readable name (protocol, web, base64 or disk) into a fresh file from
		/// Path.GetTempFileName and returns that path, or null when Exists says no. There is no
		/// catch here, so a failure in OpenData, already logged there, reaches the caller, and
		/// nothing in this class deletes the temp file.
		/// </summary>
		public string CreateLocalTempCopy(string filename) {
			if (!Exists(filename))
				return null;
			var data = OpenData(filename);
			var temp = Path.GetTempFileName();
			File.WriteAllBytes(temp, data);
			return temp;
		}

		/// <summary>
		/// Gated by Exists, so a web address is first probed with a HEAD request and only then
		/// refused with false.
		/// </summary>
		public bool Delete(string filename) {
			try {
				if (!Exists(filename))
					return false;
				var context = Context;
				if (context != null && context.IsValid && FileSystemUtility.TryGetFileProtocol(context.FileProtocols, filename, out var key, out var protocol))
					return protocol.Delete(key);
				if (filename.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || filename.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
					return false;
				if (filename.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
					filename = new Uri(filename).AbsolutePath;
				File.Delete(filename);
				return true;
			}
			catch (Exception e) {
                Utilities.LoggingUtility.LogException(e);
				return false;
			}
		}

		public bool DeleteFile(string filePath) {
			try {
				if (!FileExists(filePath))
					return false;
				var context = Context;
				if (context != null && context.IsValid && FileSystemUtility.TryGetFileProtocol(context.FileProtocols, filePath, out var key, out var protocol))
					return protocol.Delete(key);
				if (filePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || filePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
					return false;
				File.Delete(filePath);
				return true;
			}
			catch (Exception e) {
                Utilities.LoggingUtility.LogException(e);
				return false;
			}
		}

		public bool DeleteFolder(string folderPath) {
			try {
				// FolderExists needs a rooted path, so a relative folder path gives false even
				// when the directory is there.
				if (!FolderExists(folderPath))
					return false;
				var context = Context;
				if (context != null && context.IsValid && FileSystemUtility.TryGetFileProtocol(context.FileProtocols, folderPath, out var key, out var protocol))
					return protocol.DeleteFolder(key);
				if (folderPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || folderPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
					return false;
				// The true argument deletes the folder with all its files and subfolders.
				Directory.Delete(folderPath, true);
				return true;
			}
			catch (Exception e) {
                Utilities.LoggingUtility.LogException(e);
				return false;
			}
		}

		/// <summary>
		/// Null gives false. A web address is probed with a HEAD request sent with the process's
		/// default network credentials, and only a 200 OK counts; error statuses make GetResponse
		/// throw, which the catch logs and turns into false.
		/// </summary>
		public bool Exists(string filename) {
			try {
				if (filename == null)
					return false;
				var context = Context;
				if (context != null && context.IsValid && FileSystemUtility.TryGetFileProtocol(context.FileProtocols, filename, out var key, out var protocol))
					return protocol.ContainsKey(key);
				if (filename.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || filename.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
					var request = WebRequest.Create(filename);
					request.Credentials = CredentialCache.DefaultNetworkCredentials;
					request.Method = "HEAD";
					using (var response = request.GetResponse() as HttpWebResponse) {
						return response != null && response.StatusCode == HttpStatusCode.OK;
					}
				}
				if (filename.StartsWith("base64://", StringComparison.OrdinalIgnoreCase))
					return true;
				if (filename.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
					filename = new Uri(filename).AbsolutePath;
				return File.Exists(filename);
			}
			catch (Exception e) {
                Utilities.LoggingUtility.LogException(e);
				return false;
			}
		}

		public bool FileExists(string filePath) {
			try {
				var context = Context;
				if (context != null && context.IsValid && FileSystemUtility.TryGetFileProtocol(context.FileProtocols, filePath, out var key, out var protocol))
					return protocol.ContainsKey(key);
				if (filePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || filePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
					return false;
				return File.Exists(filePath);
			}
			catch (Exception e) {
                Utilities.LoggingUtility.LogException(e);
				return false;
			}
		}

		/// <summary>
		/// IsFolderPath runs first, so a path it rejects never reaches the protocol's or the disk's
		/// folder check.
		/// </summary>
		public bool FolderExists(string folderPath) {
			try {
				if (!IsFolderPath(folderPath))
					return false;
				var context = Context;
				if (context != null && context.IsValid && FileSystemUtility.TryGetFileProtocol(context.FileProtocols, folderPath, out var key, out var protocol))
					return protocol.FolderExists(key);
				if (folderPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || folderPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
					return false;
				return Directory.Exists(folderPath);
			}
			catch (Exception e) {
                Utilities.LoggingUtility.LogException(e);
				return false;
			}
		}

		/// <summary>
		/// Returns the extension without its dot: "a.tar.gz" gives "gz" and "README" gives an empty
		/// string. Web addresses and failures give null.
		/// </summary>
		public string GetExtension(string filename) {
			try {
				var context = Context;
				if (context != null && context.IsValid && FileSystemUtility.TryGetFileProtocol(context.FileProtocols, filename, out var key, out var protocol))
					return protocol.GetExtension(key);
				if (filename.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || filename.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
					return null;
				return Path.GetExtension(filename).TrimStart('.');
			}
			catch (Exception e) {
                Utilities.LoggingUtility.LogException(e);
				return null;
			}
		}

		/// <summary>
		/// Protocol entries are mapped back to protocol file names built from each file's Owner and
		/// Key. This Select is deferred, so it runs when the caller enumerates, after this method's
		/// try block has already returned. On disk only the top folder is listed, as full paths.
		/// </summary>
		public IEnumerable<string> GetFilenamesFromFolder(string folderPath) {
			try {
				var context = Context;
				if (context != null && context.IsValid && FileSystemUtility.TryGetFileProtocol(context.FileProtocols, folderPath, out var key, out var protocol))
					return protocol.GetFilesFromFolder(key).Select(i => FileSystemUtility.GetProtocolFilename(i.Owner, i.Key));
				if (folderPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || folderPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
					return Enumerable.Empty<string>();
				if (Directory.Exists(folderPath))
					return Directory.GetFiles(folderPath, "*.*");
				return Enumerable.Empty<string>();
			}
			catch (Exception e) {
                Utilities.LoggingUtility.LogException(e);
				return Enumerable.Empty<string>();
			}
		}

		/// <summary>
		/// Only protocol folders yield file objects; web, disk and unresolved paths all give an
		/// empty sequence.
		/// </summary>
		public IEnumerable<IFileProtocolFile> GetFilesFromFolder(string folderPath) {
			try {
				var context = Context;
				if (context != null && context.IsValid && FileSystemUtility.TryGetFileProtocol(context.FileProtocols, folderPath, out var key, out var protocol))
					return protocol.GetFilesFromFolder(key);
				return Enumerable.Empty<IFileProtocolFile>();
			}
			catch (Exception e) {
                Utilities.LoggingUtility.LogException(e);
				return Enumerable.Empty<IFileProtocolFile>();
			}
		}

		/// <summary>
		/// For a protocol the answer comes from TryGet, with false as its fallback. On disk any
		/// path that is not an existing directory counts as a file path, whether or not the file
		/// exists; a path that FileInfo rejects lands in the inner catch and gives false without
		/// being logged.
		/// </summary>
		public bool IsFilePath(string path) {
			try {
				var context = Context;
				if (context != null && context.IsValid && FileSystemUtility.TryGetFileProtocol(context.FileProtocols, path, out var key, out var protocol))
					return protocol.TryGet(f => f.IsFilePath(key), false);
				if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
					return false;
				if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
					path = new Uri(path).AbsolutePath;
				try {
					var fileInfo = new FileInfo(path);
					return !Directory.Exists(path);
				}
				catch (Exception) {
					return false;
				}
			}
			catch (Exception e) {
                Utilities.LoggingUtility.LogException(e);
				return false;
			}
		}

		/// <summary>
		/// On disk this only checks that the path is rooted, not that it exists: "C:\x\a.txt" and
		/// "/tmp" give true, "sub\dir" gives false.
		/// </summary>
		public bool IsFolderPath(string path) {
			try {
				var context = Context;
				if (context != null && context.IsValid && FileSystemUtility.TryGetFileProtocol(context.FileProtocols, path, out var key, out var protocol))
					return protocol.TryGet(f => f.IsFolderPath(key), false);
				if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
					return false;
				if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
					path = new Uri(path).AbsolutePath;
				try {
					return Path.IsPathRooted(path);
				}
				catch (Exception) {
					return false;
				}
			}
			catch (Exception e) {
                Utilities.LoggingUtility.LogException(e);
				return false;
			}
		}

		/// <summary>
		/// The caller owns the returned stream. The web branch hands back the live response stream
		/// without buffering it, and the disk branch opens the file with FileMode.Open, which this
		/// FileStream constructor pairs with read and write access.
		/// </summary>
		public Stream Open(string filename) {
			try {
				if (!Exists(filename))
					throw new FileNotFoundException("Could not open file.", filename);
				var context = Context;
				if (context != null && context.IsValid && FileSystemUtility.TryGetFileProtocol(context.FileProtocols, filename, out var key, out var protocol))
					return protocol.TryGet(f => f.GetAsStream(key), Stream.Null);
				if (filename.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || filename.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
					var request = WebRequest.Create(filename);
					request.Credentials = CredentialCache.DefaultNetworkCredentials;
					return request.GetResponse().GetResponseStream() ?? Stream.Null;
				}
				if (filename.StartsWith("base64://", StringComparison.OrdinalIgnoreCase))
					return new MemoryStream(Convert.FromBase64String(filename.Substring("base64://".Length)));
				if (filename.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
					filename = new Uri(filename).AbsolutePath;
				return new FileStream(filename, FileMode.Open);
			}
			catch (Exception e) {
                Utilities.LoggingUtility.LogException(e);
				throw;
			}
		}

		/// <summary>
		/// Loads the whole content into memory. A web address costs two requests per call: the HEAD
		/// from Exists, then the full download.
		/// </summary>
		public byte[] OpenData(string filename) {
			try {
				if (!Exists(filename))
					throw new FileNotFoundException("Could not open file.", filename);
				var context = Context;
				if (context != null && context.IsValid && FileSystemUtility.TryGetFileProtocol(context.FileProtocols, filename, out var key, out var protocol))
					return protocol?.GetAsBytes(key);
				if (filename.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || filename.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
					using (var client = new WebClient { Credentials = CredentialCache.DefaultNetworkCredentials }) {
						return client.DownloadData(filename);
					}
				}
				if (filename.StartsWith("base64://", StringComparison.OrdinalIgnoreCase))
					return Convert.FromBase64String(filename.Substring("base64://".Length));
				if (filename.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
					filename = new Uri(filename).AbsolutePath;
				return File.ReadAllBytes(filename);
			}
			catch (Exception e) {
                Utilities.LoggingUtility.LogException(e);
				throw;
			}
		}

		/// <summary>
		/// contentType and displayFilename are used only when the file is created. Exists runs here
		/// and again inside Create or Open, and there is no catch here, so their rethrown
		/// exceptions reach the caller.
		/// </summary>
		public Stream OpenOrCreate(string filename, string contentType, string displayFilename) {
			if (!Exists(filename))
				return Create(filename, contentType, displayFilename);
			return Open(filename);
		}

		/// <summary>
		/// Unlike the other members this does no protocol lookup, so a protocol folder path is
		/// tested only as a disk folder.
		/// </summary>
		public bool RemoveFileFromFolder(string folderPath, string filename) {
			try {
				if (folderPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || folderPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
					return false;
				if (Directory.Exists(folderPath)) {
					var file = Path.Combine(folderPath, filename);
					if (!File.Exists(file))
						return false;
					File.Delete(file);
					return true;
				}
				return false;
			}
			catch (Exception e) {
                Utilities.LoggingUtility.LogException(e);
				return false;
			}
		}

		/// <summary>
		/// The stream is rewound first so its whole content is saved whatever its position; a
		/// stream that cannot seek throws here and gives false.
		/// </summary>
		public bool Save(Stream stream, string filename) {
			try {
				using (var memStream = new MemoryStream()) {
					stream.Seek(0, SeekOrigin.Begin);
					stream.CopyTo(memStream);
					return Save(memStream.ToArray(), filename);
				}
			}
			catch (Exception e) {
                Utilities.LoggingUtility.LogException(e);
				return false;
			}
		}

		public bool Save(byte[] data, string filename) {
			try {
				var context = Context;
				if (context != null && context.IsValid && FileSystemUtility.TryGetFileProtocol(context.FileProtocols, filename, out var key, out var protocol)) {
					using (var stream = protocol.GetAsStream(key)) {
						if (stream == null || !stream.CanWrite)
							return false;
						// Truncating before the write keeps old trailing bytes from surviving when
						// the new data is shorter.
						stream.SetLength(0);
						stream.Write(data, 0, data.Length);
						stream.Close();
						return true;
					}
				}
				if (filename.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || filename.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
					return false;
				File.WriteAllBytes(filename, data);
				return true;
			}
			catch (Exception e) {
                Utilities.LoggingUtility.LogException(e);
				return false;
			}
		}

		/// <summary>
		/// Every branch buffers the content into a MemoryStream, so no file handle or response
		/// stays open after return. The protocol branch differs from Open: it loads the file by
		/// origin key through the context's storage and gives false when nothing is stored under
		/// that key.
		/// </summary>
		public bool TryOpen(string filename, out Stream stream) {
			// Set before the try so that every false return, the catch included, leaves stream
			// null.
			stream = null;
			try {
				if (!Exists(filename))
					return false;
				var context = Context;
				if (context != null && context.IsValid && FileSystemUtility.TryGetFileProtocol(context.FileProtocols, filename, out var key, out var protocol)) {
					var file = context.Storage.LoadByOriginKey<IFile>(key);
					if (file != null) {
						stream = new MemoryStream(file.GetData());
						return true;
					}
				}
				else {
					if (filename.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || filename.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
						using (var client = new WebClient { Credentials = CredentialCache.DefaultNetworkCredentials }) {
							var data = client.DownloadData(filename);
							stream = new MemoryStream(data);
							return true;
						}
					}
					// A base64 name carries its bytes itself, so it is decoded rather than read from disk.
					if (filename.StartsWith("base64://", StringComparison.OrdinalIgnoreCase)) {
						stream = new MemoryStream(Convert.FromBase64String(filename.Substring("base64://".Length)));
						return true;
					}
					if (filename.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
						filename = new Uri(filename).AbsolutePath;
					stream = new MemoryStream(File.ReadAllBytes(filename));
					return true;
				}
				return false;
			}
			catch (Exception e) {
                Utilities.LoggingUtility.LogException(e);
				return false;
			}
		}
	}
}
