/*
 * When the MassEditFeature is active, OnConfigured copies the Detail view's groups, supported
 * attributes and related contexts into the MassEdit content of the MassEdit view. It also
 * registers each copied key as an optional attribute type on the OTX_MASS_EDIT item type. Groups
 * are injected first, because the attribute and related-context steps only visit source groups
 * whose key already exists in the target content's Groups. Every copied item gets an Any filter on
 * the item type key, and its entity type filters are copied with added DialogProxy variants.
 * Afterwards the item type and views are refreshed, and the Versions facet's MassEdit view data
 * source is initialized.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.Customizations;

namespace Evvitor.Base.Framework.Services
{
	public class MassEditContextCompilation : IContextCompilation
	{
		/// <summary>
		/// Builds a group's filter set from the group reference's filters plus, when a definition
		/// with the same key exists, the definition's filters, each run through the DialogProxy
		/// expansion.
		/// </summary>
		private static HashSet<Filter> AddDialogProxyEntityTypeFilters(GroupRef groupRef, IContext context)
		{
			var filters = new HashSet<Filter>(GetDialogProxyEntityTypeFilters(groupRef.Filters));
			if (context.Views.GroupDefinitions.TryGetValue(groupRef.Key, out var groupDefinition))
			{
				filters.UnionWith(GetDialogProxyEntityTypeFilters(groupDefinition.Filters));
			}
			return filters;
		}

		/// <summary>
		/// Lazily yields a "DialogProxy."-prefixed copy of every filter whose key starts with one
		/// of the six entity type prefixes, then yields all original filters unchanged. For
		/// example, a filter OT_TASK in mode Include yields DialogProxy.OT_TASK (Include) first and
		/// OT_TASK (Include) later; a filter keyed "viewer" yields only itself.
		/// </summary>
		private static IEnumerable<Filter> GetDialogProxyEntityTypeFilters(HashSet<Filter> filters)
		{
			foreach (var filter in filters)
			{
				if (filter.Key.StartsWith("OT_") || filter.Key.StartsWith("OTX_") || filter.Key.StartsWith("MT_") || filter.Key.StartsWith("MTX_") || filter.Key.StartsWith("CT_") || filter.Key.StartsWith("CTX_"))
				{
					yield return new Filter { Key = "DialogProxy." + filter.Key, Mode = filter.Mode };
				}
			}
			foreach (var filter in filters)
			{
				yield return filter;
			}
		}

		/// <summary>
		/// Takes the last underscore-separated token of the attribute key, so
		/// MASS_EDIT_OWNER_REMOVE gives REMOVE, and returns it localized for the culture inside "
		/// (" and ")". For SUMMARY it returns null, which the caller's string concatenation treats
		/// as empty, so the summary name carries no suffix.
		/// </summary>
		private static string GetSuffix(IStorage storage, string attribute, CultureInfo cultureInfo)
		{
			string suffixKey = attribute.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries).Last();
			if (suffixKey == "SUMMARY")
			{
				return null;
			}
			return " (" + FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(FrameworkServicesLocalizationUtility.AsLocalizable(suffixKey), storage, cultureInfo, CultureVariant.Standard) + ")";
		}

		private static void InjectAttributes(IContext context, ItemType itemType, ViewDefinition sourceViewDefinition, ContentDefinition targetContentDefinition)
		{
			// Only source groups whose key is already present in the target content are visited,
			// so this must run after InjectGroupDefinitions.
			IEnumerable<GroupDefinition> sourceGroupDefinitions = sourceViewDefinition.OrderedContentDefinitions.SelectMany((ContentDefinition contentDefinition) => contentDefinition.Groups).Where(kvp => targetContentDefinition.Groups.ContainsKey(kvp.Key)).Select(kvp => kvp.Value);

			foreach (GroupDefinition sourceGroupDefinition in sourceGroupDefinitions)
			{
				GroupDefinition targetGroupDefinition = targetContentDefinition.Groups[sourceGroupDefinition.Key];

				List<FrameworkServices.Configuration.Attribute> sourceAttributes = sourceGroupDefinition.OrderedItems.OfType<FrameworkServices.Configuration.Attribute>().ToList();

				foreach (FrameworkServices.Configuration.Attribute sourceAttribute in sourceAttributes)
				{
					// Attributes whose type is unknown or has an unsupported data type are skipped
					// for both the item type and the group.
					if (!IsSupportedAttributeType(context.Method, sourceAttribute))
					{
						continue;
					}
					// The attribute type is registered only once per key, so repeated runs or the
					// same attribute in several groups add no duplicates.
					if (!itemType.LocalOrderedAttributeTypes.Any((AttributeTypeRef attributeTypeRef) => attributeTypeRef.Key == sourceAttribute.Key))
					{
						var attributeType = new AttributeTypeRef
						{
							Key = sourceAttribute.Key,
							Kind = KindType.Optional,
							CopyMode = AttributeCopyMode.Allways
						};
						// For selection values, the MassEditSelectionFilter gets the attribute key
						// and a space-separated list of entity type keys that declare this
						// attribute, e.g. "OT_A OT_B".
						if (context.Method.AttributeTypes.TryGetValue(sourceAttribute.Key, out var attrType) && attrType.DataType == AttributeDataType.SelectionValue)
						{
							attributeType.SelectionFilterDefinition = new AttributeSelectionFilterDefinition
							{
								Implementation = "MassEditSelectionFilter"
							};
							attributeType.SelectionFilterDefinition.Settings.Add(new Configuration.KeyValueSetting("AttributeType", sourceAttribute.Key));
							attributeType.SelectionFilterDefinition.Settings.Add(new Configuration.KeyValueSetting("EntityTypes", string.Join(" ", context.Method.EntityTypesByTypeString.Values.Where((IEntityType et) => et.AttributeTypes.ContainsKey(sourceAttribute.Key)).Select((IEntityType et) => et.Key))));
						}
						itemType.LocalOrderedAttributeTypes.Add(attributeType);
					}
					// The group item is added only when the target group lacks that key, leaving
					// existing entries untouched.
					if (!targetGroupDefinition.Items.ContainsKey(sourceAttribute.Key))
					{
						var attribute = new FrameworkServices.Configuration.Attribute
						{
							Key = sourceAttribute.Key,
							ConfiguredTextKey = sourceAttribute.TextKey,
							Format = Configuration.DisplayFormat.TitleValue,
							IsAlwaysEditable = sourceAttribute.IsAlwaysEditable
						};
						attribute.Filters.Add(new Filter
						{
							Key = itemType.Key,
							Mode = FilterMode.Any
						});
						attribute.Filters.UnionWith(GetDialogProxyEntityTypeFilters(sourceAttribute.Filters));
						targetGroupDefinition.OrderedItems.Add(attribute);
					}
				}
			}
		}

		private static void InjectGroupDefinitions(IContext context, ViewDefinition sourceViewDefinition, ContentDefinition targetContentDefinition)
		{
			// Groups carrying an Include filter keyed "viewer" are left out. Each remaining
			// reference is paired with its group definition, or with null when none exists under
			// that key.
			var sourceGroupDefinitions = sourceViewDefinition.OrderedContentDefinitions
			.SelectMany((ContentDefinition contentDefinition) => contentDefinition.OrderedGroups)
			.Where((GroupRef groupRef) => !groupRef.Filters.Any(filter => filter.Key == "viewer" && filter.Mode == FilterMode.Include))
			.Select(x => (groupRef: x, groupDefinition: context.Views.GroupDefinitions.TryGetValue(x.Key, out var definition) ? definition : null));

			foreach ((var groupRef, var groupDefinition) in sourceGroupDefinitions)
			{
				// Groups already referenced by the target content are skipped, which keeps the
				// step idempotent.
				if (targetContentDefinition.GroupRefs.ContainsKey(groupRef.Key))
				{
					continue;
				}

				// The text key comes from the reference and falls back to the definition's. Role
				// filters are taken over from the reference.
				targetContentDefinition.OrderedGroups.Add(new GroupDefinition { Key = groupRef.Key, ConfiguredTextKey = groupRef.ConfiguredTextKey ?? groupDefinition?.ConfiguredTextKey, Filters = AddDialogProxyEntityTypeFilters(groupRef, context), RoleFilters = groupRef.RoleFilters });
			}

			// Called after the groups are added and before the later steps look up target groups
			// by key.
			context.Views.AfterDeserialization();
		}

		private static void InjectRelatedContexts(IContext context, ItemType itemType, ViewDefinition sourceViewDefinition, ContentDefinition targetContentDefinition)
		{
			IEnumerable<GroupDefinition> sourceGroupDefinitions = sourceViewDefinition.OrderedContentDefinitions.SelectMany((ContentDefinition contentDefinition) => contentDefinition.Groups).Where(kvp => targetContentDefinition.Groups.ContainsKey(kvp.Key)).Select(kvp => kvp.Value);
			foreach (GroupDefinition sourceGroupDefinition in sourceGroupDefinitions)
			{
				GroupDefinition targetGroupDefinition = targetContentDefinition.Groups[sourceGroupDefinition.Key];

				List<RelatedContextBase> sourceRelatedContexts = sourceGroupDefinition.OrderedItems.OfType<RelatedContextBase>().ToList();

				foreach (var relatedContext in sourceRelatedContexts)
				{
					// Each related context is turned into three related attributes. With key
					// "owner" and MaxOccurrence 1 these are MASS_EDIT_OWNER_REMOVE,
					// MASS_EDIT_OWNER_ADDORREPLACE and MASS_EDIT_OWNER_SUMMARY. With any other
					// MaxOccurrence the middle one is MASS_EDIT_OWNER_ADD.
					var keyPrefix = relatedContext.Key.ToUpperInvariant();
					List<string> attributes = new List<string> {
						"MASS_EDIT_" + keyPrefix + "_REMOVE",
						relatedContext.MaxOccurrence == 1 ?
							"MASS_EDIT_" + keyPrefix + "_ADDORREPLACE" :
							"MASS_EDIT_" + keyPrefix + "_ADD",
						"MASS_EDIT_" + keyPrefix + "_SUMMARY"
					};

					foreach (var attribute in attributes)
					{
						// Create the relevant related attribute type if not exists:
						{
							// The display name per data culture is the related context's localized
							// name plus the action suffix, e.g. the name followed by " (" and the
							// localized REMOVE text and ")".
							var name = context.Storage
								.GetDataCultures()
								.ToDictionary(cultureInfo => cultureInfo, cultureInfo => FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(FrameworkServicesLocalizationUtility.AsLocalizable(relatedContext.TextKey), context.Storage, cultureInfo, CultureVariant.Standard) + GetSuffix(context.Storage, attribute, cultureInfo));

							var description = context.Storage
								.GetDataCultures()
								.ToDictionary(cultureInfo => cultureInfo, cultureInfo => FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(FrameworkServicesLocalizationUtility.AsLocalizable(relatedContext.ConfiguredTextKey), context.Storage, cultureInfo, CultureVariant.Description));

							// An attribute type that already exists under this key is reused, and
							// the name and description built above go unused. Otherwise a new
							// attribute type of data type Related is created.
							var attributeType = context.Method.AttributeTypes.TryGetValue(attribute, out var existingAttributeType) ? existingAttributeType : CustomizationUtility.CreateAttribute(null, context, attribute, name, description, null, null, true, AttributeDataType.Related, null, null, null, null);

							if (!itemType.LocalOrderedAttributeTypes.Any(attributeTypeRef => attributeTypeRef.Key == attributeType.Key))
							{
								itemType.LocalOrderedAttributeTypes.Add(new AttributeTypeRef
								{
									Key = attributeType.Key,
									Kind = KindType.Optional,
									CopyMode = AttributeCopyMode.Allways,
								});
							}

							if (!targetGroupDefinition.Items.ContainsKey(attributeType.Key))
							{
								// The mass edit context points at the generated attribute as its
								// relation attribute and keeps the source context as
								// OriginContext. Adding new entities is disabled only for the
								// REMOVE variant, detected by the key suffix.
								var mercContext = new MassEditRelatedEntitiesContext
								{
									Key = attributeType.Key,
									RelationAttribute = attributeType.Key,
									ConfiguredTextKey = "AttributeType." + attributeType.Name,
									MaxOccurrence = relatedContext.MaxOccurrence,
									AddNewDisabled = attributeType.Key.EndsWith("REMOVE"),
									Facet = relatedContext.Facet,
									FacetView = relatedContext.FacetView,
									OriginContext = relatedContext,
									IsAlwaysEditable = relatedContext.IsAlwaysEditable
								};
								mercContext.Filters.Add(new Filter
								{
									Key = itemType.Key,
									Mode = FilterMode.Any
								});
								mercContext.Filters.UnionWith(GetDialogProxyEntityTypeFilters(relatedContext.Filters));
								// Related filters are copied as new objects carrying only the
								// access mode and key.
								foreach (var relatedFilter in relatedContext.OrderedRelatedFilters)
								{
									mercContext.OrderedRelatedFilters.Add(new RelatedFilter
									{
										AccessMode = relatedFilter.AccessMode,
										Key = relatedFilter.Key
									});
								}

								// Dialog facet views are copied where present. An entry with no
								// facet falls back to the facet determined from the entity type of
								// the first related filter, and stays null when that lookup yields
								// nothing.
								if (relatedContext.OrderedDialogFacetViews.Count > 0)
								{
									Facet relatedFacet = context.Rules.DetermineFacetByEntityType(relatedContext.OrderedRelatedFilters.FirstOrDefault()?.Key);
									foreach (var orderedDialogFacetView in relatedContext.OrderedDialogFacetViews)
									{
										mercContext.OrderedDialogFacetViews.Add(new RelatedContextBase.DialogFacetViewRef
										{
											Key = orderedDialogFacetView.Key,
											Facet = orderedDialogFacetView.Facet ?? relatedFacet?.Type.Name
										});
									}
								}
								else if (!string.IsNullOrEmpty(relatedContext.Facet) && !string.IsNullOrEmpty(relatedContext.FacetView))
								{
									mercContext.OrderedDialogFacetViews.Add(new RelatedContextBase.DialogFacetViewRef
									{
										Key = relatedContext.FacetView,
										Facet = relatedContext.Facet
									});
								}

								targetGroupDefinition.OrderedItems.Add(mercContext);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns true only when the method knows the attribute's type and that type is one of the
		/// listed simple data types. Any other data type, such as Related, is excluded.
		/// </summary>
		private static bool IsSupportedAttributeType(IMethod method, FrameworkServices.Configuration.Attribute attribute)
		{
			if (!MethodHelper.TryGetAttributeType(method, attribute.Key, out IAttributeType attributeType))
			{
				return false;
			}

			switch (attributeType.DataType)
			{
				case AttributeDataType.Boolean:
				case AttributeDataType.Integer:
				case AttributeDataType.Timestamp:
				case AttributeDataType.SingleLineText:
				case AttributeDataType.MultiLineText:
				case AttributeDataType.SelectionValue:
				case AttributeDataType.Float:
				case AttributeDataType.Time:
				case AttributeDataType.LinksValue:
				case AttributeDataType.Html:
					return true;
				default:
					return false;
			}

		}

		public void OnCompiled(IContext context)
		{
		}

		public void OnCompiling(IContext context)
		{
		}

		/// <summary>
		/// Each precondition that fails (feature inactive, no concrete Method, no concrete
		/// OTX_MASS_EDIT item type, or a missing MassEdit view, MassEdit content or Detail view)
		/// makes it return silently with nothing changed.
		/// </summary>
		public void OnConfigured(IContext context)
		{
			if (!context.ActivatedFeatures.Contains("MassEditFeature"))
			{
				return;
			}
			if (!(context.Method is FrameworkServices.Configuration.Method.Method method))
			{
				return;
			}
			if (!method.ItemTypes.TryGetValue("OTX_MASS_EDIT", out IItemType item))
			{
				return;
			}
			if (!(item is ItemType itemType))
			{
				return;
			}
			if (!context.Views.ViewDefinitions.TryGetValue("MassEdit", out ViewDefinition massEditView))
			{
				return;
			}
			if (!massEditView.ContentDefinitions.TryGetValue("MassEdit", out ContentDefinition massEditContent))
			{
				return;
			}
			if (!context.Views.ViewDefinitions.TryGetValue("Detail", out ViewDefinition detailView))
			{
				return;
			}
			InjectGroupDefinitions(context, detailView, massEditContent);
			InjectAttributes(context, itemType, detailView, massEditContent);
			InjectRelatedContexts(context, itemType, detailView, massEditContent); 
			// Called after all attribute type refs have been added to the item type, followed by a
			// refresh of the views.
			itemType.AfterSerialization(method);
			context.Views.AfterDeserialization();
			// A missing Versions facet or MassEdit facet view only skips the data source
			// initialization; the injected configuration stays in place.
			if (!context.Facets.TryGetValue("Versions", out Facet facet))
			{
				return;
			}
			if (!facet.Type.FacetViews.TryGetValue("MassEdit", out FacetView facetView))
			{
				return;
			}
			facetView.DataSource.Initialize(context, facetView);
		}

		public void OnConfiguring(IContext context)
		{
		}
	}
}
