using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// Replaces the offered choices with the relation attributes of editable related views,
    /// ignoring the base selection.
    /// </summary>
    public class ParticipantsContextsSelectionFilter : IAttributeSelectionFilter
    {
        #region Properties

        /// <summary>
        /// Gets a value indicating whether null is a valid value of the "SELECTION" attribute
        /// </summary>
        /// <value><c>true</c> if "SELECTION" attribute can be null; otherwise, <c>false</c>.</value>
        public bool IsNullable
        {
            // A null value is always allowed, so the attribute may be left empty.
            get { return true; }
        }

        #endregion

        #region Methods

        private static IEnumerable<ISelectableValue> GetValues(IEntity entity)
        {
            var context = (entity.Storage as ApplicationLayerStorage)?.Context;
            var views = context?.Views;
            // Offers no choices when the entity's storage is not an ApplicationLayerStorage or has
            // no views.
            if (views == null || context == null)
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            // Only writable related views that expose a relation attribute count; duplicates and
            // nulls are dropped, and names missing from the method's attribute types are skipped.
            return (from g in views.OrderedGroupDefinitions
                    from x in g.OrderedItems.OfType<RelatedContextBase>().Where(u => !u.ReadOnly).OfType<ICustomizableMembersContext>().OfType<IRelationAttributeContext>()
                    select x.RelationAttribute)
                .Distinct()
                .ExcludeNullValues()
                .Where(u => context.Method.AttributeTypes.ContainsKey(u))
                .Select(u => context.Method.AttributeTypes[u])
                .AsLocalizedSelectable(x => x.Key, (x, c) => x.GetLocalizedDisplayName(context.Storage, c, CultureVariant.Standard, null) + " (" + x.Key + ")");
        }

        /// <summary>
        /// Checks and optionally completes the "SELECTION" attribute values dictionary
        /// </summary>
        /// <param name="entityType">The EntityType of the Entity the attribute is to be created to</param>
        /// <param name="entity">The Entity the attribute is to be created to</param>
        /// <param name="type">The name of the attribute</param>
        /// <param name="baseDictionary">The current "SELECTION" values dictionary</param>
        /// <returns>The updated dictionary. If no change is to be made, the supplied base dictionary is returned.</returns>
        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            // Leaves the stored dictionary as given.
            return baseDictionary;
        }

        /// <summary>
        /// Filters the "SELECTION" attribute values to be shown at any time
        /// </summary>
        /// <param name="entity">The Entity the attribute value shall be selected from</param>
        /// <param name="type">The name of the attribute</param>
        /// <param name="baseSelection">The original selection</param>
        /// <returns>A set of "SELECTION" attribute values</returns>
        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            return GetValues(entity);
        }

        #endregion
    }
}
