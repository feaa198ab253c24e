/*
 * Adds properties that already exist in a facet's detail view to that facet's master view, as
 * described by a customization entity. It reads a facet type key, a view key and a set of property
 * keys, builds a privileged master context token and derives a detail token from it. Each wanted
 * property in the detail groups that is not yet in any master group is cloned into the master
 * content definition, and its group is cloned first if needed. The master data source is then
 * initialized again; the method returns false without change whenever a lookup or input check
 * fails.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Evvitor.Base.Framework.Services.Customizations
{
    /// <summary>
    /// Customization allowing to add properties that already exist to a view
    /// </summary>
    public class AddExistingPropertiesToViewCustomization : ConfigCustomizationBase
    {
        #region Fields

        /// <summary>
        /// Type of the customization entity
        /// </summary>
        public new const string TYPE = "OTX_CUSTOMIZATION_ADD_EXISTING_PROPERTIES_TO_VIEW";

        #endregion

        #region Overrides

        /// <summary>
        /// Type of the customization entity
        /// </summary>
        public override string ConfigurationEntityType
        {
            get { return TYPE; }
        }

        /// <summary>
        /// Applies the customization
        /// </summary>
        /// <param name="context">Current context</param>
        /// <param name="entity">Customization entity</param>
        public override bool Configure(IContext context, IEntity entity)
        {
            // The type comparison ignores case, so an entity typed in any casing is accepted.
            if (entity == null || !System.StringComparer.OrdinalIgnoreCase.Equals(TYPE, entity.Type))
            {
                return false;
            }

            var facetTypeKey = StorageUtility.GetAttributeValue<string>(entity, "ATX_VALID_FOR_FACET", CultureInfo.InvariantCulture);
            var viewKey = StorageUtility.GetAttributeValue<string>(entity, "ATX_VALID_FOR_VIEW", CultureInfo.InvariantCulture);
            // A hash set allows a constant-time key check per detail property in the query below.
            var propertiesToAdd = StorageUtility.GetAttributeValue<string[]>(entity, "ATX_CUSTOMIZATION_PROPERTIES", CultureInfo.InvariantCulture).ToHashSet();

            // Stops before any context token is created when either key is empty or no property is
            // listed.
            if (string.IsNullOrEmpty(facetTypeKey) || string.IsNullOrEmpty(viewKey) || propertiesToAdd.IsEmpty())
            {
                return false;
            }

            var masterToken = ContextToken.CreatePrivilegedMasterContextToken(context, facetTypeKey, viewKey, null, CancellationToken.None);
            var masterContentDefinition = masterToken.FacetView.DataSource.ContentDefinition;

            if (masterContentDefinition == null)
            {
                return false;
            }


            if (!context.RuleSet.FacetTypes.TryGetValue(facetTypeKey, out FacetType masterFacetType))
            {
                return false;
            }


            // A master view without primary type filters falls back to every primary type of the
            // facet type; otherwise only the filtered keys shape the detail token.
            IEnumerable<string> primaryTypeKeys = masterToken.FacetView.PrimaryTypeFilters.IsEmpty() ? (IEnumerable<string>)masterFacetType.ElementTypesByPrimaryType.Keys : masterToken.FacetView.PrimaryTypeFilters.Select(x => x.Key);
            if (!ContextToken.TryCreateDetailViewContextToken(masterToken, primaryTypeKeys, out var detailToken))
            {
                return false;
            }

            // Each detail property is kept together with its group so that the group can be
            // recreated in the master definition; only keys listed on the entity pass.
            var allproperties = detailToken.FacetView.DataSource.GetGroups(detailToken).SelectMany(x => x.Properties.Select(y => new { Group = x, Property = y })).Where(x => propertiesToAdd.Contains(x.Property.GroupItem.Key));
            foreach (var property in allproperties)
            {
                // Searches every master group, so a property already shown anywhere in the master
                // view is skipped rather than added a second time.
                if (!masterContentDefinition.Groups.SelectMany(x => x.Value.Items).Any(x => x.Key == property.Property.GroupItem.Key))
                {
                    if (!masterContentDefinition.Groups.TryGetValue(property.Group.Group.Key, out GroupDefinition groupDefinition))
                    {
                        groupDefinition = property.Group.Group.Clone(false);
                        masterContentDefinition.OrderedGroups.Add(groupDefinition);
                        // Called after the cloned group is added, so the content definition is
                        // refreshed against the view group definitions before items are put into
                        // the group.
                        masterContentDefinition.AfterDeserialization(context.Views.GroupDefinitions);
                    }

                    if (!groupDefinition.Items.TryGetValue(property.Property.GroupItem.Key, out GroupItem groupItem))
                    {
                        groupItem = CommonUtility.CloneFromXML(property.Property.GroupItem);
                        // Limits the new item to this facet and view, for example facet "ORDER"
                        // and view "LIST" give the filter key "ORDER.LIST".
                        groupItem.Filters.Add(new FrameworkServices.Configuration.Rules.Filter { Key = facetTypeKey + "." + viewKey, Mode = FilterMode.Any });
                        groupDefinition.OrderedItems.Add(groupItem);
                    }
                }
            }

            // Runs once after all items are added so that the master data source picks up the
            // changed content definition.
            masterToken.FacetView.DataSource.Initialize(context, masterToken.FacetView);

            return true;
        }

        #endregion
    }
}
