/*
 * Turns a customization item into a table facet view attached to a facet type. Configure reads and
 * validates the item's attributes, then builds the data-source settings and the FacetView. It
 * registers a view definition holding one content definition. It then resolves the related entity
 * types through a detail-view context token, GetEntityTypes, and fills that content definition
 * with a group built by CreateGroup from cloned detail-view items. Localized names are added last,
 * and the view is handed to the rule set for initialization.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

#endregion

namespace Evvitor.Base.Framework.Services.Customizations
{
  public class CreateFacetViewTableCustomization : ConfigCustomizationBase
  {
    /// <summary>
    /// Compared case-insensitively against the item's Type in Configure.
    /// </summary>
    private const string TYPE = "OTX_CUSTOMIZATION_CREATE_FACET_VIEW_TABLE";

    public override string ConfigurationEntityType => TYPE;

    /// <summary>
    /// Configuration entity types declared as dependencies of this customization; they match the
    /// TYPE constants of other customizations, such as CreateMaskedTextAttributeCustomization.
    /// </summary>
    public override HashSet<string> DependsOn { get; } = new HashSet<string>
    {
      "OTX_CUSTOMIZATION_HIDE_ATTRIBUTES",
      "OTX_CUSTOMIZATION_HIDE_RELATIONS",
      "OTX_CUSTOMIZATION_HIDE_GLOBAL_GROUPS",
      "OTX_CUSTOMIZATION_HIDE_RELATED_GLOBAL_OBJECT_TYPES",
      "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_SINGLELINETEXT",
      "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_MULTILINETEXT",
      "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_MASKEDTEXT",
      "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_HTML",
      "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_LINKSVALUE",
      "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_BOOLEAN",
      "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_INTEGER",
      "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_FLOAT",
      "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_DATE",
      "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_CONST_NAME_RETURN",
      "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_SELECTIONVALUE",
      "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_MULTISELECTIONVALUE",
    };

    /// <summary>
    /// Returns false when properties is empty or no detail-view item matches; otherwise the group
    /// is added to contentDef before it is filled, and it holds one clone per matched item.
    /// </summary>
    private static bool CreateGroup(IContext context, IEnumerable<string> typeStrings, string[] properties, string key, ContentDefinition contentDef)
    {
      if (properties.IsEmpty())
      {
        return false;
      }

      var props = GetGroupItems(context, typeStrings, properties.ToHashSet());
      if (props.IsEmpty())
      {
        return false;
      }

      // Duplicate names in properties make ToDictionary throw, which Configure catches and turns
      // into false.
      var propertyPositions = properties.ToDictionary(x => x, x => properties.TryGetIndex(x, out var val) ? val : -1);
      var group = new GroupDefinition
      {
        Key = key,
        ConfiguredTextKey = key
      };
      contentDef.OrderedGroups.Add(group);
      var groupItems = new List<GroupItem>();
      foreach (var item in props.Values)
      {
        // The flag is set on the clone, so the item held by the detail view keeps its own
        // AsPlainText value.
        var clonedGroupItem = item.Clone();
        if (clonedGroupItem is FrameworkServices.Configuration.Attribute attr && context.Method.AttributeTypes.TryGetValue(attr.Key, out var attrType) && attrType.DataType == AttributeDataType.Html)
        {
          attr.AsPlainText = true;
        }

        groupItems.Add(clonedGroupItem);
      }

      // Orders items by their position in the configured list, e.g. properties ["B","A"] with
      // items found as A then B gives the group order B, A; OrderBy is stable for equal positions.
      var orderedItems = groupItems.OrderBy(x => propertyPositions[x.Key]);
      foreach (var item in orderedItems)
      {
        group.OrderedItems.Add(item);
      }

      return group.OrderedItems.IsNotEmpty();
    }

    /// <summary>
    /// Unknown relation types fall through the switch and yield an empty dictionary, which makes
    /// Configure return false; within a branch the first entity type seen for a key wins.
    /// </summary>
    private static Dictionary<string, IEntityType> GetEntityTypes(IContext context, string relationType, string[] relationTypes, ContextToken contextDetailToken)
    {
      var result = new Dictionary<string, IEntityType>();

      // For content relations all facettypes maps to the same object type.
      switch (relationType)
      {
        case "AVTX_CUSTOMIZATION_RELATION_TYPE_CONNECTION":
          // We need to get all filtered facettypes for connection-content relations. For common link relations selecting the last object is not sufficient
          // because the preview will be broken if an object type is not available in all facettypes of the view.
          var filteredRelatedEntityTypes = relationTypes.Select(x => contextDetailToken.FacetView.DataSource.GetProperty(contextDetailToken, x)?.GroupItem)
                                                        .OfType<RelatedContextBase>()
                                                        .SelectMany(x => x.OrderedRelatedFilters.Select(y => y.Key))
                                                        .Distinct()
                                                        .Select(x => context.Method.TryFindEntityType(x, out var entityType) ? entityType : null)
                                                        .ExcludeNullValues();
          foreach (var et in filteredRelatedEntityTypes)
          {
            if (!result.ContainsKey(et.Key))
            {
              result.Add(et.Key, et);
            }
          }

          break;
        case "AVTX_CUSTOMIZATION_RELATION_TYPE_CONTENT":
          // Here the related types are element types, each mapped to its primary entity type;
          // unknown element types are skipped.
          foreach (var et in context.RuleSet.ElementTypes.TryGetValues(relationTypes)
                                          .ExcludeNullValues()
                                          .Select(x => x.GetPrimaryMappedEntityType(context)))
          {
            if (!result.ContainsKey(et.Key))
            {
              result.Add(et.Key, et);
            }
          }

          break;
      }

      return result;
    }

    /// <summary>
    /// Scans the groups of the "Detail" content of the "Detail" view that pass the tag and
    /// Viewer-role checks; the first item found for each requested key is kept, and a null context
    /// or empty set gives an empty result.
    /// </summary>
    private static IDictionary<string, GroupItem> GetGroupItems(IContext context, IEnumerable<string> typeStrings, HashSet<string> properties)
    {
      var result = new Dictionary<string, GroupItem>();
      if (context == null)
      {
        return result;
      }

      if (properties.IsEmpty())
      {
        return result;
      }

      foreach (var group in context.Views.ViewDefinitions["Detail"].ContentDefinitions["Detail"].Groups)
      {
        if (group.Value.IsValidByTags(typeStrings) && group.Value.IsValidByRoles(Role.Viewer))
        {
          foreach (var item in group.Value.OrderedItems)
          {
            if (properties.Contains(item.Key) && item.IsValidByTags(typeStrings) && !result.ContainsKey(item.Key))
            {
              result.Add(item.Key, item);
            }
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Returns true only when the view was built and registered; every rejected input, and any
    /// exception, gives false.
    /// </summary>
    public override bool Configure(IContext context, IEntity entity)
    {
      try
      {
        if (!(entity is IItem customization) || !StringComparer.OrdinalIgnoreCase.Equals(TYPE, customization.Type))
        {
          return false;
        }

        var facetType = customization.GetAttributeValue<string>("ATX_VALID_FOR_FACET", System.Globalization.CultureInfo.InvariantCulture)?.Trim();
        // Blank entries are dropped from every list attribute, so a list of only blanks counts as
        // empty in the checks below.
        var elementTypes = customization.GetAttributeValue<string[]>("ATX_VALID_FOR_ELEMENT_TYPES", Array.Empty<string>(), System.Globalization.CultureInfo.InvariantCulture).Where(s => !string.IsNullOrWhiteSpace(s));
        var relationType = customization.GetAttributeValue<string>("ATX_CUSTOMIZATION_RELATION_TYPE", System.Globalization.CultureInfo.InvariantCulture)?.Trim();
        var relatedTypes = customization.GetAttributeValue<string[]>("ATX_CUSTOMIZATION_RELATED_TYPES", Array.Empty<string>(), System.Globalization.CultureInfo.InvariantCulture).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
        var properties = customization.GetAttributeValue<string[]>("ATX_CUSTOMIZATION_PROPERTIES", Array.Empty<string>(), System.Globalization.CultureInfo.InvariantCulture).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
        var invertedProperties = customization.GetAttributeValue<string[]>("ATX_CUSTOMIZATION_INVERTED_PROPERTIES", Array.Empty<string>(), System.Globalization.CultureInfo.InvariantCulture).Where(s => !string.IsNullOrWhiteSpace(s));
        // Defaults to 0; only a positive width is written to the data-source settings.
        var invertedPropertiesWidth = customization.GetAttributeValue<int>("ATX_CUSTOMIZATION_INVERTED_PROPERTIES_WIDTH", 0, System.Globalization.CultureInfo.InvariantCulture);
        var personalProxiesViewProperty = customization.GetAttributeValue<bool>("ATX_CUSTOMIZATION_PERSONALIZED_VIEW", System.Globalization.CultureInfo.InvariantCulture);

        if (string.IsNullOrWhiteSpace(facetType) || elementTypes.IsEmpty() || string.IsNullOrWhiteSpace(relationType) || relatedTypes.IsEmpty())
        {
          return false;
        }

        // At least one of normal or inverted properties is needed for a table to show any columns.
        if (properties.IsEmpty() && invertedProperties.IsEmpty())
        {
          return false;
        }

        // The same key names the facet view, view definition, content definition, group and text
        // entries, so they stay linked.
        var viewKey = "FacetViewTable-" + customization.OriginKey;

        // get rule objects
        if (!context.RuleSet.FacetTypes.TryGetValue(facetType, out var facetTypeObj))
        {
          return false;
        }

        var datasourceImpl = new FacetViewDataSourceSettings
        {
          Implementation = "FacetViewTableDataSource"
        };

        // List settings are space-joined, e.g. inverted properties ["A","B"] become "A B".
        datasourceImpl.AddOrUpdateValue("AllowAllProperties", "true");
        if (!invertedProperties.IsEmpty())
        {
          datasourceImpl.Settings.Add(new Configuration.KeyValueSetting("InvertedAttributeTypes", string.Join(" ", invertedProperties)));
        }

        if (invertedPropertiesWidth > 0)
        {
          datasourceImpl.Settings.Add(new Configuration.KeyValueSetting("InvertedWidth", invertedPropertiesWidth.ToString()));
        }

        datasourceImpl.Settings.Add(new Configuration.KeyValueSetting("RelationType", relationType));
        datasourceImpl.Settings.Add(new Configuration.KeyValueSetting("RelatedTypes", string.Join(" ", relatedTypes)));

        var definition = new FacetView
        {
          Type = FacetViewType.Table,
          Key = viewKey,
          ConfiguredTextKey = viewKey,
          IsCreationDisabled = true,
          ShowPersonalProxies = personalProxiesViewProperty,
          DataSourceSettings = datasourceImpl
        };

        // create facetview
        var viewDefinition = new ViewDefinition
        {
          Key = viewKey
        };
        // The view and content definitions are added here; the early returns that follow do not
        // remove them.
        context.Views.OrderedViewDefinitions.Add(viewDefinition);
        var contentDef = new ContentDefinition
        {
          Key = viewKey
        };
        viewDefinition.OrderedContentDefinitions.Add(contentDef);

        // Read again without the blank filter, and used to resolve the element type objects.
        var matchingElementTypes = customization.GetAttributeValue<string[]>("ATX_VALID_FOR_ELEMENT_TYPES", System.Globalization.CultureInfo.InvariantCulture);
        if (matchingElementTypes.IsEmpty())
        {
          return false;
        }

        var elementTypeObjects = matchingElementTypes.Select(x => context.RuleSet.ElementTypes.TryGetValue(x, out var et) ? et : null).ExcludeNullValues();
        if (elementTypeObjects.IsEmpty())
        {
          return false;
        }

        // Only the first resolved element type picks the facet for the context token; the detail
        // token then uses the filters of all of them.
        var firstElementType = elementTypeObjects.First();
        if (!context.Rules.Facets.TryGetValue(firstElementType.FacetType.Name, out var facetObj))
        {
          return false;
        }

        var token = ContextToken.CreateContextToken(facetObj, context, Role.Viewer);
        if (!ContextToken.TryCreateDetailViewContextToken(token, elementTypeObjects.SelectMany(x => x.GetPrimaryMappedEntityType(context).GetFilters()), out var contextDetailToken))
        {
          return false;
        }

        var entityTypes = GetEntityTypes(context, relationType, relatedTypes, contextDetailToken);

        if (entityTypes.IsEmpty())
        {
          return false;
        }

        // These filter keys act as the tags that CreateGroup and GetGroupItems check groups and
        // items against.
        var validFilters = entityTypes.SelectMany(x => x.Value.GetFilters()).Distinct();

        // Only the normal properties fill the group. Inverted properties reach the data source
        // only through settings. If properties is empty, no group is created.
        if (properties.IsNotEmpty() && !CreateGroup(context, validFilters, properties, viewKey, contentDef))
        {
          return false;
        }

        // Each localized name is stored under the view key and under its overview-page variant;
        // languages with no string table are skipped.
        foreach (var name in this.GetNames(customization))
        {
          var strings = context.GetStrings(name.Key);
          strings?.TryAddString(viewKey, name.Value, Configuration.TextQuality.Unknown);
          strings?.TryAddString($"{viewKey}.{CultureVariant.OverviewPage}", name.Value, Configuration.TextQuality.Unknown);
        }

        // Finalization order: resolve the content definition against the shared group definitions,
        // attach the view to the facet type, set its storage, then initialize it through the rule
        // set.
        contentDef.AfterDeserialization(context.Views.GroupDefinitions);
        facetTypeObj.OrderedFacetViews.Add(definition);
        facetTypeObj.Storage = context.Storage;
        context.RuleSet.Initialize(facetTypeObj, definition);
        return true;
      }
      catch (Exception ex)
      {
        ex.LogException();
        return false;
      }
    }
  }
}
