/*
 * Stores files as byte arrays in an in-memory cache with sliding expiration, and keeps folders as
 * key sets beside it. Two maps hold the folder links in both directions: file key to folder keys,
 * and folder key to file keys. The values in these maps are unused bytes that only mark a link.
 * The cache's add and remove events keep the file side in step: adding a file registers an empty
 * folder set for it, and removing or expiring a file removes it from every folder that listed it.
 * Folders exist only in these maps and do not expire. A folder must be made with CreateFolder
 * before files can be linked to it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CacheManager.Core;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Services
{
    public class MemoryFileProtocol : IFileProtocol
    {
        /// <summary>
        /// Holds one file's bytes; Content can be replaced, as GetAsStream's write-back does.
        /// </summary>
        private class MemoryFile : IFileProtocolFile
        {
            public MemoryFile(IFileProtocol fileProtocol, string key, byte[] content, string name = null) : this(fileProtocol, key)
            {
                // The bytes are required, and the public constructor then sets Name to the given
                // name instead of the key.
                Content = content ?? throw new ArgumentNullException(nameof(content));
                Name = name;
            }

            private MemoryFile(IFileProtocol fileProtocol, string key)
            {
                if (String.IsNullOrWhiteSpace(key)) throw new ArgumentNullException(nameof(key));
                Key = key;
                // A placeholder name that the public constructor always overwrites.
                Name = key;
                Owner = fileProtocol ?? throw new ArgumentNullException(nameof(fileProtocol));
            }

            public byte[] Content { get; internal set; }
            /// <summary>
            /// Worked out from Name each time it is read.
            /// </summary>
            public string ContentType { get => MimeTypeUtility.GetMIMEType(Name); }
            public string Key { get; }
            public string Name { get; }
            public IFileProtocol Owner { get; }
            public string ShortName { get => Key; }
            public string Uri { get => Owner.Key + "://" + Key; }
        }

        private readonly ICacheManager<IFileProtocolFile> _cache;
        private readonly FileProtocolSetting _settings;

        /// <summary>
        /// Links each file key to the folders it belongs to; entries are created when the cache
        /// adds a file.
        /// </summary>
        private readonly ThreadsafeDictionary<string, ConcurrentDictionary<string, byte>> _fileToFolderMapping =
            new ThreadsafeDictionary<string, ConcurrentDictionary<string, byte>>();

        /// <summary>
        /// Links each folder key to the files it holds; an entry here is what makes a folder exist.
        /// </summary>
        private readonly ThreadsafeDictionary<string, ConcurrentDictionary<string, byte>> _folderToFileMapping =
            new ThreadsafeDictionary<string, ConcurrentDictionary<string, byte>>();

        public MemoryFileProtocol(FileProtocolSetting settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // "ExpirationTime" is read as seconds, so "90" gives 90 seconds; a missing or
            // unparsable value falls back to 3600 seconds.
            TimeSpan expirationTime = settings.TryGetValue("ExpirationTime", out KeyValueSetting stringExpirationTime) &&
                                      Double.TryParse(stringExpirationTime.Value, out Double expirationTimeDouble)
                ? TimeSpan.FromSeconds(expirationTimeDouble)
                : TimeSpan.FromSeconds(3600); // By Default 1h
            _cache = CacheFactory.Build<IFileProtocolFile>(
                "MemortFileProtocolCache",
                s => s.WithSystemRuntimeCacheHandle().WithExpiration(ExpirationMode.Sliding, expirationTime));
            // Every cached file gets an empty folder set, which GetAllFiles later uses to list the
            // files.
            _cache.OnAdd += (s, e) => _fileToFolderMapping.TryAdd(e.Key, new ConcurrentDictionary<string, byte>());
            _cache.OnRemove += (s, e) =>
            {
                // Unlinks the removed file from each folder it was in, so folder listings do not
                // keep keys for files that are gone.
                if (_fileToFolderMapping.TryRemove(e.Key, out ConcurrentDictionary<string, byte> fileMapping))
                {
                    foreach (KeyValuePair<string, byte> fileEntry in fileMapping)
                    {
                        if (_folderToFileMapping.TryGetValue(fileEntry.Key, out ConcurrentDictionary<string, byte> folderFileMapping))
                        {
                            folderFileMapping.TryRemove(e.Key, out byte _);
                        }
                    }
                }
            };
        }

        public bool CanAdd => true;

        public bool CanDelete => true;

        public string Key => _settings.Key;

        /// <summary>
        /// Without a key, a new hyphenated GUID string is used, so each call stores a separate
        /// file.
        /// </summary>
        public IFileProtocolFile Add(string name, string contentType, byte[] content) => Add(name, contentType, content, Guid.NewGuid().ToString("D"));

        public IFileProtocolFile Add(string name, string contentType, Stream content) => Add(name, contentType, content, Guid.NewGuid().ToString("D"));

        public IFileProtocolFile Add(string name, string contentType, byte[] content, string key)
        {
            // Invalid input gives null instead of an exception.
            if (String.IsNullOrWhiteSpace(name)) return null;
            if (content == null) return null;
            if (String.IsNullOrWhiteSpace(key)) return null;
            // GetOrAdd keeps an existing entry, so adding under a key that is already taken
            // returns the old file and drops the new name and content.
            return (MemoryFile)_cache.GetOrAdd(key, _ => new MemoryFile(this, key, content, name));
        }

        public IFileProtocolFile Add(string name, string contentType, Stream content, string key)
        {
            if(content == null) return null;
            // The whole stream is read into memory from its current position and then stored as an
            // array.
            var ms = new MemoryStream();
            content.CopyTo(ms);
            return Add(name, contentType, ms.ToArray(), key);
        }

        public bool AddFileToFolder(string folderKey, IFileProtocolFile file)
        {
            if (String.IsNullOrWhiteSpace(folderKey)) return false;
            if (file == null) return false;
            // Linking fails if the folder was not created first; the file itself is not checked
            // against the cache.
            if (!FolderExists(folderKey)) return false;
            ConcurrentDictionary<string, byte> folderMapping = _folderToFileMapping.GetOrAdd(folderKey, _ => new ConcurrentDictionary<string, byte>(), true, true);
            ConcurrentDictionary<string, byte> fileMapping = _fileToFolderMapping.GetOrAdd(file.Key, _ => new ConcurrentDictionary<string, byte>(), true, true);
            // An existing link in either direction counts as success, so repeat calls are
            // harmless.
            if (folderMapping.ContainsKey(file.Key) || fileMapping.ContainsKey(folderKey)) return true;
            // If either insert fails, both are undone so the two maps never disagree about this
            // link.
            if (!folderMapping.TryAdd(file.Key, 0x00) || !fileMapping.TryAdd(folderKey, 0x00))
            {
                folderMapping.TryRemove(file.Key, out byte _);
                fileMapping.TryRemove(folderKey, out byte _);
                return false;
            }
            return true;
        }

        public bool ContainsKey(string key) => _cache.Exists(key);

        public bool CreateFolder(string key)
        {
            if (String.IsNullOrWhiteSpace(key)) return false;
            // Creating a folder that already exists gives false.
            if (FolderExists(key)) return false;
            return _folderToFileMapping.TryAdd(key, new ConcurrentDictionary<string, byte>());
        }

        /// <summary>
        /// Removal raises the cache's remove event, which unlinks the file from its folders.
        /// </summary>
        public bool Delete(string key) => _cache.Remove(key);

        public bool DeleteFolder(string key)
        {
            if (String.IsNullOrWhiteSpace(key)) return false;
            if (!FolderExists(key)) return false;
            // The folder's files stay in the cache; only the links in both directions are removed.
            if (_folderToFileMapping.TryRemove(key, out ConcurrentDictionary<string, byte> mapping))
            {
                foreach (KeyValuePair<string, byte> kvp in mapping)
                {
                    if (_fileToFolderMapping.TryGetValue(kvp.Key, out ConcurrentDictionary<string, byte> rev))
                    {
                        rev.TryRemove(key, out byte _);
                    }
                }
            }
            // Gives true once the folder existed at the check, whether or not this call removed
            // it.
            return true;
        }

        public bool FolderExists(string key) => _folderToFileMapping.ContainsKey(key);

        /// <summary>
        /// Lists the file keys registered by the add event and fetches each one from the cache as
        /// the sequence is enumerated.
        /// </summary>
        public IEnumerable<IFileProtocolFile> GetAllFiles() => _fileToFolderMapping.Keys.Select(key => _cache.Get(key));

        public byte[] GetAsBytes(string key)
        {
            if (String.IsNullOrWhiteSpace(key)) return null;
            if (!ContainsKey(key)) return null;
            // Returns the stored array itself, so changes to it change the cached file.
            return ((MemoryFile)_cache.Get(key)).Content;
        }

        public Stream GetAsStream(string key)
        {
            if (String.IsNullOrWhiteSpace(key)) return null;
            if (!ContainsKey(key)) return null;
            var file = (MemoryFile)_cache.Get(key);
            if (file == null) return null;
            byte[] fileData = file.Content;
            if (fileData == null) return null;
            var stream = new MemoryStream();
            stream.Write(fileData, 0, fileData.Length);
            stream.Seek(0, SeekOrigin.Begin);
            // The stream works on a copy of the bytes; the callback handed to UpdateStream copies
            // the stream's bytes back into the file's Content.
            return new UpdateStream(stream, () => file.Content = stream.ToArray());
        }

        public string GetExtension(string key)
        {
            if (String.IsNullOrWhiteSpace(key)) return null;
            IFileProtocolFile file = _cache.Get(key);
            if (file == null) return null;
            // A name without an extension gives null; otherwise the extension comes back without
            // its leading dot.
            if (!Path.HasExtension(file.Name)) return null;
            return Path.GetExtension(file.Name).TrimStart('.');
        }

        public IFileProtocolFile GetFile(string key)
        {
            if (String.IsNullOrWhiteSpace(key)) return null;
            return _cache.Get(key);
        }

        public IEnumerable<IFileProtocolFile> GetFilesFromFolder(string folderKey)
        {
            if (String.IsNullOrWhiteSpace(folderKey)) return Enumerable.Empty<IFileProtocolFile>();
            if (!_folderToFileMapping.TryGetValue(folderKey, out ConcurrentDictionary<string, byte> mapping)) return Enumerable.Empty<IFileProtocolFile>();
            // Files are looked up in the cache lazily, only when the result is enumerated.
            return mapping.Keys.Select(key => _cache.Get(key));
        }

        public bool IsFilePath(string path)
        {
            if (String.IsNullOrWhiteSpace(path)) return false;
            // Any non-blank path that is not a folder key counts as a file path, even if no such
            // file is cached.
            return !(_folderToFileMapping.ContainsKey(path));
        }

        public bool IsFolderPath(string path)
        {
            if (String.IsNullOrWhiteSpace(path)) return false;
            return _folderToFileMapping.ContainsKey(path);
        }
    }
}
