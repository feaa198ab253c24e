/*
 * Imports a selection from a separate file-based storage into the current storage within one
 * transaction. DoImport reads the settings and, if a mapping file is configured, deserializes it
 * into ImportMappings. It then opens the source storage read-only and lists the facet
 * configuration items that both storages share. StorageCopyUtility.Import calls BeforeCopyEntity
 * for each source entity to skip it, keep a target entity, or copy over a matched or new one, and
 * calls OnEntityCopied afterwards to fix shape types and rewrite origin-key references. The fields
 * hold per-run state that DoImport fills before the copy starts and that both callbacks read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Xml;
using System.Xml.Serialization;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using static Evvitor.Base.Resources;
using ContextToken = Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.ContextToken;

namespace Evvitor.Plugin.GarleTo.SelectionExporterImporter 
{
    /// <summary>
    /// Provides an item importer for importing Evvitor selections.
    /// </summary>
    [DiscoverablePlugin("EvvitorSelectionImporter")]
    [LocalizedDisplayName("de", "EvvitorSelectionImporter")]
    [LocalizedDisplayName("en", "EvvitorSelectionImporter")]
    public class SelectionImporter : SimpleImporter
    {
        /// <summary>
        /// Key of the mapping-file setting; GetDefaultSettings defines it under this name and
        /// DoImport reads it back by the same name.
        /// </summary>
        private readonly string MappingConfigFilePath = "MappingConfigFilePath";

        /// <summary>
        /// Source facet configuration items whose key also exists in the target; BeforeCopyEntity
        /// returns null for these so they are not copied.
        /// </summary>
        private List<IItem> _excludedFacetConfigItems;
        /// <summary>
        /// Stays null unless a mapping file was configured and its root deserialized as
        /// ImportMappings; only then does BeforeCopyEntity try mapping-based matching.
        /// </summary>
        private ImportMappings _importMappings;
        /// <summary>
        /// Target origin keys already claimed by a match, so two source entities are never mapped
        /// onto the same target candidate.
        /// </summary>
        private HashSet<string> _mappedOriginKeys;
        /// <summary>
        /// Source origin key to target origin key, filled in BeforeCopyEntity and used by
        /// UpdateAllOriginKeyReferenzingAttributes to retarget links and related bindings.
        /// </summary>
        private Dictionary<string, string> _originKeyMapping;

        /// <summary>
        /// Gets a value indicating whether plugins of the derived type support updating during import operations.
        /// </summary>
        public override bool IsUpdateImportSupported
        {
            get { return true; }
        }

        /// <summary>
        /// The application layer already keeps these items keyed in its rules context; any other
        /// storage is searched by entity type and keyed by AT_ID. An item without AT_ID gets a
        /// fresh GUID string as its key, so it never matches the other storage and is never
        /// excluded. Duplicate AT_ID values make ToDictionary throw.
        /// </summary>
        private static IDictionary<string, IItem> GetFacetConfigItems(IStorage storage)
        {
            var appStore = storage as ApplicationLayerStorage;
            if (appStore != null)
                return appStore.Context.Rules.FacetConfigItems;

            return storage.FindEntities<IItem>(null, new[] { "OTX_CONFIGURATION_FACET" })
                          .ToDictionary(i => i.GetAttributeValue("AT_ID", string.Format("{0:D}", Guid.NewGuid())));
        }

        /// <summary>
        /// Gets the settings that are used by the plugin if no other configuration settings exist.
        /// </summary>
        /// <returns>The default settings in Xml notation.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", Justification = "This is the correct usage.")]
        public override string GetDefaultSettings()
        {
            var settings = new SettingsBuilder();
            Utilities.CreateCommonImportSettings(settings);

            // Adds an optional file path setting limited to XML files next to the common import
            // settings.
            Setting setting = settings.AddNewSetting(MappingConfigFilePath);
            setting.SetSettingType(SettingType.CreateFilePathType(false, null, "XML (*.xml)|*.xml", SettingType.WebHandlingType.ByFilename));
            setting.IsRequired = false;
            setting.CategoryPath = Evvitor.Base.Resources.Settings_GeneralCategoryPath;
            setting.Description = Setting_MappingFilePathDescription;
            setting.DisplayName = Setting_MappingFilePathDisplayName;
            return settings.ToXml("EvvitorSelectionImporterSettings");
        }

        #region Import

        /// <summary>
        /// Starts the actual import process.<br/>
        /// All parameters will be prepared when this method is called.
        /// </summary>
        /// <remarks>
        /// <seealso cref="ImportingBase.Storage"/>
        /// <seealso cref="PluginBase.ContextToken"/>
        /// <seealso cref="PluginBase.PluginOptions"/>
        /// <seealso cref="PluginBase.Settings"/>
        /// </remarks>
        /// <returns>Whether the import operation has completed successfully.</returns>
        protected override bool DoImport()
        {
            // Because we are editing the settings an elevation of token privileges is needed.
            this.ContextToken = ContextToken.CreatePrivilegedContextToken(this.ContextToken);
            // Rebuilds the settings from the stored XML so individual values can be read by key.
            var settings = new SettingsBuilder();
            settings.FromXml(Settings);
            SettingCollection settingsCollection = settings.ToSettingCollection();

            string inputPath = SettingType.DecodeFirstFilePath(settingsCollection.GetSetting("ImportFilePath").Value);

            // Without an input file nothing is opened or changed; the run ends as failed.
            if (string.IsNullOrEmpty(inputPath))
            {
                LogWarning(Evvitor.Base.Resources.Error_NoImportFilePath);
                LogInformation(Info_ImportAborted);
                return false;
            }

            // Resets the per-run state so a reused instance carries no mappings over from an
            // earlier import.
            this._importMappings = null;
            this._originKeyMapping = new Dictionary<string, string>();
            this._mappedOriginKeys = new HashSet<string>();
            // If the setting is absent, the path becomes empty and the import runs without
            // mappings.
            string mappingConfigFilePath = SettingType.DecodeFirstFilePath(settingsCollection.GetSetting(MappingConfigFilePath)?.Value ?? string.Empty);

            if (!string.IsNullOrWhiteSpace(mappingConfigFilePath))
            {
                IFileSystemBehaviour fileSystem = ContextToken.Context?.Behaviours?.FileSystemBehaviour;
                // A missing file system behaviour and a missing file are both treated as a load
                // error, and the import stops before the source storage is opened.
                if (fileSystem != null && fileSystem.Exists(mappingConfigFilePath))
                {
                    try
                    {
                        var xmlSerializer = new XmlSerializer(typeof(ImportMappings), new[] { typeof(ImportTypeMapping) });

                        using (Stream fs = fileSystem.Open(mappingConfigFilePath))
                        using (XmlReader reader = XmlReader.Create(fs))
                        {
                            // If the root is not an ImportMappings, `as` yields null and the
                            // import continues without mappings.
                            this._importMappings = xmlSerializer.Deserialize(reader) as ImportMappings;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception message is passed as the second format argument after the
                        // file path.
                        LogError(Error_CannotLoadMappingConfigFile + " (Exception: {1})", mappingConfigFilePath, ex.Message);
                        return false;
                    }
                }
                else
                {
                    LogError(Error_CannotLoadMappingConfigFile, mappingConfigFilePath);
                    return false;
                }
            }

            IStorage sourceStorage = null;
            try
            {
                try
                {
                    // Opened read-only so the source file is not modified by the copy.
                    sourceStorage = inputPath.CreateFileStorage(readOnly: true);
                }
                catch (Exception exception)
                {
                    LogError(exception.Message);
                    sourceStorage?.Close(false);
                    return false;
                }

                // Every write to the target happens inside this scope, and Commit is reached only
                // after a successful copy.
                using (var transaction = new TransactionScope(Storage))
                {
                    // The exclusion list must exist before the copy starts, because
                    // BeforeCopyEntity reads it for every entity.
                    IDictionary<string, IItem> sourceFacetConfigItems = GetFacetConfigItems(sourceStorage);
                    IDictionary<string, IItem> targetFacetConfigItems = GetFacetConfigItems(Storage);
                    this._excludedFacetConfigItems = sourceFacetConfigItems
                                                        .Where(kvp => targetFacetConfigItems.ContainsKey(kvp.Key))
                                                        .Select(kvp => kvp.Value)
                                                        .ToList();

                    OperationDataResult<IEnumerable<IEntity>> copyStorageResult = StorageCopyUtility.Import(Storage, sourceStorage, PluginOptions.EventLog,
                        entity => BeforeCopyEntity(entity),
                        (old, @new) => OnEntityCopied(old, @new));

                    if (copyStorageResult.Type == OperationResultType.Success)
                    {
                        // The corrections run lazily, so shape types change only while the
                        // returned sequence is enumerated.
                        IEnumerable<IEntity> entities = AfterImportCorrections(copyStorageResult.Data);
                        AddImportedEntities(entities);
                        try
                        {
                            transaction.Commit();
                        }
                        catch (Exception exception)
                        {
                            // A failed commit turns the result into an error, so the check below
                            // reports failure and returns false.
                            PluginOptions.EventLog.LogException(exception);
                            copyStorageResult.SetException(exception).SetType(OperationResultType.Error).AppendFormat(Error_CannotCopyStorage, exception.Message);
                        }
                    }

                    if (copyStorageResult.Type == OperationResultType.Success)
                    {
                        LogInformation(Info_ImportSuccess);
                    }
                    else
                    {
                        LogWarning(Info_ImportFailed, copyStorageResult.Message);
                        return false;
                    }
                }
            }
            finally
            {
                // Runs on every exit after the source storage was requested, including the early
                // returns inside the transaction.
                sourceStorage?.Dispose();
            }
            return true;
        }

        /// <summary>
        /// Passes each copied entity through unchanged. For every item that is not itself a
        /// placeholder, it also yields the item's placeholder shapes after retyping each one to the
        /// method's shape reference for that diagram type and item type. If no reference is found,
        /// the shape keeps its type.
        /// </summary>
        private IEnumerable<IEntity> AfterImportCorrections(IEnumerable<IEntity> entities)
        {
            foreach (IEntity entity in entities)
            {
                yield return entity;

                // if the entity was imported independently (direct) it is not a placeholder
                if (entity is IItem item && item.Type != "OTX_PROCESS_INTERFACE_PLACEHOLDER")
                {
                    foreach (IShape shape in item.GetShapes("STX_PROCESS_INTERFACE_PLACEHOLDER"))
                    {
                        shape.Type = ContextToken.Context.Method.GetDiagramShapeReference(shape.Diagram?.Type, item.Type)?.Key ??
                                  // If this doesn't work then just copy the placeholder.
                                  shape.Type;
                        yield return shape;
                    }
                }
            }
        }

        private IEntity BeforeCopyEntity(IEntity entity)
        {
            // Facet configuration items that already exist in the target are dropped entirely.
            if (this._excludedFacetConfigItems.Contains(entity))
                return null;
            // Looks for a target match first through StorageCopyUtility and then by origin key.
            // EnsureOriginKey makes sure the source entity has a key to look up.
            IEntity existingEntity = StorageCopyUtility.GetMatchingEntity<IEntity>(entity, Storage, null) ??
                                        Storage.GetPrimaryKeyByOriginKey(entity.EnsureOriginKey().OriginKey)?.Load() as IEntity;

            // Mapping-based matching applies only when nothing matched and the type is listed. The
            // first unclaimed target entity of the same type that IsMatch accepts wins, so the
            // order of FindEntities decides between several candidates.
            if (existingEntity == null && this._importMappings != null && entity != null && this._importMappings.ContainsType(entity.Type))
            {
                foreach (IEntity candidate in Storage.FindEntities(entity.Type.YieldThis().ToList()))
                {
                    if (!_mappedOriginKeys.Contains(candidate.EnsureOriginKey().OriginKey) && this._importMappings.IsMatch(entity, candidate))
                    {
                        existingEntity = candidate;
                        break;
                    }
                }
            }
			// No target counterpart means the source entity is copied as a new entity.
			if (existingEntity == null)
				return entity;
            // Records the mapping and gives the source entity the target's origin key, so that
            // references can be rewritten and the copy lands on the matched entity.
            _mappedOriginKeys.Add(existingEntity.OriginKey);
            _originKeyMapping[entity.OriginKey] = existingEntity.OriginKey;
            entity.OriginKey = existingEntity.OriginKey;

            // Matched entities of other kinds are not copied, but their key mapping is still
            // recorded for reference rewriting.
            if (!(entity is IItem || entity is IDiagram || entity is IShape || entity is IFile || entity is IUser || entity is IUserGroup))
                return null;

            // An empty value or an "indirect/" prefix marks an entity that came along as a
            // dependency rather than being selected directly.
            string origKeyRelationType = entity.GetAttributeValue<string>("application/application/x-attribute.cross-storage-selection-type", CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(origKeyRelationType) || origKeyRelationType.StartsWith("indirect/", StringComparison.Ordinal))
            {
                // An indirect shape keeps the target version unless its diagram was imported
                // directly. In that case the diagram's shapes are deleted below and the shape must
                // be copied again. A diagram without the attribute counts as indirect.
                if (entity is IShape shape)
                {
                    // shapes on a directly imported diagram are updated together with the diagram
                    if (shape.Diagram.GetAttributeValue<string>("application/application/x-attribute.cross-storage-selection-type", CultureInfo.InvariantCulture)?.StartsWith("indirect/") ?? true)
                    {
                        return existingEntity;
                    }
                }
                else
                {
                    // Hands back the existing target entity instead of the source entity for
                    // indirectly imported dependencies.
                    return existingEntity;
                }
            }
            
            //any import from other release than saveable shall be not updated
            if (SkipImportIfStatesAreNotTheSame(existingEntity, entity))
            {
                return null;
            }
            // The target diagram's shapes are removed so that after the copy its shapes come only
            // from the source diagram.
            if (existingEntity is IDiagram diagram)
            {
                diagram.Storage.Delete(diagram.GetShapes());
            }
            return entity;
        }

        /// <summary>
        /// Asks for the latest released version of the entity itself, then falls back to its
        /// release version entity.
        /// </summary>
        private IEntity GetLastReleasedVersion(ReleaseCycleBehaviourBase releaseBehaviour, IEntity oldEntity, IEntity releaseVersionEntityOld)
        {
            var result = releaseBehaviour.GetLatestReleasedVersionEntity(oldEntity, ContextToken.Role, ContextToken.User);
            if (result == null)
            {
                result = releaseBehaviour.GetLatestReleasedVersionEntity(releaseVersionEntityOld, ContextToken.Role, ContextToken.User);
            }
            return result;
        }

        /// <summary>
        /// Prefers the behaviour's version entity; otherwise it tries to set the entity's own
        /// release version entity. The result may still be null, which makes the state check allow
        /// the import.
        /// </summary>
        private IEntity GetReleaseVersionEntity(ReleaseCycleBehaviourBase releaseBehaviour, IEntity entity)
        {
            var result = releaseBehaviour.GetVersionEntity(entity, ContextToken.Role, ContextToken.User);
            if (result == null)
            {
                if (entity.ReleaseVersionEntity == null)
                {
                    entity.TrySetReleaseVersionEntity(releaseBehaviour, this.ContextToken.Context.Method);
                }
                result = entity.ReleaseVersionEntity;
            }
            return result;
        }

        /// <summary>
        /// For a shape whose source item is an original interface, the type is resolved from the
        /// parent item and diagram. Their target copies are loaded by origin key, or the source
        /// objects are used if not found. Every copied entity then loses the selection-type marker,
        /// and its references are redirected through the key mapping.
        /// </summary>
        private void OnEntityCopied(IEntity oldEntity, IEntity newEntity)
        {
            if (newEntity is IShape shape &&
                    oldEntity is IShape oldShape &&
                    oldShape.Item?.GetAttributeValue<string>("application/application/x-attribute.cross-storage-selection-type", CultureInfo.InvariantCulture) == "indirect/interface" // only original interfaces, not the indirectly imported placeholders are processed here
                    )
            {
                // the selected shape itself is a hierarchy shape, therefore we need the two ItemAssignment at its parent
                IItem? parentItemForDirectInterface = (newEntity.Storage.LoadByOriginKey<IItem>(oldShape.Item?.OriginKey) ?? oldShape.Item);
                IDiagram? sourceParentDiagramForDirectInterface = (newEntity.Storage.LoadByOriginKey<IDiagram>(oldShape.Diagram?.OriginKey) ?? oldShape.Diagram);

                shape.Type = ContextToken.Context.Method.GetDiagramShapeReference(sourceParentDiagramForDirectInterface?.Type, parentItemForDirectInterface.Type)?.Key ??
                    // If this doesn't work then just use the type of the placeholder.
                    shape.Type;
            }
            // The marker only steers this import and is removed from every copied entity.
            newEntity.DeleteAttribute(((IStorable)newEntity).Storage, "application/application/x-attribute.cross-storage-selection-type", CultureInfo.InvariantCulture);
            this.UpdateAllOriginKeyReferenzingAttributes(newEntity);
        }

        /// <summary>
        /// Returns true when the copy should be skipped. For example, if the target is at version 3
        /// and the source at version 2, the first comparison skips. At equal versions with both
        /// released, or with identical states, the import proceeds. Otherwise the last released
        /// versions decide.
        /// </summary>
        private bool SkipImportIfStatesAreNotTheSame(IEntity oldEntity, IEntity entity)
        {
            ReleaseCycleBehaviourBase releaseBehaviour = ContextToken.Context.Behaviours.ReleaseBehaviour;
            var oldReleaseVersionEntity = GetReleaseVersionEntity(releaseBehaviour, oldEntity);
            var releaseVersionEntity = GetReleaseVersionEntity(releaseBehaviour, entity);
            //if not in any release state import
            if (oldReleaseVersionEntity == null || releaseVersionEntity == null)
            {
                return false;
            }
            //if the version we want to import is not in max version skip
            if (releaseBehaviour.GetVersion(oldReleaseVersionEntity).CompareTo(releaseBehaviour.GetVersion(releaseVersionEntity))>0)
            {
                return true;
            }

            //if ether both is in state category released or both the states are the same then import
            if ( (releaseBehaviour.IsInStateCategoryReleased(oldReleaseVersionEntity) &&
                    releaseBehaviour.IsInStateCategoryReleased(releaseVersionEntity)) ||
                (releaseBehaviour.GetCurrentState(oldReleaseVersionEntity) == releaseBehaviour.GetCurrentState(releaseVersionEntity)))
            {
                return false;
            }

            //get last released versions
            var lastReleaseVersionEntityOld = GetLastReleasedVersion(releaseBehaviour, oldEntity, oldReleaseVersionEntity);
            var lastReleaseVersionEntity = GetLastReleasedVersion(releaseBehaviour, entity, releaseVersionEntity);

            //if the old released version is less than the version we would like to import we skip because we want to import a newer version anyway.
            if(lastReleaseVersionEntityOld != null && releaseBehaviour.GetVersion(lastReleaseVersionEntityOld).CompareTo(releaseBehaviour.GetVersion(oldReleaseVersionEntity)) == 1)
            {
                return true;
            }
            //if state is a catchup operation then check if the released version is already there if yes skip else import
            if (lastReleaseVersionEntityOld != null && lastReleaseVersionEntity != null &&
                releaseBehaviour.GetVersion(lastReleaseVersionEntityOld).CompareTo(releaseBehaviour.GetVersion(oldReleaseVersionEntity)) == 0 &&
                releaseBehaviour.GetVersion(lastReleaseVersionEntity).CompareTo(releaseBehaviour.GetVersion(releaseVersionEntity)) == 0)
            {
                return true;
            }
            // import.
            return false;
        }

        /// <summary>
        /// Works on the underlying entity of a proxy. For every writable attribute, or one that is
        /// not an auto attribute, whose data type the storage knows, it replaces source origin keys
        /// found in the key mapping with the matching target keys. Only storage-protocol links and
        /// related-entity bindings are rewritten.
        /// </summary>
        private void UpdateAllOriginKeyReferenzingAttributes(IEntity entity)
        {
            if (entity is EntityProxy proxy)
                entity = proxy.OriginEntity;

            // Currently we only handle these two attribute types.
            IEnumerable<IAttribute> attributes = entity.GetAttributes();
            foreach (IAttribute attribute in attributes.CheckNull())
            {
                if ((attribute as IAutoAttribute)?.CanWrite ?? true)
                {
                    if (Storage.TryGetAttributeDataType(attribute.Type, out AttributeDataType dataType))
                    {
                        switch (dataType)
                        {
                            case AttributeDataType.LinksValue:

                                if (attribute.Value is LinksValue links)
                                {
                                    // Iterates over a copy because UpdateLink changes the link
                                    // collection.
                                    var linkCopies = links.Links.ToList();
                                    foreach (Link link in linkCopies)
                                    {
                                        if (this.ContextToken.Context.FileProtocols.TryGetFileProtocol(link.FileProtocolKey, out string _, out Evvitor.Base.Framework.Services.IFileProtocol fileProtocol) && 
                                            fileProtocol is StorageFileProtocol &&
                                            this._originKeyMapping.ContainsKey(link.Locator))
                                        {
                                            links.UpdateLink(link, l =>
                                            {
                                                // Looks up the original locator captured from the
                                                // loop, not the one on the link being rewritten.
                                                l.Locator = this._originKeyMapping[link.Locator];
                                                return l;
                                            });
                                        }
                                    }
                                }

                                break;
                            case AttributeDataType.Related:
                                if (attribute.Value is string bindings  && !string.IsNullOrEmpty(bindings))
                                {
                                    // Null keys and keys without a mapping pass through unchanged,
                                    // so bindings to entities outside the selection stay as they
                                    // were.
                                    IEnumerable<string> result = RelatedEntitiesContext.GetOriginKeys(bindings)
                                        .Select(originKey => originKey == null || !this._originKeyMapping.ContainsKey(originKey) ? originKey : this._originKeyMapping[originKey]);
                                    RelatedEntitiesContext.SetOriginKeys(attribute, result);
                                }

                                break;
                        }
                    }
                }
            }
        }

        #endregion
    }
}
