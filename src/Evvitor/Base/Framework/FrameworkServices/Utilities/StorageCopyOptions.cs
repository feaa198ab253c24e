using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;

using System;
using System.Collections.Generic;
using System.Globalization;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    /// Class StorageCopyOptions. Provides options for copy/merge of storages. On default a full copy of the entire storage is done.
    /// </summary>
    public class StorageCopyOptions
    {
        private readonly IUser _user;

        /// <summary>
        /// Gets an empty set of options.
        /// </summary>
        /// <value>The empty.</value>
        public static StorageCopyOptions Empty { get; } = new StorageCopyOptions();


        /// <summary>
        /// Gets or sets the alt template filename.
        /// </summary>
        /// <value>
        /// The alt template filename.
        /// </value>
        public string AltTemplateFilename { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="StorageCopyOptions"/> applies the conversions.
        /// </summary>
        /// <value>
        ///   <c>true</c> if apply conversions; otherwise, <c>false</c>.
        /// </value>
        public bool ApplyConversions { get; set; }

        /// <summary>
        /// Gets or sets the attribute copy failure callback.
        /// </summary>
        /// <value>
        /// The attribute copy failure callback.
        /// </value>
        public AttributeCopyFailureDelegate AttributeCopyFailureCallback { get; set; } = null; //use default behavior: create warning events

        /// <summary>
        /// Gets or sets the before attribute callback. Return false to prevent copying the attribute.
        /// </summary>
        /// <value>
        /// The before attribute callback.
        /// </value>
        public Func<IAttribute, bool> BeforeCopyAttribute { get; set; } = null; //copy all attributes
        /// <summary>
        /// Gets or sets the before copy callback. Return the entity (argument) to copy or another (new created or loaded from storage?...) entity. Return null to prevent copying the entity.
        /// </summary>
        /// <value>
        /// The before copy callback.
        /// </value>
        public Func<IEntity, IEntity> BeforeCopyEntity { get; set; } = null; //copy all entities, do not (re)assign entities based on origin keys

        /// <summary>
        ///     Gets or sets a value indicating whether to commit on each step.
        /// </summary>
        /// <value>
        ///     <c>true</c> if commit on each step; otherwise, <c>false</c>.
        /// </value>
        public bool CommitOnEachStep { get; set; }

        /// <summary>
        /// Gets or sets the copy date attribute. If not empty or empty string, this attribute provides the copy time of this storage (all copied entities).
        /// If null, no attribute is copied.
        /// </summary>
        /// <value>
        /// The copy date attribute.
        /// </value>
        public string CopyDateAttribute { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance has changing attribute.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance has changing attribute; otherwise, <c>false</c>.
        /// </value>
        public bool CopyNewVersion { get; set; }

        /// <summary>
        /// Gets the current user to be used. A user given to the constructor prevents from using the value of <see cref="IUserService.CurrentUserEntity"/>.
        /// </summary>
        /// <value>
        /// The current user entity.
        /// </value>
        public IUser CurrentUserEntity
        {
            // A user given to the constructor wins. Otherwise the user service is asked on every
            // read, and the result is null if no such service is registered.
            get => _user ?? ServiceLocator.Current.GetService<IUserService>()?.CurrentUserEntity;
        }

        /// <summary>
        /// Gets or sets a value indicating whether to delete attributes before copy attribute value.
        /// </summary>
        /// <value>
        ///   <c>true</c> if delete attributes before copy; otherwise, <c>false</c>.
        /// </value>
        public bool DeleteAttributesBeforeCopy { get; set; } = false;

        /// <summary>
        /// Gets or sets a value indicating whether to enforce target application layer storage.
        /// </summary>
        /// <value>
        ///   <c>true</c> if enforce target application layer storage; otherwise, <c>false</c>.
        /// </value>
        public bool EnforceTargetApplicationLayerStorage { get; set; }

        /// <summary>
        /// Gets or sets the possibly pre selection of entities (in target storage) that should be used for enforce a single entity (avoid multiple application layer instantiation of an entity implementing distinct domains) while copy/merge.
        /// </summary>
        /// <value>
        /// The entity pre selection.
        /// </value>
        public IEnumerable<IEntity> EntityPreSelection { get; set; }
        /// <summary>
        /// Gets or sets the event log for status (copy method) messages (target event log is set to (external) SystemEventLog. If not set logEntry is not written .
        /// </summary>
        /// <value>
        /// The event log.
        /// </value>
        public IEventLog EventLog { get; set; }=ExternalServices.SystemEventLog;

        /// <summary>
        /// Gets or sets a value indicating whether [include entities].
        /// If true, [include objects] must be true too.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [include entities]; otherwise, <c>false</c>.
        /// </value>
        public bool IncludeEntities { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether [include objects]. This includes storages and received (ghost) entities. If no other object type is copied, textual storage has no effect.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [include objects]; otherwise, <c>false</c>.
        /// </value>
        public bool IncludeObjects { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether child entites in read only collections can be assigned (one time) to a new parent.
        /// </summary>
        /// <value>
        ///   <c>true</c> if child read only collection; otherwise, <c>false</c>.
        /// </value>
        public bool IsChildReadOnlyCollectionOnAssignment { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether child read only entity can be assigned (one time) to a new parent.
        /// </summary>
        /// <value>
        ///   <c>true</c> if child is read only; otherwise, <c>false</c>.
        /// </value>
        public bool IsChildReadOnlyOnAssignment { get; set; }
        /// <summary>
        /// Gets or sets the change mode to used when copying attribute values into an original storage.
        /// </summary>
        /// <value>
        /// The original storage change mode.
        /// </value>
        public ChangeMode OriginalStorageChangeMode { get; set; } = ChangeMode.PreferChangesInSourceStorage;


        /// <summary>
        /// Gets or sets an origin keys that should be copied. Null or empty string means no filtering. 
        /// All other strings in this collection are interpretated as a origin key prefix.
        /// For example the string "test" matches to the keys "test123" and "test-123", but not to "123test".
        /// </summary>
        /// <value>
        /// The objects filter.
        /// </value>
        public Func<string, bool> ObjectsFilter { get; set; } = null;

        /// <summary>
        /// Gets or sets the on entity copied action. The first argument of the action is the source entity, the second one is the target entity. Both arguments can be null.
        /// </summary>
        /// <value>
        /// The on entity copied action.
        /// </value>
        public Action<IEntity, IEntity> OnEntityCopiedAction { get; set; } = null;

        /// <summary>
        /// Gets or sets an origin key mapping to be used while copy process.
        /// Key is the origin key of an entity in the source storage.
        /// The value is the origin key to be written in the target storage.
        /// </summary>
        /// <value>
        /// The origin key mapping.
        /// </value>
        public Dictionary<string, string> OriginKeyMapping { get; set; } = new Dictionary<string, string>();

        /// <summary>
        ///     Gets or sets the destination storage where original copies are transmitted or where changes should be made.
        /// </summary>
        /// <value>
        ///     The destination storage.
        /// </value>
        public IStorage OriginalStorage { get; set; }

        /// <summary>
        /// Gets or sets the read only collection context.
        /// </summary>
        /// <value>
        /// The read only collection context.
        /// </value>
        public ReadOnlyCollectionContext ReadOnlyCollectionContext { get; set; }

        /// <summary>
        /// Gets or sets the read only context.
        /// </summary>
        /// <value>
        /// The read only context.
        /// </value>
        public ReadOnlyContext ReadOnlyContext { get; set; }

        /// <summary>
        /// Creates new or copies the specified options.
        /// </summary>
        public StorageCopyOptions()
        {
        }
        /// <summary>
        /// Creates new instance specifiying the CurrentUserEntity.
        /// </summary>
        /// <param name="user">The user.</param>
        public StorageCopyOptions(IUser user):this()
        {
            // A non-null user here stops CurrentUserEntity from asking the user service.
            _user=user;
        }

        /// <summary>
        /// Creates new or copies the specified options.
        /// </summary>
        /// <param name="source">The source.</param>
        public StorageCopyOptions(StorageCopyOptions source) : this()
        {
            // A null source gives the same result as the default constructor. Only settable
            // properties can be copied this way, so the constructor user in _user is not carried
            // over.
            if (source != null)
            {
                CommonUtility.CopyProperties(source, this);
            }
        }

        /// <summary>
        /// Gets the target origin key using the mapping defined in <see cref="OriginKeyMapping"/>.
        /// If no defintion for the source key was found, the source key is used.
        /// </summary>
        /// <param name="sourceKey">The source key.</param>
        /// <returns>System.String.</returns>
        public string GetTargetOriginKey(string sourceKey)
        {
            // A null mapping means identity. A null sourceKey with a non-null mapping throws from
            // ContainsKey.
            if (OriginKeyMapping == null) return sourceKey;
            return OriginKeyMapping.ContainsKey(sourceKey)
                ? OriginKeyMapping[sourceKey]
                : sourceKey;
        }

        /// <summary>
        ///     Evaluates wether the attribte should be copied (deriving classes might want to overwrite this method).
        /// </summary>
        /// <param name="attribute">The attribute.</param>
        /// <returns>
        ///     true if copying should be allowed. The default value is true.
        /// </returns>
        public bool OnBeforeCopyAttribute(IAttribute attribute)
        {
            // Without a callback every attribute is copied.
            return BeforeCopyAttribute?.Invoke(attribute) ?? true;
        }

        /// <summary>
        ///     Evaluates wether the storage entity should be copied (deriving classes might want to overwrite this method).
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <returns>
        ///     the entity to be used.
        /// </returns>
        public IEntity OnBeforeCopyEntity(IEntity entity)
        {
            // Without a callback the entity itself is used. A callback returning null skips the
            // entity.
            return BeforeCopyEntity != null ? BeforeCopyEntity?.Invoke(entity) : entity;
        }


        /// <summary>
        /// Delegate AttributeCopyFailureDelegate
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="target">The target.</param>
        /// <param name="attributeType">Type of the attribute.</param>
        /// <param name="culture">The culture.</param>
        /// <param name="value">The value.</param>
        public delegate void AttributeCopyFailureDelegate(IEntity source, IEntity target, string attributeType,
            CultureInfo culture, object value);

        /// <summary>
        /// Option how to handle changes of attributes values.
        /// </summary>
        public enum ChangeMode
        {
            /// <summary>
            /// Prefers changes in the target storage over changes in the source storage: Attribute values in the source storage are copied only if not changed in the target storage since the source storage was copied from the target storage.
            /// </summary>
            PreferChangesInTargetStorage,

            /// <summary>
            /// Prefers changes in the source storage over changes in the target storage: Attribute values in the target storage are overwritten by those in the source storage.
            /// </summary>
            PreferChangesInSourceStorage,

            /// <summary>
            /// Throws an exception when encountering a changed attribute value in the source storage but not in the destination storage.
            /// </summary>
            ThrowsExceptionIfChangesInTargetStorage
        }
    }
}
