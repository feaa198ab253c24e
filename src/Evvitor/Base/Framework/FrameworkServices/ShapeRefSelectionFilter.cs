/*
 * Offers as attribute choices the shapes that can be placed for an element type read from the
 * entity itself. The constructor reads from settings the name of the attribute that holds that
 * element type. GetShapeRefs resolves the element type through the rule set to a diagram entity
 * type string and collects the matching shapes from the method's item types.
 * GetSelectableShapeRefs then wraps them as localized selectables. Both interface methods return
 * that same list and ignore the base selection passed in.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class ShapeRefSelectionFilter : IAttributeSelectionFilter
    {
        private readonly IContext _context;
        private readonly string _selectedElementTypeAttribute;

        public ShapeRefSelectionFilter(IContext context, SettingsBase settings)
        {
            _context = context;
            // A missing SelectedElementTypeAttribute setting leaves this null, which makes every
            // selection empty.
            _selectedElementTypeAttribute = settings.TryGetValue("SelectedElementTypeAttribute", out var selectedElementTypeValue) ? selectedElementTypeValue.Value : null;
        }

        public bool IsNullable => true;

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            // The dictionary is keyed by each selectable's Key, so it replaces the base dictionary
            // rather than extending it.
            return GetSelectableShapeRefs(entity)
                .ToDictionary(x => x.Key)
                .AsReadOnly();
        }

        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            return GetSelectableShapeRefs(entity);
        }

        private IEnumerable<ISelectableValue> GetSelectableShapeRefs(IEntity entity)
        {
            // the display name shows the localized shape type followed by its key
            return MethodHelper.AsLocalizedSelectable(
                GetShapeRefs(entity),
                s => s.Key,
                (s, c) => FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(_context.Method.ShapeTypes[s.Key], _context.Storage, c) + " (" + s.Key + ")",
                null,
                null,
                null);
        }

        private IEnumerable<ShapeRef> GetShapeRefs(IEntity entity)
        {
            // Each of the three checks below yields an empty list instead of failing: no
            // configured attribute, no element type on the entity, or an element type the rule set
            // does not know.
            if (string.IsNullOrWhiteSpace(_selectedElementTypeAttribute))
            {
                return Enumerable.Empty<ShapeRef>();
            }

            string elementType = entity.GetAttributeValue<string>(_selectedElementTypeAttribute, CultureInfo.InvariantCulture);

            if (string.IsNullOrWhiteSpace(elementType))
            {
                return Enumerable.Empty<ShapeRef>();
            }

            if (!_context.RuleSet.ElementTypes.ContainsKey(elementType))
            {
                return Enumerable.Empty<ShapeRef>();
            }

            string entityTypeString = _context.RuleSet.ElementTypes[elementType].PrimaryMapping.EntityTypeString;

            // all shapes of non-connection item types that can be placed on the mapped diagram type
            return _context.Method.ItemTypes.Values
                .Where(i => i.DefaultKind != ItemKind.CXN && i.DiagramMappings.ContainsKey(entityTypeString))
                .SelectMany(i => i.DiagramMappings[entityTypeString].OrderedShapes)
                .DistinctBy(s => s.Key);
        }
    }
}
