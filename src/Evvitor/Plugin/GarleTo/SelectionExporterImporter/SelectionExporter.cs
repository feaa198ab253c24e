/*
 * Exports a selection from one storage into a file, and first widens the selection so that the
 * exported entities stay connected. DoExport reads the interface depth and target path, drops
 * excluded types, and hands the remaining entities to ExpandSelection. ExpandSelection walks
 * outward through SelectEntity and the Evaluate methods, recording each entity it reaches in one
 * sorted dictionary keyed by primary key, together with a selection type and its remaining
 * interface depth. That dictionary then drives StorageCopyUtility.Export: EntityPredicate decides
 * which entities are written, and OnEntityCopied stamps each copy and turns interface items and
 * shapes into placeholders. _linkAttributeTypes must be filled before expansion starts, and
 * EvaluateResult turns the copy result into log entries and the boolean return.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Plugin.GarleTo.SelectionExporterImporter
{
    /// <summary>
    /// The exporter's work is done in the DoExport override, and GetDefaultSettings supplies the
    /// settings XML that ValidateSettings parses back.
    /// </summary>
    [DiscoverablePlugin("EvvitorSelectionExporter")]
    [LocalizedDisplayName("de", "EvvitorSelectionExporter")]
    [LocalizedDisplayName("en", "EvvitorSelectionExporter")]
    public class SelectionExporter : SimpleExporter
    {
        #region Private Fields

        /// <summary>
        /// Perma-link attributes are never followed during expansion. They are written with a null
        /// value on each copied entity that belongs to the expanded selection.
        /// </summary>
        private static HashSet<string> _notExportableAttributes =
            new HashSet<string>(new string[]
            {
                "application/x-attribute.default-perma-link",
                "application/x-attribute.all-perma-links"
        });

        /// <summary>
        /// Types listed here are removed only from the initial selection in DoExport; an entity of
        /// these types reached later during expansion is not filtered by this set.
        /// </summary>
        private static HashSet<string> _notExportableTypes =
            new HashSet<string>(new string[]
            {
                "MTX_PROCESS_HOUSE",
                "OTX_PROCESS_HOUSE",
                "MTX_SUB_CATEGORY",
                "OTX_SUB_CATEGORY"
        });

        /// <summary>
        /// Setting key shared by GetDefaultSettings, which declares it, and ValidateSettings, which
        /// reads it back.
        /// </summary>
        private const string InterfaceDepth = "InterfacesDepth";

        /// <summary>
        /// Keys of the method's attribute types whose data type is LinksValue. The field is filled
        /// in DoExport before ExpandSelection runs and read by EvaluateLinkAttributes, so it stays
        /// null until the first export.
        /// </summary>
        private IEnumerable<string> _linkAttributeTypes;

        #endregion Private Fields

        #region Public Properties
        public override bool IsMultiStorageExportSupported
        {
            // Export runs against a single storage: DoExport takes the storage of the first kept
            // entity and copies from it alone.
            get { return false; }
        }
        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Builds the default settings XML from the common export settings plus an interface depth
        /// limited to 0..999. The depth defaults to 0, which makes interface processes reached from
        /// the selection export only as placeholders.
        /// </summary>
        public override string GetDefaultSettings()
        {
            var settingsBuilder = new SettingsBuilder();
            // Common application processor settings
            Utilities.CreateCommonExportSettings(settingsBuilder);

            //Include Interfaces Depth Setting
            var interfaceDepthSetting = settingsBuilder.AddNewSetting(InterfaceDepth);
            interfaceDepthSetting.SetSettingType(SettingType.CreateNumberType(0, 999));
            interfaceDepthSetting.CategoryPath = Evvitor.Base.Resources.Settings_GeneralCategoryPath;
            interfaceDepthSetting.Description = Evvitor.Base.Resources.Setting_IncludeInterfacesDepthDescription;
            interfaceDepthSetting.DisplayName = Evvitor.Base.Resources.Setting_IncludeInterfacesDepthDisplayName;
            interfaceDepthSetting.Value = "0";
            interfaceDepthSetting.IsRequired = false;
            return settingsBuilder.ToXml("EvvitorSelectionExporterSettings");
        }

        protected override bool DoExport()
        {
            int interfaceDepth;
            string targetFilePath;
            // Both settings must be present and well formed; otherwise nothing is expanded or
            // written, and the export reports failure.
            if (!ValidateSettings(out interfaceDepth, out targetFilePath))
            {
                this.LogWarning("Input parameter not valid.");
                return false;
            }

            // Collects the selected entities that pass the type filter; entities of an excluded
            // type are only logged and left out.
            var nonSerializableEntities = new List<IEntity>();
            foreach (var entity in Selection)
            {
                if (_notExportableTypes.Contains(entity?.Type))
                    this.LogInformation(Evvitor.Base.Resources.Info_NotExportEntity, StorageUtility.GetDisplayName(entity));
                else
                    nonSerializableEntities.Add(entity);
            }

            // The storage of the first kept entity becomes the source for the whole export. If the
            // selection is empty or everything was filtered out, there is nothing to copy and the
            // method stops with a warning.
            var storage = nonSerializableEntities.FirstOrDefault()?.Storage;
            if (storage == null)
            {
                this.LogWarning("Nothing selected to export.");
                return false;
            }

            OperationResult result;
            try
            {
                // Reads the method context to find which attribute types carry links. This must
                // happen before ExpandSelection, because EvaluateLinkAttributes consults
                // _linkAttributeTypes.
                var context = storage.GetFromApplicationLayerStorage(als => als.Context.Method);
                _linkAttributeTypes = context.AttributeTypes.Where(x => x.Value.DataType == AttributeDataType.LinksValue).Select(x => x.Key).ToList();

                // The same dictionary is captured by the predicate and the copy callback below, so
                // the write filter and the stamped selection types agree.
                var expandedSelection = this.ExpandSelection(nonSerializableEntities, interfaceDepth);

                // Copies from the source storage into the target file. EntityPredicate decides per
                // entity whether it is written, OnEntityCopied adjusts each copy, and the expanded
                // entities are passed along as well.
                result = StorageCopyUtility.Export(
                   storage,
                    targetFilePath,
                   PluginOptions,
                   e => EntityPredicate(e, expandedSelection),
                   (o, n) => this.OnEntityCopied(o, n, expandedSelection),
                   null,
                   expandedSelection.Select(s => s.Value.Entity));
            }
            catch (Exception ex)
            {
                // Any failure in the context lookup, expansion or copy is logged and turned into
                // an Error result. EvaluateResult still runs and returns false instead of the
                // exception escaping.
                LoggingUtility.LogException(PluginOptions.EventLog, ex);
                result = new OperationResult()
               .SetException(ex)
               .SetType(OperationResultType.Error)
               .AppendFormat(Evvitor.Base.Resources.Error_CannotCopyStorage, ex.Message);
            }

            return EvaluateResult(result);
        }

        #endregion Public Methods

        #region Private Methods


        /// <summary>
        /// Pulls in the versions below the entity and, for a version container with a non-master
        /// variant, the variant item and the connection item between the two. The flag is not
        /// passed on, so entities found here start without it. Example: at depth 1 with the flag
        /// set, subjacent versions are recorded at depth 0, where a direct type becomes
        /// indirect/interface.
        /// </summary>
        private void EvaluateAsContainer(IEntity entity, SortedDictionary<IPrimaryKey, SelectedEntity> expandedSelection, string crossStorageSelectionType, int currentInterfaceDepth, bool itemFoundViaInterfaceShape)
        {
            var interfaceDepth = currentInterfaceDepth;
            // When the entity was reached via an interface shape, its subjacent versions and
            // variants are evaluated one level lower.
            if (itemFoundViaInterfaceShape)
                interfaceDepth--;

            var behaviour = ContextToken.Context.Behaviours.ReleaseBehaviour;
            foreach (var subjacent in behaviour.GetSubjacentVersionEntities(entity).CheckNull())
                SelectEntity(subjacent, expandedSelection, crossStorageSelectionType, interfaceDepth);

            if (behaviour.IsVersionContainer(entity))
            {
                var variant = behaviour.GetVariant(entity);
                // A master variant or a missing variant adds nothing beyond the subjacent
                // versions.
                if (variant != null && !variant.IsMaster)
                {
                    SelectEntity(variant.Item, expandedSelection, crossStorageSelectionType, interfaceDepth);

                    var item = entity as IItem;
                    // The connection lookup applies only to items and passes no relation type.
                    var connectionItem = item != null ? StorageUtility.GetConnectionItem(item, variant.Item, null) : null;
                    if (connectionItem != null)
                        SelectEntity(connectionItem, expandedSelection, crossStorageSelectionType, interfaceDepth);
                }
            }
        }

        /// <summary>
        /// Follows start, intermediate and end event items to the sub-processes they reference.
        /// Each CTX_EVENT_PROCESS_RELATION target that itself has an OTX_SUB_PROCESS target
        /// contributes both the relation and the sub-process.
        /// </summary>
        private void EvaluateAsEventItemReferencingProcesses(IEntity entity, SortedDictionary<IPrimaryKey, SelectedEntity> expandedSelection, string crossStorageSelectionType, int currentInterfaceDepth, bool itemFoundViaInterfaceShape)
        {
            var item = entity as IItem;
            if (item == null || !(item.Type).In("OTX_EV_START", "OTX_EV_INTERMEDIATE", "OTX_EV_END"))
                return;

            // SingleOrDefault throws if a relation has more than one sub-process target; relations
            // with none are dropped by the Where.
            item.GetTargetItems("CTX_EVENT_PROCESS_RELATION")
                .Select(cxn => new { cxn, subProcess = cxn.GetTargetItems("OTX_SUB_PROCESS").SingleOrDefault() })
                .Where(related => related.subProcess != null)
                .ToList()
                .ForEach(related =>
                {
                    SelectEntity(related.cxn, expandedSelection, crossStorageSelectionType, currentInterfaceDepth, itemFoundViaInterfaceShape);
                    // The sub-process is taken as indirect/linked. SelectEntity records it and
                    // evaluates its versions, containers and proxy, but skips its diagrams, link
                    // attributes and events.
                    SelectEntity(related.subProcess, expandedSelection, "indirect/linked", currentInterfaceDepth, itemFoundViaInterfaceShape);
                });
        }

        /// <summary>
        /// Selects the entities that make up the entity's proxy and, for direct selections,
        /// descends through the facet view hierarchy. Shapes return at once; their item and diagram
        /// are selected in EvaluateEntity instead.
        /// </summary>
        private void EvaluateAsProxy(IEntity entity, SortedDictionary<IPrimaryKey, SelectedEntity> expandedSelection, string crossStorageSelectionType, int currentInterfaceDepth, bool itemFoundViaInterfaceShape)
        {
            if (entity is IShape)
                return;

            var interfaceDepth = currentInterfaceDepth;
            if (itemFoundViaInterfaceShape)
                interfaceDepth--;

            // ProxyBase.Get may return null, in which case nothing is added.
            var proxy = ProxyBase.Get(this.ContextToken.Context, entity, null);
            if (proxy != null)
            {
                // Union joins the secondary entities with the primary one and drops duplicates, so
                // an entity that is both is selected once.
                foreach (var ent in proxy.SecondaryEntities.Union(proxy.PrimaryEntity.YieldThis()))
                    SelectEntity(ent, expandedSelection, crossStorageSelectionType, interfaceDepth, itemFoundViaInterfaceShape);

                // Only direct selections walk downward; linked, corona or other indirect entries
                // do not pull in child proxies.
                if (crossStorageSelectionType.StartsWith("direct/"))
                {
                    // With no facet view or data source the child list is empty.
                    foreach (var child in this.ContextToken.FacetView?.DataSource?.GetProxies(this.ContextToken, proxy) ?? Enumerable.Empty<ProxyBase>())
                    {
                        // Children are taken as direct/hierarchy-down at the same depth, so the
                        // walk continues through the hierarchy below. It is stopped by the
                        // dictionary check in SelectEntity.
                        SelectEntity(child.PrimaryEntity, expandedSelection, "direct/hierarchy-down", interfaceDepth);
                        foreach (var relation in this.GetParentChildRelationEntities(proxy, child))
                            SelectEntity(relation, expandedSelection, "direct/hierarchy-down", interfaceDepth);
                    }
                }
            }
        }

        /// <summary>
        /// For a version entity, climbs to its element container and its version container. Each
        /// container is selected together with the connection items joining the element container,
        /// the version container and the entity. A container whose key equals the entity's own is
        /// skipped, and depth and flag are passed on unchanged.
        /// </summary>
        private void EvaluateAsVersion(IEntity entity, SortedDictionary<IPrimaryKey, SelectedEntity> expandedSelection, string crossStorageSelectionType, int currentInterfaceDepth, bool itemFoundViaInterfaceShape)
        {
            var behaviour = this.ContextToken.Context.Behaviours.ReleaseBehaviour;
            if (!behaviour.IsVersionEntity(entity))
                return;

            var elementContainer = behaviour.GetElementContainer(entity);
            if (elementContainer != null && !elementContainer.PrimaryKey.Equals(entity.PrimaryKey))
            {
                var item = entity as IItem;
                if (item != null)
                {
                    // Connection lookups use the release behaviour's container relation type; a
                    // null result is ignored by SelectEntity.
                    var connectionItem = StorageUtility.GetConnectionItem(elementContainer, item, behaviour.ContainerRelationType);
                    SelectEntity(connectionItem, expandedSelection, crossStorageSelectionType, currentInterfaceDepth, itemFoundViaInterfaceShape);
                }

                SelectEntity(elementContainer, expandedSelection, crossStorageSelectionType, currentInterfaceDepth, itemFoundViaInterfaceShape);
            }

            var versionContainer = behaviour.GetVersionContainer(entity);
            if (versionContainer != null && !versionContainer.PrimaryKey.Equals(entity.PrimaryKey))
            {
                // The element-to-version-container connection is only looked up when an element
                // container exists.
                if (elementContainer != null)
                {
                    var versionCxn = StorageUtility.GetConnectionItem(elementContainer, versionContainer, behaviour.ContainerRelationType);
                    SelectEntity(versionCxn, expandedSelection, crossStorageSelectionType, currentInterfaceDepth, itemFoundViaInterfaceShape);
                }

                var entityItem = entity as IItem;
                if (entityItem != null)
                {
                    var entityCxn = StorageUtility.GetConnectionItem(versionContainer, entityItem, behaviour.ContainerRelationType);
                    SelectEntity(entityCxn, expandedSelection, crossStorageSelectionType, currentInterfaceDepth, itemFoundViaInterfaceShape);
                }

                SelectEntity(versionContainer, expandedSelection, crossStorageSelectionType, currentInterfaceDepth, itemFoundViaInterfaceShape);
            }
        }

        /// <summary>
        /// A shape selects its item and its diagram and stops there. Other entities select their
        /// association and release cycle diagrams, and a diagram then selects its shapes.
        /// </summary>
        private void EvaluateEntity(IEntity entity, SortedDictionary<IPrimaryKey, SelectedEntity> expandedSelection, string crossStorageSelectionType, int currentInterfaceDepth, bool itemFoundViaInterfaceShape)
        {
            var shape = entity as IShape;
            if (shape != null)
            {
                // if the shape is an interface shape then we need to get the item and add it to the 
                // selection list for now to later update/downgrade it to a process interface placeholder.
                // the shape will be transformed into a process interface standalone shape or into a reference shape.
                if (shape.IsInterfaceShape() && !shape.HasShapeRefType(ShapeRefType.Process | ShapeRefType.Interface))
                {
	                // An indirect prefix yields indirect/interface, which SelectEntity records
	                // without expanding whatever the depth.
	                string processCrossStorageSelectionType;
	                if (crossStorageSelectionType.StartsWith("direct/"))
	                    processCrossStorageSelectionType = "direct/interface";
	                else
	                    processCrossStorageSelectionType = "indirect/interface";

                    SelectEntity(shape.Item, expandedSelection, processCrossStorageSelectionType, currentInterfaceDepth - 1, true);
                }
                else
                {
                    SelectEntity(shape.Item, expandedSelection, crossStorageSelectionType, currentInterfaceDepth, itemFoundViaInterfaceShape);
                }

                // The shape's diagram keeps the incoming type, depth and flag, not the interface
                // ones used for the item.
                SelectEntity(shape.Diagram, expandedSelection, crossStorageSelectionType, currentInterfaceDepth, itemFoundViaInterfaceShape);
                // Shapes stop here, so no association or release cycle diagrams are looked up for
                // them; their link attributes and event relations are still evaluated back in
                // SelectEntity.
                return;
            }

            // Linked entities do not bring along their association or release cycle diagrams, nor
            // the shapes of a linked diagram.
            if (crossStorageSelectionType == "indirect/linked")
                return;

            IDiagram associationDiagram;
            if (entity.TryGetAssociationDiagram(out associationDiagram))
                SelectEntity(associationDiagram, expandedSelection, crossStorageSelectionType, currentInterfaceDepth, itemFoundViaInterfaceShape);

            IDiagram releaseCycleDiagram;
            if (entity.TryGetReleaseCycleDiagram(out releaseCycleDiagram))
                SelectEntity(releaseCycleDiagram, expandedSelection, crossStorageSelectionType, currentInterfaceDepth, itemFoundViaInterfaceShape);

            var diagram = entity as IDiagram;
            if (diagram != null)
            {
                // A diagram reached through an interface item keeps that item's depth, because the
                // item already took one level off for the hop.

                if (crossStorageSelectionType.StartsWith("direct/") || diagram.IsAssociationDiagram() || diagram.IsReleaseCycleDiagram())
                {
                    foreach (var shapeChild in diagram.GetShapes())
                        SelectEntity(shapeChild, expandedSelection,
                            shapeChild.IsCoronaShape() ? "indirect/corona" : "direct/hierarchy-down",
                            currentInterfaceDepth,
                            shapeChild.IsInterfaceShape() && !shapeChild.HasShapeRefType(ShapeRefType.Process | ShapeRefType.Interface));
                }
            }
        }

        /// <summary>
        /// Follows attribute values that point at other entities and selects the targets as
        /// indirect/linked at depth 0. Depth 0 leaves indirect types unchanged, so targets are
        /// evaluated as versions, containers and proxies, but their own links, diagrams and events
        /// are not followed.
        /// </summary>
        private void EvaluateLinkAttributes(IEntity entity, SortedDictionary<IPrimaryKey, SelectedEntity> expandedSelection)
        {
            var attributes = entity.GetAttributes(null, null).CheckNull();

            foreach (var attribute in attributes)
            {
                if (_notExportableAttributes.Contains(attribute.Type))
                    continue;
 
                // Only application attributes, dynamic attributes and the method's link-typed
                // attributes are inspected; all others are skipped before their data type is read.
                if (!StorageAttributes.IsApplicationAttribute(attribute.Type) && !StorageAttributes.IsDynamicAttribute(attribute.Type) && !attribute.Type.In(_linkAttributeTypes))
                    continue;

                var datatype = attribute.GetAttributeDataType();

                // Data types other than the four cases below fall through the switch and add
                // nothing.
                switch (datatype)
                {
                    case AttributeDataType.LinkedEntity:
                    case AttributeDataType.Related:
                    case AttributeDataType.OrderedRelated:
                        // Serialize origin keys
                        var originKeys = RelatedEntitiesContext.GetOriginKeys(entity, attribute.Type, attribute.Culture);
                        foreach (var key in originKeys)
                        {
                            IEntity related = null;
                            if (!string.IsNullOrEmpty(key))
                            {
                                related = StorageUtility.LoadByOriginKey<IEntity>(entity.Storage, key);
                            }

                            if (related != null)
                                SelectEntity(related, expandedSelection, "indirect/linked", 0);
                        }
                        break;

                    case AttributeDataType.LinksValue:

                        // Serialize links
                        var links = attribute.Value as LinksValue;
                        if (links != null)
                        {
                            foreach (var link in links.Links)
                            {
                                // A link needs both a protocol key and a locator to be resolved.
                                if (string.IsNullOrEmpty(link.FileProtocolKey) || string.IsNullOrEmpty(link.Locator))
                                    continue;

                                // If directly, resolving file protocol failed, maybe a well known database file protocol key can used instead
                                string protocolKey;
                                IFileProtocol fileProtocol;
                                if (!FileSystemUtility.TryGetFileProtocol(ContextToken.Context.FileProtocols, link.FileProtocolKey, out protocolKey, out fileProtocol))
                                {
                                    var tryAgainWithWellKnonwProtocol = link.FileProtocolKey + "://" + link.Locator;
                                    if (
                                        !FileSystemUtility.TryGetFileProtocol(ContextToken.Context.FileProtocols,
                                            tryAgainWithWellKnonwProtocol, out protocolKey, out fileProtocol))
                                    {
                                        continue;
                                    }
                                }

                                // Serialize only storage file protocol links
                                if (fileProtocol is StorageFileProtocol)
                                {
                                    // For a storage protocol, the locator is used as an origin key
                                    // in the entity's storage; links through any other protocol
                                    // add nothing.
                                    var related = StorageUtility.LoadByOriginKey<IEntity>(entity.Storage, link.Locator);
                                    if (related != null)
                                        SelectEntity(related, expandedSelection, "indirect/linked", 0);

                                }
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Only Success returns true. A Warning is logged and still returns false, Error and
        /// Aborted are logged as errors, and any other type returns false silently. An attached
        /// exception adds its message and stack trace at verbose level plus an aborted notice, and
        /// the end notice is logged in every case.
        /// </summary>
        private bool EvaluateResult(OperationResult result)
        {
            var success = false;
            switch (result.Type)
            {
                case OperationResultType.Error:
                case OperationResultType.Aborted:
                    this.LogError(result.Message);
                    break;

                case OperationResultType.Warning:
                    this.LogWarning(result.Message);
                    break;

                case OperationResultType.Success:
                    success = true;
                    break;
            }

            if (result.Exception != null)
            {
                this.LogVerbose(result.Exception.Message);
                this.LogVerbose(result.Exception.StackTrace);
                this.LogInformation(Evvitor.Base.Resources.Info_ExportAborted);
            }

            this.LogInformation(Evvitor.Base.Resources.Info_ExportEnded);
            return success;
        }

        /// <summary>
        /// Retrieves all additional entities to export and stores their location and export reason.
        /// </summary>
        private IDictionary<IPrimaryKey, SelectedEntity> ExpandSelection(IEnumerable<IEntity> exportSelection, int interfaceDepth)
        {
            // SortedDictionary keys the selection by primary key, so each entity appears once and
            // stronger later visits overwrite earlier ones. Its default comparer needs IPrimaryKey
            // values to be orderable.
            var expandedSelection = new SortedDictionary<IPrimaryKey, SelectedEntity>();

            foreach (var entity in exportSelection)
            {
                this.LogInformation(Evvitor.Base.Resources.Info_ExportEntity, StorageUtility.GetDisplayName(entity));
                // The setting is raised by one so that the primary entity sits above the first
                // interface hop. Example: a setting of 0 puts primaries at depth 1 and their
                // interface items at 0, where they become placeholders. A setting of 2 lets two
                // levels of interface processes expand before the third turns into placeholders.
                this.SelectEntity(entity, expandedSelection, "direct/primary", interfaceDepth + 1);
            }

            return expandedSelection;
        }

        /// <summary>
        /// Finds the connection item of the mapping's entity type between two items, ordering
        /// source and target by the relation's direction. Any other direction throws
        /// InvalidOperationException, which reaches the catch block in DoExport and ends as an
        /// Error result.
        /// </summary>
        private IItem GetItemMappedRelationEntity(IItem parent, IItem child, HierarchicalElementRelationType relationType, RelationMapping mapping)
        {
            switch (relationType.CxnDirection)
            {
                case CxnDirection.FromParentToChild:
                    return StorageUtility.GetConnectionItem(parent, child, mapping.EntityTypeString);
                case CxnDirection.FromChildToParent:
                    return StorageUtility.GetConnectionItem(child, parent, mapping.EntityTypeString);

                default:
                    throw new InvalidOperationException("The relation between " + parent.Type + " and " + child.Type + " must specify a direction.");
            }
        }

        /// <summary>
        /// Lazily yields the entities that connect a parent proxy to a child proxy under the facet
        /// type's hierarchy rules. For each relation type whose parent and child primary types
        /// match, each mapping decides whether the connection lies between items or containers, or
        /// is a shape on the parent's diagram. The lookups run only while EvaluateAsProxy
        /// enumerates the result, and a missing parent, child or facet view yields nothing.
        /// </summary>
        private IEnumerable<IEntity> GetParentChildRelationEntities(ProxyBase parent, ProxyBase child)
        {
            if (parent == null)
                yield break;

            if (child == null)
                yield break;

            var facetView = this.ContextToken?.FacetView;
            if (facetView == null)
                yield break;

            var parentChildRelationTypes = facetView.FacetType.OrderedHierarchicalElementRelationTypes.Where(r =>
                r.ParentPrimaryType == parent.PrimaryEntity.Type && r.ChildPrimaryType == child.PrimaryEntity.Type);

            var behaviour = this.ContextToken.Context.Behaviours.ReleaseBehaviour;
            foreach (var relationType in parentChildRelationTypes)
            {
                foreach (var mapping in relationType.Mappings)
                {
                    var mappingType = mapping.Type;

                    switch (mappingType)
                    {
                        case RelationMappingType.ContainerToItemConnection:
                            // Get Container for parent and item from child.
                            var parentContainer = behaviour.GetElementContainer(parent.PrimaryEntity);
                            var childItemFromChildProxy = child.GetMappedItem();

                            var itemMappedRelationEntity = this.GetItemMappedRelationEntity(parentContainer, childItemFromChildProxy, relationType, mapping);

                            // A missing connection produces no entry; the other mapping cases
                            // follow the same rule.
                            if (itemMappedRelationEntity != null)
                                yield return itemMappedRelationEntity;

                            break;

                        case RelationMappingType.ItemToContainerConnection:
                            // Get item for parent and Container for child.
                            var parentItemFromParentProxy = parent.GetMappedItem();
                            var childContainer = behaviour.GetElementContainer(child.PrimaryEntity);

                            var childItemMappedRelationEntity = this.GetItemMappedRelationEntity(parentItemFromParentProxy, childContainer, relationType, mapping);

                            if (childItemMappedRelationEntity != null)
                                yield return childItemMappedRelationEntity;

                            break;

                        case RelationMappingType.ContainerToContainerConnection:
                            // Get container for parent and container for child.
                            behaviour.EnsureContainers(child.PrimaryEntity);

                            // EnsureContainers runs on the child before its container is looked
                            // up; the parent container is read without that call.
                            var parentItemContainer = behaviour.GetElementContainer(parent.PrimaryEntity);
                            var childItemContainer = behaviour.GetElementContainer(child.PrimaryEntity);

                            var containerMappedRelationEntity = this.GetItemMappedRelationEntity(parentItemContainer, childItemContainer, relationType, mapping);

                            if (containerMappedRelationEntity != null)
                                yield return containerMappedRelationEntity;

                            break;

                        // The Item mapping connects the mapped items of both proxies directly.
                        case RelationMappingType.Item:
                            var parentItemFromProxy = parent.GetMappedItem();
                            var childItemFromProxy = child.GetMappedItem();

                            var proxyItemMappedRelationEntity = this.GetItemMappedRelationEntity(parentItemFromProxy, childItemFromProxy, relationType, mapping);

                            if (proxyItemMappedRelationEntity != null)
                                yield return proxyItemMappedRelationEntity;

                            break;

                        case RelationMappingType.Shape:
                            // Get shapes associated with parent entity that are referring to childItem
                            // and emit the shape.
                            var diagram = parent.GetMappedDiagram();
                            var childItem = child.GetMappedItem();

                            // The matching shapes are gathered with ToList before the first one is
                            // yielded.
                            foreach (var shape in diagram.GetShapes(new string[] { mapping.EntityTypeString }).Where(s => s.Item.PrimaryKey.Equals(childItem.PrimaryKey)).ToList())
                            {
                                yield return shape;
                            }

                            break;

                        case RelationMappingType.ContainerShape:
                            // Get shapes associated with parent entity that are referring to childItem
                            // and emit the shape.
                            var referredDiagram = parent.GetMappedDiagram();
                            var childContainerItem = behaviour.GetElementContainer(child.PrimaryEntity);

                            // Same as the Shape case, but shapes are matched against the child's
                            // element container instead of its mapped item.
                            foreach (var shape in referredDiagram.GetShapes(new string[] { mapping.EntityTypeString }).Where(s => s.Item.PrimaryKey.Equals(childContainerItem.PrimaryKey)).ToList())
                            {
                                yield return shape;
                            }

                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Runs for each copied entity with the source and its new copy. An entity whose key is not
        /// in the selection, as a font style admitted by EntityPredicate would be, is left exactly
        /// as copied.
        /// </summary>
        private void OnEntityCopied(IEntity oldEntity, IEntity newEntity, IDictionary<IPrimaryKey, SelectedEntity> expandedSelection)
        {
            // Export the justification for the copied entity to the TargetStorage
            if (!expandedSelection.ContainsKey(oldEntity.PrimaryKey))
                return;

            // Stores the selection type on the copy under the invariant culture, so each exported
            // entity of the selection carries the reason it was included.
            newEntity.SetAttributeValue("application/application/x-attribute.cross-storage-selection-type", CultureInfo.InvariantCulture, expandedSelection[oldEntity.PrimaryKey].CrossStorageSelectionType);

            // HACK: to fix the entity type for the glassy process interface item/shape.
            // This is necessary because there is no native way to downgrade a process interface
            // and create a process interface placeholder out of it.
            var item = newEntity as IItem;
            // Only items recorded as indirect/interface become placeholders; SelectEntity never
            // expands such entries, so their content is not exported.
            if (item != null && expandedSelection[oldEntity.PrimaryKey].CrossStorageSelectionType == "indirect/interface")
            {
                // Type and kind change on the copy only. The name is then copied for every data
                // culture from the source's last version, falling back to the source itself when
                // any link in the release behaviour chain is null.
                item.Type = "OTX_PROCESS_INTERFACE_PLACEHOLDER";
                item.Kind = ItemKind.OBJ;

                // this change should be applied to the latest version, otherwise it will become unnoticeable
                var lastVersion = this.ContextToken?.Context?.Behaviours?.ReleaseBehaviour?.GetLastVersionEntity(oldEntity, this.ContextToken)
                    ?? oldEntity;

                // copy all attribute values from the old process interface
                foreach (var culture in oldEntity.Storage.GetDataCultures())
                    item.SetAttributeValue("AT_NAME", culture, lastVersion.GetAttributeValue("AT_NAME", culture));
            }

            var shape = newEntity as IShape;
            if (shape != null)
            {
                var oldShape = oldEntity as IShape;
                SelectedEntity itemSelection;
                // A copied shape becomes a placeholder shape when its source shape's item was
                // selected as indirect/interface, so the shape type matches the retyped item.
                if (oldShape != null && expandedSelection.TryGetValue(oldShape.Item.PrimaryKey, out itemSelection) && itemSelection.CrossStorageSelectionType == "indirect/interface")
                {
                    shape.Type = "STX_PROCESS_INTERFACE_PLACEHOLDER";
                }
            }

            // Clears the perma-link attributes on every copy that reaches this point, which is
            // each copied entity of the expanded selection.
            foreach (var notExportableAttribute in _notExportableAttributes)
            {
                newEntity.SetAttributeValue(notExportableAttribute, (Func<CultureInfo, object>)null);
            }
        }

        /// <summary>
        /// Records one entity in the expanded selection and then expands from it. A negative depth
        /// ends the walk. At depth 0, a direct type is downgraded to indirect/interface, which is
        /// recorded but not expanded.
        /// </summary>
        private void SelectEntity(IEntity entity, SortedDictionary<IPrimaryKey, SelectedEntity> expandedSelection, string crossStorageSelectionType, int currentInterfaceDepth, bool itemFoundViaInterfaceShape = false)
        {
            if (entity == null)
                return;

            if (currentInterfaceDepth < 0)
                return;

            if (currentInterfaceDepth == 0 && crossStorageSelectionType.StartsWith("direct/"))
                crossStorageSelectionType = "indirect/interface";

            // An entity already recorded is replaced and evaluated again only when the new visit
            // has a higher depth or a higher type priority. Example: an entry at depth 0 as
            // indirect/interface, reached again at depth 1 as direct/hierarchy-down, is replaced
            // because 0 is below 1, and is then expanded in full.
            if (expandedSelection.ContainsKey(entity.PrimaryKey))
            {
                var existingSelection = expandedSelection[entity.PrimaryKey];
                var existingSelectionPriority = Utilities.GetCrossStorageSelectionTypePriority(existingSelection.CrossStorageSelectionType);
                var newSelectionPriority = Utilities.GetCrossStorageSelectionTypePriority(crossStorageSelectionType);

                // if the currentInterfaceDepth is higher then we have to collect entities again.
                // for this, the CorssStorageSelectionTypePriority is compared.
                if (existingSelection.InterfaceDepth >= currentInterfaceDepth && existingSelectionPriority >= newSelectionPriority)
                    return;
            }

            // The entry is written before any evaluation, so a cycle back to this entity meets the
            // check above instead of recursing again.
            expandedSelection[entity.PrimaryKey] = new SelectedEntity
            {
                Entity = entity,
                CrossStorageSelectionType = crossStorageSelectionType,
                InterfaceDepth = currentInterfaceDepth
            };

            if (crossStorageSelectionType == "indirect/interface")
                return;

            // Versions, containers and proxies are evaluated first, then shape and diagram
            // structure. Linked entities stop after these four steps, so a link never leads on to
            // further links or event processes.
            this.EvaluateAsVersion(entity, expandedSelection, crossStorageSelectionType, currentInterfaceDepth, itemFoundViaInterfaceShape);
            this.EvaluateAsContainer(entity, expandedSelection, crossStorageSelectionType, currentInterfaceDepth, itemFoundViaInterfaceShape);
            this.EvaluateAsProxy(entity, expandedSelection, crossStorageSelectionType, currentInterfaceDepth, itemFoundViaInterfaceShape);
            this.EvaluateEntity(entity, expandedSelection, crossStorageSelectionType, currentInterfaceDepth, itemFoundViaInterfaceShape);

            if (crossStorageSelectionType == "indirect/linked")
                return;

            this.EvaluateLinkAttributes(entity, expandedSelection);
            EvaluateAsEventItemReferencingProcesses(entity, expandedSelection, crossStorageSelectionType, currentInterfaceDepth, itemFoundViaInterfaceShape);
        }

        /// <summary>
        /// Parses the settings XML and returns false when the interface depth is missing or not an
        /// integer, or when the target file path is missing or blank. The 0..999 range declared in
        /// GetDefaultSettings is not checked again here.
        /// </summary>
        private bool ValidateSettings(out int interfaceDepth, out string targetFilePath)
        {
            // Check for existance and validity
            var sb = new SettingsBuilder();
            sb.FromXml(Settings);
            var settings = sb.ToSettingCollection();

            var includeInterfacesDepthSetting = settings?.GetSetting(InterfaceDepth);
            interfaceDepth = 0;
            targetFilePath = null;
            if (includeInterfacesDepthSetting == null || !int.TryParse(includeInterfacesDepthSetting.Value, out interfaceDepth))
                return false;

            var targetFilePathSetting = settings?.GetSetting("TargetFilePath");

            targetFilePath = targetFilePathSetting?.Value;
            if (string.IsNullOrWhiteSpace(targetFilePath))
                return false;

            return true;
        }
        #endregion Private Methods

        #region Private Classes

        /// <summary>
        /// One entry of the expanded selection: the entity, why it was selected, and the interface
        /// depth left when it was recorded. SelectEntity compares the last two to decide whether a
        /// later visit replaces the entry.
        /// </summary>
        private class SelectedEntity
        {
            #region Public Properties

            public string CrossStorageSelectionType { get; set; }
            public IEntity Entity { get; set; }
            public int InterfaceDepth { get; set; }

            #endregion Public Properties
        }

        #endregion Private Classes

        /// <summary>
        /// Decides per entity whether StorageCopyUtility.Export writes it. Items, diagrams, shapes,
        /// files, users and user groups are written only when they are in the expanded selection,
        /// font styles always, and every other kind of entity never.
        /// </summary>
        private static bool EntityPredicate(IEntity e, IDictionary<IPrimaryKey, SelectedEntity> expandedSelection)
        {
            if (e is IItem || e is IDiagram || e is IShape || e is IFile || e is IUser || e is IUserGroup)
            {
                return expandedSelection.ContainsKey(e.PrimaryKey);
            }

            if(e is IFontStyle)
            {
                // In Serialization always true
                return true;
            }

            return false;
        }
    }
}
