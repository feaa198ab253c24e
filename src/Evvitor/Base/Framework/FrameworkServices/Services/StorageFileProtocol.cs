using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Services
{
    /// <summary>
    /// The files kept in the storage itself ("Storage" protocol): each file is an <see cref="IFile"/>
    /// entity, and its key, the locator of a link to it, is the entity's origin key. The storage is
    /// handed over by <see cref="FileProtocols"/>. Storage files stand in no folders.
    /// </summary>
    public class StorageFileProtocol : IFileProtocol, IApplicationObject
    {
        /// <summary>
        /// A stored file as the protocol hands it out; ContentType falls back to the type worked
        /// out from the name when the file has no MIME type.
        /// </summary>
        private class StorageFile : IFileProtocolFile
        {
            private readonly IFile _file;

            public StorageFile(IFileProtocol owner, IFile file)
            {
                Owner = owner ?? throw new ArgumentNullException(nameof(owner));
                _file = file ?? throw new ArgumentNullException(nameof(file));
            }

            public string ContentType => String.IsNullOrWhiteSpace(_file.MimeType) ? MimeTypeUtility.GetMIMEType(Name) : _file.MimeType;
            public string Key => _file.EnsureOriginKey().OriginKey;
            public string Name => _file.Name;
            public IFileProtocol Owner { get; }
            public string ShortName => Path.GetFileNameWithoutExtension(Name);
            public string Uri => Owner.Key + "://" + Key;
        }

        private readonly FileProtocolSetting _setting;

        public StorageFileProtocol(FileProtocolSetting setting)
        {
            _setting = setting ?? throw new ArgumentNullException(nameof(setting));
        }

        /// <summary>
        /// Created for a context (FileProtocolSetting.GetInstance(context), as the files API does): its storage.
        /// </summary>
        public StorageFileProtocol(FileProtocolSetting setting, IContext context)
            : this(setting)
        {
            Storage = context?.Storage;
        }

        public bool CanAdd => true;

        public bool CanDelete => true;

        public string Key => _setting.Key;

        public ApplicationLayerStorage Storage { get; set; }

        public IFileProtocolFile Add(string name, string contentType, byte[] content) => Add(name, contentType, content, null);

        public IFileProtocolFile Add(string name, string contentType, Stream content) => Add(name, contentType, content, null);

        /// <summary>
        /// Stores a new file entity; without a key it gets a fresh origin key. Invalid input gives
        /// null.
        /// </summary>
        public IFileProtocolFile Add(string name, string contentType, byte[] content, string key)
        {
            if (String.IsNullOrWhiteSpace(name) || content == null || Storage == null) return null;
            var file = Storage.CreateTransientFile(name, content);
            var extension = Path.GetExtension(name).TrimStart('.');
            file.Extension = extension.ToLowerInvariant();
            file.MimeType = String.IsNullOrWhiteSpace(contentType) ? MimeTypeUtility.GetMIMEType(name) : contentType;
            // The file type is the first one of the method whose MIME types know the extension.
            var fileType = Storage.Context?.Method?.FileTypes.FirstOrDefault(f => f.Value.MimeTypes.Any(m => m.Extension.Equals(extension, StringComparison.OrdinalIgnoreCase))).Key;
            if (fileType != null) file.Type = fileType;
            if (!String.IsNullOrWhiteSpace(key)) file.OriginKey = key;
            file.EnsureOriginKey();
            Storage.StoreWithDependencies(file);
            return new StorageFile(this, file);
        }

        public IFileProtocolFile Add(string name, string contentType, Stream content, string key)
        {
            if (content == null) return null;
            // The whole stream is buffered into memory from its current position.
            var ms = new MemoryStream();
            content.CopyTo(ms);
            return Add(name, contentType, ms.ToArray(), key);
        }

        public bool AddFileToFolder(string folderKey, IFileProtocolFile file) => false;

        public bool ContainsKey(string key) => LoadFile(key) != null;

        public bool CreateFolder(string key) => false;

        public bool Delete(string key)
        {
            var file = LoadFile(key);
            if (file == null) return false;
            Storage.Delete(file.PrimaryKey);
            return true;
        }

        public bool DeleteFolder(string key) => false;

        public bool FolderExists(string key) => false;

        public IEnumerable<IFileProtocolFile> GetAllFiles() =>
            Storage == null ? Enumerable.Empty<IFileProtocolFile>() : Storage.FindEntities<IFile>().Select(file => (IFileProtocolFile)new StorageFile(this, file)).ToList();

        public byte[] GetAsBytes(string key) => LoadFile(key)?.GetData();

        /// <summary>
        /// The stream holds a copy of the data; what is written to it is stored back into the file
        /// when the stream is closed.
        /// </summary>
        public Stream GetAsStream(string key)
        {
            var file = LoadFile(key);
            byte[] fileData = file?.GetData();
            if (fileData == null) return null;
            var stream = new MemoryStream();
            stream.Write(fileData, 0, fileData.Length);
            stream.Seek(0, SeekOrigin.Begin);
            return new UpdateStream(stream, () =>
            {
                file.SetData(stream.ToArray());
                Storage.StoreWithDependencies(file);
            });
        }

        public string GetExtension(string key)
        {
            var file = LoadFile(key);
            if (file == null) return null;
            // "a.txt" gives "txt", without the dot.
            if (!String.IsNullOrWhiteSpace(file.Extension)) return file.Extension.TrimStart('.');
            return Path.HasExtension(file.Name) ? Path.GetExtension(file.Name).TrimStart('.') : null;
        }

        public IFileProtocolFile GetFile(string key)
        {
            var file = LoadFile(key);
            return file == null ? null : new StorageFile(this, file);
        }

        public IEnumerable<IFileProtocolFile> GetFilesFromFolder(string folderKey) => Enumerable.Empty<IFileProtocolFile>();

        public bool IsFilePath(string path) => !String.IsNullOrWhiteSpace(path);

        public bool IsFolderPath(string path) => false;

        private IFile LoadFile(string key)
        {
            if (String.IsNullOrWhiteSpace(key) || Storage == null) return null;
            return Storage.LoadByOriginKey<IFile>(key);
        }
    }
}
