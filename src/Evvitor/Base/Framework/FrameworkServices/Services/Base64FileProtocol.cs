/*
 * Implements a read-only file protocol in which the key is itself the Base64-encoded content, not
 * a reference to a stored file. ContainsKey accepts any non-blank key that matches the Base64
 * validator pattern. GetAsBytes decodes the key, and GetAsStream wraps the decoded bytes. GetFile
 * returns a descriptor that holds only the owning protocol. Adding, deleting, folders and listing
 * all throw NotSupportedException, and CanAdd and CanDelete report false.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.RegularExpressions;
using System;
using System.Collections.Generic;
using System.IO;

namespace Evvitor.Base.Framework.FrameworkServices.Services
{
	public class Base64FileProtocol : IFileProtocol
	{
		/// <summary>
		/// Holds the configured protocol key that Key and every file Uri are built from.
		/// </summary>
		private FileProtocolSetting _setting;

		/// <summary>
		/// Descriptor with no name, short name or key of its own, so its Uri is the protocol key
		/// followed by "://" with nothing after it.
		/// </summary>
		private class Base64File : IFileProtocolFile
		{
			public Base64File(IFileProtocol owner)
			{
				if (owner == null)
				{
					throw new ParameterException("owner", ".ctor");
				}
				Owner = owner;
			}

			public string ContentType => "application/octet-stream";

			public string Key => string.Empty;

			public string Name => string.Empty;
			public IFileProtocol Owner { get; private set; }
			public string ShortName => string.Empty;
			public string Uri => Owner.Key + "://" + Key;
		}

		public Base64FileProtocol(FileProtocolSetting setting)
		{
			_setting = setting;
		}

		/// <summary>
		/// Content lives only inside the key string, so there is nothing to add to or delete from.
		/// </summary>
		public bool CanAdd => false;

		public bool CanDelete => false;

		public string Key => _setting.Key;

		public IFileProtocolFile Add(string name, string contentType, Stream content)
		{
			throw new NotSupportedException();
		}

		public IFileProtocolFile Add(string name, string contentType, byte[] content)
		{
			throw new NotSupportedException();
		}

		public IFileProtocolFile Add(string name, string contentType, Stream content, string key)
		{
			throw new NotSupportedException();
		}

		public IFileProtocolFile Add(string name, string contentType, byte[] content, string key)
		{
			throw new NotSupportedException();
		}

		public bool AddFileToFolder(string folderKey, IFileProtocolFile file)
		{
			throw new NotSupportedException();
		}

		public bool ContainsKey(string key)
		{
			if (!string.IsNullOrWhiteSpace(key))
			{
				// A key counts as present when it matches the Base64 pattern, because the key is
				// the content itself.
				return new Base64ValidatorRegex().IsMatch(key);
			}

			return false;
		}

		public bool CreateFolder(string key)
		{
			throw new NotSupportedException();
		}

		public bool Delete(string key)
		{
			throw new NotSupportedException();
		}

		public bool DeleteFolder(string key)
		{
			throw new NotSupportedException();
		}

		public bool FolderExists(string key)
		{
			throw new NotSupportedException();
		}

		public IEnumerable<IFileProtocolFile> GetAllFiles()
		{
			throw new NotSupportedException();
		}

		public byte[] GetAsBytes(string key)
		{
			if (key == null)
			{
				throw new ParameterException("key", nameof(GetAsBytes));
			}

			byte[] result = null;

			try
			{
				// Decoding failures such as bad padding or invalid characters are logged and
				// swallowed, so callers receive null rather than an exception.
				result = Convert.FromBase64String(key);
			}
			catch (Exception ex)
			{
				LoggingUtility.LogException(ex);
			}

			return result;
		}

		public Stream GetAsStream(string key)
		{
			if (key == null)
			{
				throw new ParameterException("key", nameof(GetAsStream));
			}

			// The stream is a MemoryStream over the decoded bytes, so nothing on disk is opened.
			var bytes = GetAsBytes(key);

			return new MemoryStream(bytes);
		}

		public string GetExtension(string key)
		{
			// Raw Base64 carries no file name, so there is no extension to report.
			return string.Empty;
		}

		public IFileProtocolFile GetFile(string key)
		{
			if (key == null)
			{
				throw new ParameterException("key", nameof(GetFile));
			}

			// The key is only checked for null, and the returned descriptor does not carry the key
			// or its decoded content.
			return new Base64File(this);
		}

		public IEnumerable<IFileProtocolFile> GetFilesFromFolder(string folderKey)
		{
			throw new NotSupportedException();
		}

		public bool IsFilePath(string path)
		{
			throw new NotSupportedException();
		}

		public bool IsFolderPath(string path)
		{
			throw new NotSupportedException();
		}
	}
}
