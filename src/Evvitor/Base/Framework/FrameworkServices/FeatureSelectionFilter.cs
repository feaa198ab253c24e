/*
 * Offers every feature flag item that the current context can open as a selectable value, keyed by
 * its feature ID and labelled by its per-culture name. Both interface methods ignore the incoming
 * selection and run the same storage query each time they are called.
 */
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class FeatureSelectionFilter : IAttributeSelectionFilter
    {
        private readonly IContext _context;

        public FeatureSelectionFilter(IContext context)
        {
            _context = context;
        }
        public bool IsNullable => false;

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            // The base dictionary is replaced, not merged; ToDictionary throws if two features
            // share an ID or an ID is null.
            return GetValues().ToDictionary(e => e.Key).AsReadOnly();
        }

        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            return GetValues();
        }

        private IEnumerable<ISelectableValue> GetValues()
        {
            var entities = _context.Storage.FindEntities(
                entityTypeFilter: typeof(IItem).YieldThis(),
                orderByTypes: new OrderByAttribute[0],
                typeStringFilter: ("OTX_FEATURE_FLAG").YieldThis(),
                lastVersionStrategy: Evvitor.Base.Framework.Storage.LastVersionStrategy.DetectFromRole,
                permissionType: PermissionType.OpenElement);

            // The key is read with the invariant culture so it stays the same across languages,
            // while the name is resolved for each requested culture.
            return entities.AsLocalizedSelectable(e => e.GetAttributeValue<string>("ATX_FEATURE_ID", CultureInfo.InvariantCulture),
                                               (e, c) => e.GetAttributeValue<string>("AT_NAME", c));
        }
    }
}
