/*
 * Runs as an importer that deletes entities whose connected items, of configured types, all fail
 * an origin-key or ID filter. DoImport reads the settings into FilterSettings and loads the
 * candidate entities. FindEntitiesForDeletion then collects each entity's connected items from
 * item connections, association-diagram shapes and related-entity attributes, and narrows them
 * with FilterConnectedItems. For entities left with no matching item, ExpandSelection and
 * GetEntitiesForDeletion gather shapes, neighbours, diagrams and release-cycle containers. All
 * deletions run in one transaction, after which the context is compiled; _releaseBehaviour must be
 * set by DoImport before any helper runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;
using static Evvitor.Base.Resources;

namespace Evvitor.Plugin.EntityFilter
{
  [DiscoverablePlugin("EntityFilter")]
  [LocalizedDisplayName("de", "EntityFilter")]
  [LocalizedDisplayName("en", "EntityFilter")]
  [LocalizedDisplayName("es", "EntityFilter")]
  public sealed class EntityFilter : SimpleImporter
  {
    /// <summary>
    /// Setting keys, also reused as display names in GetDefaultSettings and as lookup keys in
    /// GetFilterSettings.
    /// </summary>
    private const string CONNECTED_ITEM_TYPES = "CONNECTED_ITEM_TYPES";
    private const string FILTER_IDS = "FILTER_IDS";
    private const string ORIGIN_KEYS = "ORIGIN_KEYS";
    private const string RELATED_ENTITIES_ATTRIBUTES = "RELATED_ENTITIES_ATTRIBUTES";
    private const string RELEVANT_ENTITY_TYPES = "RELEVANT_ENTITY_TYPES";
    /// <summary>
    /// Connection types left out of expansion unless GetEntitiesForDeletion is called with
    /// includeBlackListedEntities set, as DeleteContainers does.
    /// </summary>
    private readonly HashSet<string> _connectionBlackList = new HashSet<string>(new[] { "CTX_CONTAINS", "CT_INCLUDES" });
    /// <summary>
    /// Assigned at the start of DoImport and read by the deletion helpers, so those helpers are
    /// only valid during an import.
    /// </summary>
    private ReleaseCycleBehaviourBase _releaseBehaviour;

    /// <inheritdoc/>
    public override bool IsUpdateImportSupported => true;

    /// <summary>
    /// Adds the items behind the association diagram's shapes when their type is configured,
    /// skipping shapes without an item and items already in the list.
    /// </summary>
    private static void AddConnectedItem(FilterSettings filterSettings, List<IItem> connectedItems, IDiagram associationDiagram)
    {
      foreach (var item in associationDiagram
                               .GetShapes()
                               .Select(s => s.Item)
                               .ExcludeNullValues())
      {
        if (filterSettings.ConnectedItemTypes.Contains(item.Type) && !connectedItems.Contains(item))
        {
          connectedItems.Add(item);
        }
      }
    }

    /// <summary>
    /// Narrows connected items by origin key and then by AT_ID value; an empty or null list for
    /// either filter skips that step. When both lists are set, an item must pass both.
    /// </summary>
    private static IEnumerable<IItem> FilterConnectedItems(FilterSettings filterSettings,
                                                   IEnumerable<IItem> connectedItems,
                                                   ContextToken token)
    {
      if (filterSettings.OriginKeys.IsNotEmpty())
      {
        connectedItems = connectedItems.Where(i => FilterInternal(i, token, filterSettings));
      }

      if (filterSettings.IdValues.IsNotEmpty())
      {
        connectedItems = connectedItems.Where(i =>
        {
          // Items with no AT_ID attribute value cannot match an ID and are dropped.
          var id = StorageUtility.GetAttributeValue<string>(i, "AT_ID", CultureInfo.InvariantCulture);
          if (id == null)
          {
            return false;
          }
          return id.In(filterSettings.IdValues);
        });
      }

      return connectedItems;
    }

    /// <summary>
    /// An item matches when its own origin key is listed or, for element and version containers,
    /// when any of its version entities has a listed origin key.
    /// </summary>
    private static bool FilterInternal(IEntity entity, ContextToken token, FilterSettings filterSettings)
    {
      if (entity.OriginKey.In(filterSettings.OriginKeys))
      {
        return true;
      }

      var behaviour = token.Context.Behaviours.ReleaseBehaviour;
      var type = behaviour.GetReleaseCycleElementType(entity);
      // Entities outside the release cycle cannot be matched through their versions.
      if (type == null)
      {
        return false;
      }

      if (!type.IsVersionContainer(entity) && !type.IsElementContainer(entity))
      {
        return false;
      }

      // Versions are read with the token's role and user, so the set seen here depends on the
      // caller's rights.
      var versionEntities = behaviour.GetVersionEntities(entity, token.Role, token.User);
      if (versionEntities.IsEmpty())
      {
        return false;
      }

      if (versionEntities.Any(v => v.OriginKey.In(filterSettings.OriginKeys)))
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Entities that carry a non-null attribute whose type has the form application/…-root-element
    /// count as root elements and are never considered for deletion.
    /// </summary>
    private static bool IsEntityRootElement(IEntity entity)
    {
      return entity.GetAttributes().Any(a => a.Type.StartsWith("application/", StringComparison.OrdinalIgnoreCase) &&
                                             a.Type.EndsWith("-root-element", StringComparison.OrdinalIgnoreCase) &&
                                             a.Value != null);
    }

    /// <inheritdoc/>
    public override string GetDefaultSettings()
    {
      // Declares five text settings in the general category. Only the connected and relevant types
      // are marked required, though GetFilterSettings also needs origin keys or filter IDs.
      var sb = new SettingsBuilder();

      Setting settingConnectedItemTypes = sb.AddNewSetting(CONNECTED_ITEM_TYPES);
      settingConnectedItemTypes.SetSettingType(SettingType.CreateTextType());
      settingConnectedItemTypes.DisplayName = CONNECTED_ITEM_TYPES;
      settingConnectedItemTypes.CategoryPath = GeneralCategoryPath;
      settingConnectedItemTypes.IsRequired = true;

      Setting settingReleventEntityTypes = sb.AddNewSetting(RELEVANT_ENTITY_TYPES);
      settingReleventEntityTypes.SetSettingType(SettingType.CreateTextType());
      settingReleventEntityTypes.DisplayName = RELEVANT_ENTITY_TYPES;
      settingReleventEntityTypes.CategoryPath = GeneralCategoryPath;
      settingReleventEntityTypes.IsRequired = true;

      Setting settingOriginKeys = sb.AddNewSetting(ORIGIN_KEYS);
      settingOriginKeys.SetSettingType(SettingType.CreateTextType());
      settingOriginKeys.DisplayName = ORIGIN_KEYS;
      settingOriginKeys.CategoryPath = GeneralCategoryPath;
      settingOriginKeys.IsRequired = false;

      Setting settingFilterIds = sb.AddNewSetting(FILTER_IDS);
      settingFilterIds.SetSettingType(SettingType.CreateTextType());
      settingFilterIds.DisplayName = FILTER_IDS;
      settingFilterIds.CategoryPath = GeneralCategoryPath;
      settingFilterIds.IsRequired = false;

      var settingEntitiesAttributes = sb.AddNewSetting(RELATED_ENTITIES_ATTRIBUTES);
      settingEntitiesAttributes.SetSettingType(SettingType.CreateTextType());
      settingEntitiesAttributes.DisplayName = RELATED_ENTITIES_ATTRIBUTES;
      settingEntitiesAttributes.CategoryPath = GeneralCategoryPath;
      settingEntitiesAttributes.IsRequired = false;

      return sb.ToXml(nameof(EntityFilter));
    }

    /// <inheritdoc/>
    protected override bool DoImport()
    {
      // Swaps in a privileged token so that loading and deleting are not limited by the caller's
      // rights.
      ContextToken = ContextToken.CreatePrivilegedContextToken(ContextToken);

      _releaseBehaviour = ContextToken.Context.Behaviours.ReleaseBehaviour;
      if (_releaseBehaviour == null)
      {
        // Without release behaviour the helpers cannot classify versions and containers, so the
        // import reports failure.
        return false;
      }

      var filterSettings = GetFilterSettings();
      // Incomplete settings produce the default struct, whose lists are all null; the import then
      // succeeds without deleting anything.
      if (filterSettings.Equals(default(FilterSettings)))
      {
        return true;
      }

      // RelevantEntityTypes can still be empty when the value holds only spaces, and in that case
      // every entity is scanned.
      var entities = filterSettings.RelevantEntityTypes.IsNotEmpty()
                       ? Storage.FindEntities(filterSettings.RelevantEntityTypes)
                       : Storage.GetAllEntities();

      try
      {
        using (var ts = new TransactionScope(Storage))
        {
          var deletables = new List<IEntity>();
          // Origin keys of entities already chosen for deletion; ExpandSelection uses them to
          // decide when the last version of an element is gone.
          var visitedFilteredEntities = new SortedDictionary<string, IEntity>();

          FindEntitiesForDeletion(filterSettings, entities, deletables, visitedFilteredEntities);

          // Different entities can pull in the same shapes or neighbours, so duplicates are
          // removed by primary key before deletion.
          deletables = deletables.DistinctBy(s => s.PrimaryKey).ToList();

          LogInformation("*** PLUGIN *** ENTITYFILTER *** DELETION ATTEMPT COUNT: {0}", deletables.Count);

          try
          {
            // A failed delete is only logged, and the transaction is still committed.
            Storage.Delete(deletables);
          }
          catch (Exception exception)
          {
            LogError("*** PLUGIN *** ENTITYFILTER *** DELETION: {0}", exception.Message);
            LogVerbose("{0}", exception.Message);
            LogVerbose("{0}", exception.StackTrace);
          }
          ts.Commit();
        }

        // Compiling runs after the commit and only if no exception escaped the transaction block.
        // Errors are logged, and the import still returns true.
        ContextToken.Context.Compile();
      }
      catch (Exception e)
      {
        LogError("*** PLUGIN *** ENTITYFILTER: {0}", e.Message);
        LogVerbose("{0}", e.Message);
        LogVerbose("{0}", e.StackTrace);
      }

      return true;
    }

    /// <summary>
    /// Called only with the list already reduced by FilterConnectedItems. An empty list means no
    /// connected item matched the origin keys or IDs, and only then is the entity expanded for
    /// deletion.
    /// </summary>
    private void AddEntityForDeletion(List<IEntity> deletables,
                                      SortedDictionary<string, IEntity> visitedFilteredEntities,
                                      IEntity entity,
                                      List<IItem> connectedItems)
    {
      if (connectedItems.IsEmpty())
      {
        var entitylist = ExpandSelection(entity, _releaseBehaviour.GetReleaseCycleElementType(entity), visitedFilteredEntities);
        deletables.AddRange(entitylist);
      }
    }

    /// <summary>
    /// For each configured attribute name, resolves the origin keys the entity references and adds
    /// the loaded items whose type is configured. Keys that load nothing are ignored.
    /// </summary>
    private void CheckRelatedEntityAttributesFilters(FilterSettings filterSettings, IEntity entity, List<IItem> connectedItems)
    {
      foreach (var relatedAttribute in filterSettings.RelatedEntitiesAttributes.CheckNull())
      {
        foreach (var key in RelatedEntitiesContext.GetOriginKeys(entity, relatedAttribute, null))
        {
          IItem item = ContextToken.Context.Storage.LoadByOriginKey<IItem>(key);
          if (item != null && filterSettings.ConnectedItemTypes.Contains(item.Type) && !connectedItems.Contains(item))
          {
            connectedItems.Add(item);
          }
        }
      }
    }

    /// <summary>
    /// Adds the element container and its version containers with their neighbours. Blacklisted
    /// connections are included here so the containers are removed together with their links.
    /// </summary>
    private void DeleteContainers(IEntity entity, List<IEntity> deletables)
    {
      var elementContainer = _releaseBehaviour.GetElementContainer(entity);
      var versionContainers = _releaseBehaviour.GetVersionContainers(elementContainer);

      if (elementContainer != null)
      {
        deletables.AddRange(GetEntitiesForDeletion(elementContainer, true));
      }

      if (versionContainers.IsNotEmpty())
      {
        foreach (var versionContainer in versionContainers)
        {
          deletables.AddRange(GetEntitiesForDeletion(versionContainer, true));
        }
      }
    }

    /// <summary>
    /// Records the entity as visited, then collects it with its neighbours. For versioned or
    /// variant types, the element container, version container, variant and blacklisted types are
    /// left out of that set.
    /// </summary>
    private List<IEntity> ExpandSelection(IEntity entity,
                                          ReleaseCycleElementType type,
                                          SortedDictionary<string, IEntity> visitedFilteredEntities)
    {
      var entitiesForDeletion = new List<IEntity>();
      if (entity == null)
      {
        return entitiesForDeletion;
      }

      if (!visitedFilteredEntities.ContainsKey(entity.OriginKey))
      {
        visitedFilteredEntities[entity.OriginKey] = entity;
      }

      entitiesForDeletion = type == null || !type.SupportsVariants && !type.SupportsVersions
                              ? GetEntitiesForDeletion(entity).ToList()
                              : GetEntitiesForDeletion(entity)
                                .Where(e => e.Type != type.ElementContainerType &&
                                            e.Type != type.VersionContainerType &&
                                            e.Type != type.VariantType &&
                                            !e.Type.In(_connectionBlackList))
                                .ToList();

      // For types without versions or variants there are no containers to clean up.
      if (type == null || !type.SupportsVariants && !type.SupportsVersions)
      {
        return entitiesForDeletion;
      }

      // For a version, containers are deleted only when no other version survives. Example: with
      // versions A and B, processing A finds B unvisited and keeps the containers; processing B
      // finds A visited and adds them.
      if (type.VersionType == entity.Type)
      {
        // Versions are read with the editor role and the token's user, excluding the entity
        // itself.
        var versions = _releaseBehaviour.GetVersionEntities(_releaseBehaviour.GetElementContainer(entity), Role.Editor, ContextToken.User)
                                        .Except(entity.YieldThis())
                                        .ToList();

        var containsNoLinkedVersion = versions.IsEmpty() || versions.Select(v => v.OriginKey)
                                                                    .All(k => visitedFilteredEntities.ContainsKey(k));

        if (containsNoLinkedVersion)
        {
          DeleteContainers(entity, entitiesForDeletion);
        }
      }

      return entitiesForDeletion;
    }

    private void FindEntitiesForDeletion(FilterSettings filterSettings,
                                         IEnumerable<IEntity> entities,
                                         List<IEntity> deletables,
                                         SortedDictionary<string, IEntity> visitedFilteredEntities)
    {
      // Entities are processed in the order returned by storage, and the visited map depends on
      // that order.
      foreach (var entity in entities)
      {
        if (IsEntityRootElement(entity))
        {
          continue;
        }

        var connectedItems = new List<IItem>();

        if (entity is IItem item)
        {
          // Connected items without a type, or of a type not configured, are dropped.
          connectedItems.AddRange(item.GetConnectedItems()
                                      .ExcludeNullValues()
                                      .Where(i => !string.IsNullOrWhiteSpace(i.Type) && i.Type.In(filterSettings.ConnectedItemTypes)));
        }
        else if (entity is IDiagram diagram)
        {
          var associationDiagram = diagram.GetAssociationDiagram();
          if (associationDiagram != default)
          {
            AddConnectedItem(filterSettings, connectedItems, associationDiagram);
          }
        }

        CheckRelatedEntityAttributesFilters(filterSettings, entity, connectedItems);

        // Entities with no connected item of a configured type are skipped entirely. Only those
        // whose candidates all fail the filter reach AddEntityForDeletion.
        if (!connectedItems.IsEmpty())
        {
          // ToList materialises the lazy filters once before the emptiness check in
          // AddEntityForDeletion.
          connectedItems = FilterConnectedItems(filterSettings, connectedItems, ContextToken).ToList();
          AddEntityForDeletion(deletables, visitedFilteredEntities, entity, connectedItems);
        }
      }
    }

    /// <summary>
    /// Returns the entity plus what must go with it. For an item, that is its shapes, its
    /// non-blacklisted source and target items with their shapes, and its linked diagrams with
    /// their shapes. For a diagram, it is the diagram and its shapes.
    /// </summary>
    private IEnumerable<IEntity> GetEntitiesForDeletion(IEntity entity, bool includeBlackListedEntities = false)
    {
      var entitiesForDeletion = new List<IEntity>();
      if (entity == null)
      {
        return entitiesForDeletion;
      }

      // An empty blacklist means no connection type is filtered out.
      var blackList = includeBlackListedEntities
                        ? Enumerable.Empty<string>()
                        : _connectionBlackList.ToList();

      if (entity is IItem item)
      {
        entitiesForDeletion.Add(item);
        entitiesForDeletion.AddRange(item.GetShapes().ExcludeNullValues());

        var sourceItems = item.GetSourceItems()
                              .ExcludeNullValues()
                              .Where(i => !i.Type.In(blackList));

        var sourceShapes = sourceItems.SelectMany(i => i.GetShapes());

        var targetItems = item.GetTargetItems()
                              .ExcludeNullValues()
                              .Where(i => !i.Type.In(blackList));

        var targetShapes = targetItems.SelectMany(i => i.GetShapes());

        IEnumerable<IDiagram> linkedDiagrams = item.GetLinkedDiagrams()
                                                   .ExcludeNullValues();

        IEnumerable<IShape> diagramShapes = linkedDiagrams.SelectMany(d => d.GetShapes());

        entitiesForDeletion.AddRange(sourceItems);
        entitiesForDeletion.AddRange(sourceShapes);
        entitiesForDeletion.AddRange(targetItems);
        entitiesForDeletion.AddRange(targetShapes);
        entitiesForDeletion.AddRange(linkedDiagrams);
        entitiesForDeletion.AddRange(diagramShapes);
      }
      else if (entity is IDiagram diagram)
      {
        entitiesForDeletion.Add(diagram);
        entitiesForDeletion.AddRange(diagram.GetShapes());

        // The diagram's linked object item is deleted too, recursively, when OneOrEmpty holds for
        // its linked diagrams after association and release-cycle diagrams are excluded.
        if (DiagramHelper.GetLinkedObjectItem(diagram)
                        .GetLinkedDiagrams()
                        .ExcludeAssociationDiagrams()
                        .ExcludeReleaseCycleDiagrams()
                        .OneOrEmpty())
        {
          entitiesForDeletion.AddRange(GetEntitiesForDeletion(DiagramHelper.GetLinkedObjectItem(diagram), includeBlackListedEntities));
        }
      }

      // Duplicates by primary key are removed, because shapes and items can be reached through
      // more than one path.
      return entitiesForDeletion.DistinctBy(storable => storable.PrimaryKey);
    }

    /// <summary>
    /// Parses the stored XML settings into lists split on spaces, with empty parts removed; for
    /// example "A  B" gives two entries.
    /// </summary>
    private FilterSettings GetFilterSettings()
    {
      var sb = new SettingsBuilder();
      sb.FromXml(Settings);

      var settingCollection = sb.ToSettingCollection();

      var connectedItemTypes = settingCollection.GetSetting(CONNECTED_ITEM_TYPES);
      var releventEntityTypes = settingCollection.GetSetting(RELEVANT_ENTITY_TYPES);
      var originKeys = settingCollection.GetSetting(ORIGIN_KEYS);
      var filerIds = settingCollection.GetSetting(FILTER_IDS);
      var relatedEntitiesAttributes = settingCollection.GetSetting(RELATED_ENTITIES_ATTRIBUTES);

      // Returns the default struct when connected or relevant types are missing or empty, or when
      // origin keys and filter IDs are both missing or empty.
      if (connectedItemTypes == null || string.IsNullOrEmpty(connectedItemTypes.Value) ||
         releventEntityTypes == null || string.IsNullOrEmpty(releventEntityTypes.Value)||
         (originKeys == null || string.IsNullOrEmpty(originKeys.Value)) &&
         (filerIds == null || string.IsNullOrEmpty(filerIds.Value)))
      {
        return default(FilterSettings);
      }

      return new FilterSettings
      {
        ConnectedItemTypes = connectedItemTypes.Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
        RelevantEntityTypes = releventEntityTypes.Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
        OriginKeys = originKeys?.Value?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
        IdValues = filerIds?.Value?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
        RelatedEntitiesAttributes = relatedEntitiesAttributes?.Value?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
      };
    }

    /// <summary>
    /// Plain value holder. A default instance, with all lists null, tells DoImport that the
    /// settings are incomplete.
    /// </summary>
    private struct FilterSettings
    {
      public List<string> ConnectedItemTypes;
      public List<string> IdValues;
      public List<string> OriginKeys;
      public List<string> RelatedEntitiesAttributes;
      public List<string> RelevantEntityTypes;
    }
  }
}
