/*
 * Turns a repository customization item into a new facet type and the configuration that shows it.
 * Configure checks the item's type and AT_ID, collects custom attribute items reached through
 * CTX_IMPLEMENTS, and stores localized names and descriptions. It then builds an item type, an
 * element type and a facet type with grid, detail and combined views, and adds the facet to the
 * rule set. It also adds a custom-attributes group to the shared Detail content, a list content to
 * the Grid view, and a button under the Glossary navigation group. Additions to the rule set,
 * views and navigation are skipped when their key already exists.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Services.Customizations
{
    public class CreateRepositoryCustomization : ConfigCustomizationBase
    {
        internal const string TYPE = "OTX_CUSTOMIZATION_CREATE_REPOSITORY";
        /// <summary>
        /// Depends on the attribute customization type, whose items Configure reads as this
        /// repository's custom attributes.
        /// </summary>
        public override HashSet<string> DependsOn { get; } = new HashSet<string>(StorageUtility.YieldThis("OTX_CUSTOMIZATION_CREATE_ATTRIBUTE"));

        public override string ConfigurationEntityType
        {
            get
            {
                return TYPE;
            }
        }

        /// <summary>
        /// Returns false without changes when the entity is not an IItem of this type or has a
        /// blank AT_ID. Any exception is logged and also gives false, but changes already made to
        /// the context stay in place.
        /// </summary>
        public override bool Configure(IContext context, IEntity entity)
        {
            try
            {
                IItem configurationItem;

                // The type match ignores case, so an item whose type differs only in letter case
                // still qualifies.
                if ((configurationItem = entity as IItem) == null || !StringComparer.OrdinalIgnoreCase.Equals(TYPE, configurationItem.Type))
                {
                    return false;
                }

                string identifier;

                // AT_ID is trimmed, so a value of only whitespace counts as missing.
                if (string.IsNullOrWhiteSpace(identifier = StorageUtility.GetAttributeValue<string>(configurationItem, "AT_ID", System.Globalization.CultureInfo.InvariantCulture)?.Trim()))
                {
                    return false;
                }

                // Implemented items are read oldest first by their timestamp attribute, so when
                // two attribute items share an AT_ID, DistinctBy keeps the one reached first. Each
                // ID becomes a key such as ATX_CUSTOM_COLOR for an AT_ID of "color". IDs that
                // differ only in case both pass DistinctBy, then map to the same key, so
                // ToDictionary throws and Configure returns false.
                Dictionary<string, IItem> customAttributes = configurationItem.GetTargetItems("CTX_IMPLEMENTS").OrderBy(i => StorageUtility.GetAttributeValue<long>(i, "application/x-timestamp")).SelectMany(i => i.GetTargetItems("OTX_CUSTOMIZATION_CREATE_ATTRIBUTE")).Select(i => new { Item = i, ID = StorageUtility.GetAttributeValue<string>(i, "AT_ID", System.Globalization.CultureInfo.InvariantCulture)?.Trim() }).Where(i => !string.IsNullOrWhiteSpace(i.ID)).DistinctBy(i => i.ID).ToDictionary(i => "ATX_CUSTOM_" + i.ID.ToUpper(), i => i.Item);
                // For an AT_ID of "Term" the facet name is "CustomTerms". This name keys the facet
                // type, the grid content, the localization strings and the navigation button's
                // Facet setting.
                string facetName = "Custom" + identifier + "s";
                // The same string is used as the thumbnail of the facet and of each of its three
                // views.
                string facetThumbnail = "iVBORw0KGgoAAAANSUhEUgAAAIAAAACACAYAAADDPmHLAAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAAFESURBVHhe7duxbcNAEARApk6dqgMDjtyKa3AZ6kNtuSDa94+LJAogqXBngAtEPhfgY0ExkBYAAAAAAAAAAAAAAAAAAAAAAAAAgL3Wdf38e0Fd/9tRUx8+rWOmkd2HTxn31lE8owDhFCCcAoRTgHAKEE4BwilAOAUIV5t0qbm9MNeOmjbOH5qOmerz9f78wbl0FACP6jH5Vl+XX2enrv/oqGlrzZHpmGlkb63ZO+PeOopnapO8BCZTgHAKEE4BwilAOAUIpwDhFCCcAoSrTXqvvfo5O3X9d0dNW2uOTMdMI3trzd4Z99ZRADzyFRCuNslLYDIFCKcA4RQgnAKEU4BwChBOAcIpQLjaJD8LB8hUj0l/Dk1Wm+QlMJkChFOAcAoQTgHCKUA4BQinAOEUAAAAAAAAAAAAAAAAAAAAAAAAADIsCz/wuCuKu97Z1MAAAAASUVORK5CYII=";
                // Holds one entry per culture of AT_NAME. string.Format turns a null value into an
                // empty string, and two values for one culture make ToDictionary throw.
                Dictionary<CultureInfo, string> facetNames = configurationItem.GetAttributes(StorageUtility.YieldThis("AT_NAME")).ToDictionary(a => a.Culture, a => string.Format("{0}", a.Value));
                Dictionary<CultureInfo, string> facetDescriptions = configurationItem.GetAttributes(StorageUtility.YieldThis("AT_DESC")).ToDictionary(a => a.Culture, a => string.Format("{0}", a.Value));

                foreach (KeyValuePair<CultureInfo, string> dynamicEntityName in facetNames)
                {
                    FrameworkServices.Configuration.Localization.Strings strings = context.GetStrings(dynamicEntityName.Key);
                    // The name is stored under FacetType.<facetName>, which is also the TextKey of
                    // the navigation button built below.
                    strings.TryAddString("FacetType." + facetName, dynamicEntityName.Value ?? "", Configuration.TextQuality.Unknown);
                }

                foreach (KeyValuePair<CultureInfo, string> dynamicEntityDescription in facetDescriptions)
                {
                    FrameworkServices.Configuration.Localization.Strings strings = context.GetStrings(dynamicEntityDescription.Key);
                    strings.TryAddString("FacetType." + facetName + ".Description", dynamicEntityDescription.Value, Configuration.TextQuality.Unknown);
                }

                // The item type carries the custom attribute keys, and its Name later serves as
                // the filter key of the Detail group.
                ItemType itemType = CustomizationUtility.CreateItemType(this, context, identifier, null, facetNames, facetDescriptions, true, true, true, customAttributes.Keys.ToArray());

                // The facet is offered to the five listed roles and grouped under Glossary. The
                // combined view below takes its key from DefaultViewName, so the two stay in step.
                FacetType facetType = new FacetType()
                {
                    Name = facetName,
                    RoleFilters = new SyncableLinkedList<RoleFilter>()
                    {
                        new RoleFilter()
                        {
                            Role = Role.Analyzer
                        },

                        new RoleFilter()
                        {
                            Role = Role.Approver
                        },

                        new RoleFilter()
                        {
                            Role = Role.Architect
                        },

                        new RoleFilter()
                        {
                            Role = Role.Editor
                        },

                        new RoleFilter()
                        {
                            Role = Role.Viewer
                        }
                    },
                    GroupKey = "Glossary",
                    DefaultViewName = "Default",
                    Thumbnail = facetThumbnail
                };

                // The element type is built against the item type and this facet type, and it is
                // appended to the facet's element types once the views are in place.
                var elementType = CustomizationUtility.CreateElementType(this, context, identifier, facetNames, facetDescriptions, itemType.Name, ElementMappingType.Item, facetType);

                FacetView gridView = new FacetView()
                {
                    Key = "Grid",
                    Type = FacetViewType.Grid,
                    Thumbnail = facetThumbnail,
                    DataSourceSettings = new FacetViewDataSourceSettings()
                    {
                        Implementation = "ElementsDataSource"
                    }
                };

                // The grid lists elements in ascending order of AT_NAME.
                gridView.OrderBySetting.Add(new Configuration.KeyValueSetting()
                {
                    Name = "AT_NAME",
                    Value = "asc"
                });

                facetType.OrderedFacetViews.Add(gridView);

                FacetView detailsView = new FacetView()
                {
                    Key = "Detail",
                    Type = FacetViewType.PropertyGrid,
                    Thumbnail = facetThumbnail,
                    DataSourceSettings = new FacetViewDataSourceSettings()
                    {
                        Implementation = "ElementsDataSource"
                    }
                };

                facetType.OrderedFacetViews.Add(detailsView);

                // The combined view appears in the menu. It shows the grid as its default part,
                // beside a detail panel that is 300 wide and cannot shrink below 300.
                CombinedFacetView combinedView = new CombinedFacetView()
                {
                    Key = facetType.DefaultViewName,
                    Thumbnail = facetThumbnail,
                    DataSourceSettings = new FacetViewDataSourceSettings()
                    {
                        Implementation = "ElementsDataSource"
                    }
                };

                combinedView.Locations.Add(LocationType.Menu);
                combinedView.OrderedFacetViewRefs.Add(new CombinedFacetViewRef()
                {
                    Key = gridView.Key,
                    IsDefault = true
                });
                combinedView.OrderedFacetViewRefs.Add(new CombinedFacetViewRef()
                {
                    Key = detailsView.Key,
                    Width = 300,
                    MinWidth = 300
                });

                facetType.OrderedFacetViews.Add(combinedView);

                facetType.OrderedElementTypes.Add(elementType);

                // Initialize runs on the new facet object whether or not it was added to the list.
                if (!context.RuleSet.FacetTypes.ContainsKey(facetType.Name))
                {
                    context.RuleSet.OrderedFacetTypes.Add(facetType);
                }

                context.RuleSet.Initialize(facetType);

                ContentDefinition detailsContent = context.Views.ViewDefinitions["Detail"].ContentDefinitions["Detail"];

                // This group is added to the shared Detail content and is filtered to items of the
                // new item type, so other items do not show it.
                GroupDefinition containerInformationGroupDef = new GroupDefinition()
                {
                    Key = elementType.Name + "AdditionalAttributes",
                    Collapsed = false,
                    Filters = new HashSet<Filter>(StorageUtility.YieldThis(new Filter()
                    {
                        Key = itemType.Name,
                        Mode = FilterMode.Any
                    }))
                };

                // The group lists every custom attribute key, in the dictionary's enumeration
                // order.
                foreach (string customAttribute in customAttributes.Keys)
                {
                    containerInformationGroupDef.OrderedItems.Add(new FrameworkServices.Configuration.Attribute()
                    {
                        Key = customAttribute
                    });
                }

                // The heading text is registered for each data culture only when custom attributes
                // exist. It joins the element type's display name and the localized suffix. An
                // empty group is still added to the Detail content, but without a heading.
                if (customAttributes.IsNotEmpty())
                {
                    foreach (CultureInfo ci in context.DataCultures)
                    {
                        FrameworkServices.Configuration.Localization.Strings strings = context.GetStrings(ci);
                        strings.TryAddString(containerInformationGroupDef.TextKey, elementType.GetLocalizedDisplayName(context.Storage, ci, CultureVariant.Standard) + "Views.Group._CustomAttributesSuffix".AsLocalizable().GetLocalizedDisplayName(context.Storage, ci, CultureVariant.Standard), Configuration.TextQuality.Unknown);
                    }
                }

                if (!detailsContent.Groups.ContainsKey(containerInformationGroupDef.Key))
                {
                    detailsContent.OrderedGroups.Add(containerInformationGroupDef);
                }

                // AfterDeserialization is called again after the groups change, in the same way as
                // for the grid content and navigation below.
                detailsContent.AfterDeserialization(context.Views.GroupDefinitions);

                ViewDefinition dynamicEntityView = context.Views.ViewDefinitions["Grid"];

                // The grid content is keyed and filtered by the facet name, and it shows the
                // identifier, name and description groups.
                ContentDefinition containerListContent = new ContentDefinition()
                {
                    Key = facetName
                };

                containerListContent.OrderedFilters.Add(new Configuration.TypeRef()
                {
                    Key = facetName
                });
                containerListContent.OrderedGroups.Add(new GroupRef()
                {
                    Key = "IdentifierReadOnly"
                });
                containerListContent.OrderedGroups.Add(new GroupRef()
                {
                    Key = "Name"
                });
                containerListContent.OrderedGroups.Add(new GroupRef()
                {
                    Key = "Description"
                });

                // If a content with this key already exists, the new one is not added, yet
                // AfterDeserialization still runs on it.
                if (!dynamicEntityView.ContentDefinitions.ContainsKey(containerListContent.Key))
                {
                    dynamicEntityView.OrderedContentDefinitions.Add(containerListContent);
                }

                containerListContent.AfterDeserialization(context.Views.GroupDefinitions);

                context.RuleSet.Storage = context.Storage;

                // Requires a navigation item FacetGroup.Glossary, which matches the facet's
                // GroupKey.
                FrameworkServices.Configuration.Navigation.Item glossaryFacetGroup = context.Navigation.Items["FacetGroup.Glossary"];

                FrameworkServices.Configuration.Navigation.Item indexingEngineFacet = new FrameworkServices.Configuration.Navigation.Item()
                {
                    Key = "FacetType." + facetName,
                    TextKey = "FacetType." + facetName,
                    Type = MenuItemType.Button,
                    Command = NavigationCommand.NavigateToFacet
                };

                // The Facet setting tells NavigateToFacet which facet to open.
                indexingEngineFacet.Settings.Add(new Configuration.KeyValueSetting()
                {
                    Name = "Facet",
                    Value = facetName
                });

                if (!glossaryFacetGroup.Children.ContainsKey(indexingEngineFacet.Key))
                {
                    glossaryFacetGroup.OrderedChildren.Add(indexingEngineFacet);
                }

                context.Navigation.AfterDeserialization();

                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including missing views or navigation keys, is logged and reported
                // as false.
                LoggingUtility.LogException(ex);
                return false;
            }
        }
    }
}
