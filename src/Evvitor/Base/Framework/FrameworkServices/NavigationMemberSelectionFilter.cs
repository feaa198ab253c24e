/*
 * Builds the choices for an attribute that selects navigation members. Each hideable member of the
 * current context's navigation becomes a selectable value keyed by its compound id. The context is
 * taken from the entity's storage when that storage is an application-layer storage, and otherwise
 * from the context service. Without a context, the list is empty. Both the base dictionary and the
 * base selection are left untouched.
 */
namespace Evvitor.Base.Framework.FrameworkServices
{
    using System.Collections.Generic;
    using System.Linq;

    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
    using Evvitor.Base.Framework.FrameworkServices.Services;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Services.ContextService;

    public class NavigationMemberSelectionFilter : IAttributeSelectionFilter
    {
        #region IAttributeSelectionFilter Members

        public bool IsNullable => true;

        public System.Collections.ObjectModel.ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(
            IEntityType entityType,
            IEntity entity,
            string type,
            System.Collections.ObjectModel.ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            // The dictionary is passed back as given, so all shaping of the choices happens in
            // FilterSelection.
            return baseDictionary;
        }

        public IEnumerable<ISelectableValue> FilterSelection(
            IEntity entity,
            string type,
            IEnumerable<ISelectableValue> baseSelection)
        {
            // The type and baseSelection arguments play no part here, and the list is rebuilt from
            // the navigation configuration on every call.
            return this.GetValues(entity.Storage);
        }

        private IEnumerable<ISelectableValue> GetValues(IStorage storage)
        {
            // The as-cast gives null for any other storage kind, which falls through to the
            // ambient context service.
            var context = (storage as ApplicationLayerStorage)?.Context;
            if (context == null)
            {
                context = ServiceLocator.Current.GetService<IContextService>()?.Current;
            }

            if (context == null)
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            var configurationNavigationSelectableValues = new List<ISelectableValue>();
            // Only members flagged IsHiddenable are offered, in the order AllMembers.Values yields
            // them.
            foreach (var configurationNavigationMember in
                context.Navigation.AllMembers.Values.Where(m => m.IsHiddenable))
            {
                if (configurationNavigationMember.Parent != null)
                {
                    // Child members are labelled with the parent's name first, e.g. a member
                    // "Reports" under "Home" shows as "Home -> Reports", while the stored value
                    // stays its CompoundId.
                    configurationNavigationSelectableValues.Add(
                        configurationNavigationMember.AsSelectable(
                            m => m.CompoundId,
                            m =>
                                m.Parent?.GetLocalizedDisplayName(storage) + " -> "
                                + m.GetLocalizedDisplayName(storage)));
                }
                else
                {
                    // Root members show their compound id in brackets, e.g. display name "Home"
                    // with id "home" gives "Home (home)".
                    configurationNavigationSelectableValues.Add(
                        configurationNavigationMember.AsSelectable(
                            m => m.CompoundId,
                            m => m.GetLocalizedDisplayName(storage) + " (" + m.CompoundId + ")"));
                }
            }

            return configurationNavigationSelectableValues;
        }

        #endregion
    }
}
