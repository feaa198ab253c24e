using System;

using Evvitor.Base.Framework;
using Evvitor.Plugin.DatabaseStorage.SupportingTypes;

namespace Evvitor.Plugin.DatabaseStorage.StorableTypes
{
    /// <summary>
    /// File entity. Name, extension and MIME type are kept in the file row; the data is read from
    /// the storage only when it is first asked for, and written again only after SetData.
    /// </summary>
    public class DbFile : DbEntity, IFile, IEntityLoading<DbFileCreationInformation>
    {
        private const string STORABLE_TYPE = nameof(IFile);

        private byte[] _data;
        private bool _dataChanged;
        private string _extension;
        private string _mimeType;
        private string _name;

        public DbFile(DbStorage storage, string name, byte[] data)
            : base(storage)
        {
            _name = name;
            _data = data;
            _dataChanged = true;
        }

        public DbFile(DbStorage storage, DbFileCreationInformation creationInformation)
            : base(storage, creationInformation)
        {
            Load(creationInformation);
        }

        public string Extension
        {
            get => _extension;
            set
            {
                if (_extension != value)
                {
                    _extension = value;
                    Set(ChangeTypes.Entity);
                }
            }
        }

        /// <summary>
        /// The size of the data in bytes (the data is read from the storage if not yet loaded).
        /// </summary>
        public long Length => GetData()?.LongLength ?? 0L;

        public string MimeType
        {
            get => _mimeType;
            set
            {
                if (_mimeType != value)
                {
                    _mimeType = value;
                    Set(ChangeTypes.Entity);
                }
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    Set(ChangeTypes.Entity);
                }
            }
        }

        public override string StorableType => STORABLE_TYPE;

        public override void Delete()
        {
            DbStorage.Configuration.StorageProvider.DeleteEntity(this);
        }

        /// <summary>
        /// Files are stored before the items and diagrams that refer to them.
        /// </summary>
        public override int GetDependencyOrder() => 50;

        public byte[] GetData()
        {
            // A transient file has no data in the storage yet.
            if (_data == null && IsPersistent)
            {
                _data = DbStorage.Configuration.StorageProvider.GetFileData(this);
            }
            return _data;
        }

        public void Load(DbFileCreationInformation creationInformation)
        {
            _name = creationInformation.Name;
            _extension = creationInformation.Extension;
            _mimeType = creationInformation.MimeType;
        }

        public void SetData(byte[] data)
        {
            _data = data;
            _dataChanged = true;
            Set(ChangeTypes.Entity);
        }

        /// <summary>
        /// Changes of the attributes go the way of every entity (entity, attributes and file row
        /// with its data); other changes write the file row, with the data only when it was set
        /// since the last write. A deleted file is never written back.
        /// </summary>
        public override bool Set(ChangeTypes changeTypes)
        {
            if (DbStorage.IsDeleted(EntityKey).GetValueOrDefault())
            {
                return false;
            }

            var provider = DbStorage.Configuration.StorageProvider;
            var result = changeTypes.HasFlag(ChangeTypes.Attribute)
                ? provider.SetEntity(this, changeTypes)
                : provider.SetFile(this, changeTypes, _dataChanged);
            if (result && IsPersistent)
            {
                _dataChanged = false;
            }
            return result;
        }
    }
}
