/*
 * Exports the storage behind the current selection to a file, optionally keeping only
 * release-relevant entities. DoExport resolves the source storage and reads the plugin settings
 * through LoadAndEvaluateSettings. It then hands StorageCopyUtility.Export a predicate that
 * decides, entity by entity, whether it is written. That predicate drops symx files. When the
 * release filter is on and a release behaviour exists, it defers to the recursive FilterEntity,
 * which judges items, diagrams, shapes and connections by item kind, type whitelist and the
 * release states of related entities. The operation result is mapped to log output and a success
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using static Evvitor.Base.Resources;

namespace Evvitor.Plugin.GarleTo.StorageExporterImporter;

[DiscoverablePlugin("DatabaseStorageExporter")]
[LocalizedDisplayName("de", "DatabaseStorageExporter")]
[LocalizedDisplayName("en", "DatabaseStorageExporter")]
[LocalizedDisplayName("es", "DatabaseStorageExporter")]
public sealed class DatabaseStorageExporter : SimpleExporter
{
    public override bool IsMultiStorageExportSupported => false;

    /// <summary>
    /// Returns true to keep an entity. The checks run in this order: item kind filter,
    /// release-cycle version states, object items judged by the diagrams they appear on,
    /// connections judged by their end items, shapes judged by their item and diagram, and
    /// association or release-cycle diagrams judged by the entity their origin key points to.
    /// Anything no check rejects is kept, including a null entity.
    /// </summary>
    private static bool FilterEntity(IEntity entity, ReleaseCycleBehaviourBase rcbb, HashSet<string> itemKindFilters, HashSet<string> entityTypeWhitelist, IMethod method, bool skipAssociationAndReleaseCycleDiagrams)
    {
        var item = entity as IItem;
        var diagram = entity as IDiagram;
        // With the filter set {"CXN"}, an item of any other kind is dropped unless its Type is in
        // the whitelist. An empty filter set skips this check entirely.
        if (itemKindFilters.IsNotEmpty() && item != null)
        {
            if(!item.Kind.ToString().In(itemKindFilters) && !entityTypeWhitelist.Contains(item.Type))
            {
                // filtered out
                return false;
            }
        }
        if ((item != null || diagram != null))
        {
            // if IItem or IDiagram is under release filter, check all children/versions/somehow related entities
            var et = rcbb.GetReleaseCycleElementType(entity);
            if (et != null)
            {
                // version filtering, only release relevant
                if (et.SupportsVersions)
                {
                    // apply filteres to version too
                    if (et.IsElementContainer(entity) || et.IsVersionContainer(entity))
                    {
                        var versions = rcbb.GetVersionEntities(entity, Role.Administrator, rcbb.GetCurrentUser(), null, false);
                        // A container stays only if at least one of its versions is released,
                        // expired or hidden. All returns true for an empty sequence, so a
                        // container with no versions is dropped.
                        if (versions.All(v => !rcbb.IsInStateCategoryReleased(v) && !rcbb.IsInStateExpired(v) && !rcbb.IsInStateHide(v)))
                        {
                            return false;
                        }
                    }
                    if (et.IsVersionEntity(entity))
                    {
                        if (!rcbb.IsInStateCategoryReleased(entity) && !rcbb.IsInStateExpired(entity) && !rcbb.IsInStateHide(entity))
                        {
                            return false;
                        }
                    }
                }
            }
            else if (item != null && item.IsObjectItem())
            {
                // Reached only for object items that have no release-cycle element type. The item
                // is kept if any diagram it is drawn on passes the filter. An item drawn nowhere
                // is kept only when its Type is whitelisted.
                var shapes = item.GetShapes();
                if (shapes.Any())
                {
                    return shapes.Any(s => FilterEntity(s.Diagram, rcbb, itemKindFilters, entityTypeWhitelist, method, skipAssociationAndReleaseCycleDiagrams));
                }
                else
                {
                    return entityTypeWhitelist.Contains(item.Type);
                }
            }
        }
        if (item != null && item.Kind == ItemKind.CXN)
        {
            // A connection needs both a first target item and a first source item. Each end is
            // filtered recursively and both must pass, so a connection whose end object is dropped
            // is dropped too.
            var sourceItem = item.GetTargetItems().FirstOrDefault();
            var targetItem = item.GetSourceItems().FirstOrDefault();
            if (sourceItem == null || targetItem == null)
            {
                return false;
            }
            return FilterEntity(sourceItem, rcbb, itemKindFilters, entityTypeWhitelist, method, skipAssociationAndReleaseCycleDiagrams) &&
                FilterEntity(targetItem, rcbb, itemKindFilters, entityTypeWhitelist, method, skipAssociationAndReleaseCycleDiagrams);
        }
        // A shape passes only if both its item and its diagram pass. A null entity falls through
        // to the final true, so a shape lacking one of them is judged by the other alone.
        var shape = entity as IShape;
        if (shape != null)
        {
            // no item => custom shape
            // no diagram => association
            return FilterEntity(shape.Item, rcbb, itemKindFilters, entityTypeWhitelist, method, skipAssociationAndReleaseCycleDiagrams) &&
                FilterEntity(shape.Diagram, rcbb, itemKindFilters, entityTypeWhitelist, method, skipAssociationAndReleaseCycleDiagrams);
        }

        // export assoc/release diagrams per default - this method will be called on exporting local storage too and we want to keep those
        // however this doesnt make too much sense in db-db scenarios when assoc/release diagrams could be 'bad' data and should be filtered
        // so we disable this by flag on both database-cp
        if (!skipAssociationAndReleaseCycleDiagrams && diagram != null)
        {
            // The diagram is replaced by the entity found through its origin key attribute. That
            // entity is filtered with skip set to true, so it cannot branch into this diagram
            // lookup again. If the lookup finds nothing, the null result passes.
            if (diagram.IsAssociationDiagram() || diagram.IsReleaseCycleDiagram())
            {
                var v = entity.Storage.LoadByOriginKey<IEntity>(entity.GetAttributeValue<string>("application/x-attribute.originkey"));
                return FilterEntity(v, rcbb, itemKindFilters, entityTypeWhitelist, method, true);
            }
        }
        // shape or item was null? or elementtype null?
        return true;
    }

    /// <summary>
    /// Produces the settings XML: the common target file path plus four optional free-text
    /// settings. They are stored under the keys in SettingNames and read back by
    /// LoadAndEvaluateSettings.
    /// </summary>
    public override string GetDefaultSettings()
    {
        var builder = new SettingsBuilder();
        builder.CreateCommonExportSettings();
        var setting = builder.AddNewSetting( SettingNames.SETTING_FILTER_RELEASED );
        setting.SetSettingType( SettingType.CreateTextType( false, null ) );
        setting.CategoryPath = Base.Resources.Settings_GeneralCategoryPath;
        setting.DisplayName = "Filter for released";
        setting.Description = "A \"true\" string will result in only released, not releasable and expired entities will be exported.";
        setting.IsRequired = false;

        setting = builder.AddNewSetting( SettingNames.SETTING_ITEMKIND_FILTER );
        setting.SetSettingType( SettingType.CreateTextType( false, null ) );
        setting.CategoryPath = Base.Resources.Settings_GeneralCategoryPath;
        setting.DisplayName = "Itemkind Filter";
        setting.Description = "A space separated list of item kinds.";
        setting.IsRequired = false;

        setting = builder.AddNewSetting( SettingNames.SETTING_ENTITYTYPE_WHITELIST );
        setting.SetSettingType( SettingType.CreateTextType( false, null ) );
        setting.CategoryPath = Base.Resources.Settings_GeneralCategoryPath;
        setting.DisplayName = "Entity Type Whitelist";
        setting.Description = "A space separated list of entity types to be whitelisted (overrides itemkindfilter).";
        setting.IsRequired = false;

        setting = builder.AddNewSetting( SettingNames.SETTING_AUTOMATION_KEYS );
        setting.SetSettingType( SettingType.CreateTextType( false, null ) );
        setting.CategoryPath = Base.Resources.Settings_GeneralCategoryPath;
        setting.DisplayName = "Automation Keys";
        setting.Description = "A semicolon separated list of origin keys of automation items.";
        setting.IsRequired = false;

        return builder.ToXml( "DatabaseStorageExporterSettings" );
    }

    protected override bool DoExport()
    {
        var sourceStorage = Selection.FirstOrDefault()?.Storage;

        // All reads below run under a privileged copy of the caller's context token.
        ContextToken = ContextToken.CreatePrivilegedContextToken( ContextToken );

        if (this.ContextToken.Context is IStorageCollectionContext storageCollectionContext)
        {
            // Applies when the context's storage has the same connection string as the selection's
            // storage, compared ordinally. The storage is then taken from the storage context
            // resolved for the first selected entity, but only if that context is valid; otherwise
            // the selection's own storage is kept.
            if (storageCollectionContext.Storage.ConnectionString.Equals(sourceStorage?.ConnectionString, StringComparison.Ordinal))
            {
                var selection = Selection.FirstOrDefault();
                var context = storageCollectionContext.GetStorageContext(selection);
                if (context != null && context.IsValid)
                    sourceStorage = context.Storage;
            }
        }

        if (!LoadAndEvaluateSettings(out var targetFilePath, out var releasedFilter, out var itemKindFilters, out var automationKeysSetting, out var entityTypeWhitelist))
        {
            return false;
        }

        var method = this.ContextToken.Context.Method;
        // Without a release behaviour the release filter cannot apply, and the predicate keeps
        // every entity that is not a file.
        var behaviours = sourceStorage.GetFromApplicationLayerStorage<Behaviours>(als => als.Context.Behaviours);
        var releaseCycleBehaviour = behaviours?.ReleaseBehaviour;

        // Files are kept unless their extension is symx in any letter case; a file without an
        // extension is kept. Other entities are kept outright when the release filter is off.
        // Otherwise they go through FilterEntity with association and release diagram handling
        // enabled.
        var result = StorageCopyUtility.Export(sourceStorage, targetFilePath, PluginOptions, (entity) =>
        {
            var file = entity as IFile;
            if (file != null)
            {
                return file.Extension?.ToLower() != "symx";
            }

            if (!releasedFilter || releaseCycleBehaviour == null)
            {
                return true;
            }
            else if ( FilterEntity(entity, releaseCycleBehaviour, itemKindFilters, entityTypeWhitelist, method, false) )
            {
                return true;
            }
            return false;
        }, null, automationKeysSetting);
        var succeeded = false;
        // Only Success returns true. A Warning is logged but still reports failure, and an
        // unlisted result type logs nothing here.
        switch (result.Type)
        {
            case OperationResultType.Aborted:
            case OperationResultType.Error:
                LogError(result.Message);
                break;
            case OperationResultType.Warning:
                LogWarning(result.Message);
                break;
            case OperationResultType.Success:
                succeeded = true;
                break;
        }

        // Exception details go to verbose logging, while the informational log gets only the
        // aborted notice followed by the end notice.
        if (result.Exception != null)
        {
            LogVerbose(result.Exception.Message);
            LogVerbose(result.Exception.StackTrace);
            LogInformation(Info_ExportAborted);
        }
        
        LogInformation(Info_ExportEnded);

        return succeeded;
    }

    /// <summary>
    /// Returns false, with all outputs defaulted, only when no target file path is set. The other
    /// settings are optional and fall back to false or to empty collections.
    /// </summary>
    private bool LoadAndEvaluateSettings(out string targetFilePath, out bool releasedFilter, out HashSet<string> itemKindFilters, out string[] automationKeysSetting, out HashSet<string> entityTypeWhitelist)
    {
        var builder = new SettingsBuilder();
        builder.FromXml(Settings);

        var settingCollection = builder.ToSettingCollection();

        targetFilePath = SettingType.DecodeFirstFilePath(settingCollection.GetSetting(Utilities.Setting_TargetFilePath).Value);
        if (string.IsNullOrEmpty(targetFilePath))
        {
            LogWarning(Error_NoTargetFilePath);
            LogInformation(Info_ExportAborted);

            
            releasedFilter = false;
            itemKindFilters = null;
            entityTypeWhitelist = null;
            automationKeysSetting = null;
            return false;
        }
        // A missing or unparsable value leaves releasedFilter false; bool.TryParse accepts "true"
        // in any letter case.
        bool.TryParse(settingCollection.GetSetting(SettingNames.SETTING_FILTER_RELEASED)?.Value, out releasedFilter);

        var itemKindFiltersString = settingCollection.GetSetting(SettingNames.SETTING_ITEMKIND_FILTER)?.Value;
        itemKindFilters = new HashSet<string>();
        if (!string.IsNullOrEmpty(itemKindFiltersString))
        {
            // Splits on single spaces, so "A  B" with two spaces also adds an empty entry.
            // Duplicates collapse in the set.
            foreach(var filter in itemKindFiltersString.Split(' '))
            {
                itemKindFilters.Add(filter);
            }
        }

        var entityTypeWhitelistString = settingCollection.GetSetting(SettingNames.SETTING_ENTITYTYPE_WHITELIST)?.Value;
        entityTypeWhitelist = new HashSet<string>();
        if (!string.IsNullOrEmpty(entityTypeWhitelistString))
        {
            foreach (var filter in entityTypeWhitelistString.Split(' '))
            {
                entityTypeWhitelist.Add(filter);
            }
        }

        // Splits on semicolons and removes empty entries: "k1;;k2;" gives two keys, and a missing
        // setting gives an empty array.
        automationKeysSetting = (settingCollection.GetSetting(SettingNames.SETTING_AUTOMATION_KEYS)?.Value ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

        return true;
    }

    /// <summary>
    /// These keys are how the settings are stored in the settings XML. Renaming one means
    /// previously saved values are no longer found.
    /// </summary>
    private static class SettingNames
    {
        public const string SETTING_AUTOMATION_KEYS = "automation-keys";
        public const string SETTING_ENTITYTYPE_WHITELIST = "entitytype-whitelist";
        public const string SETTING_FILTER_RELEASED = "release-filter";
        public const string SETTING_ITEMKIND_FILTER = "itemkind-filter";
    }
}
