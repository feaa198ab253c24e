/*
 * Lists each shape type of the method that carries the display-name or display-info attribute
 * type, as localized selectable values. The base selection is ignored, and CompleteSelection
 * passes its dictionary through. The method is read from the entity's own storage, while the
 * context given to the constructor supplies the storage used for localization.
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
    public class DisplayFormatShapeSelectionFilter : IAttributeSelectionFilter
    {
        private static List<string> _attributeTypes = new List<string>()
        {
            "ATX_ATTRIBUTE_DISPLAY_NAME",
            "ATX_ATTRIBUTE_DISPLAY_INFO"
        };

        private readonly IContext _context;

        public DisplayFormatShapeSelectionFilter(IContext context)
        {
            this._context = context;
        }

        public bool IsNullable => true;

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            return baseDictionary;
        }

        private string getShapeTypeName(IShapeType s, CultureInfo c)
        {
            // The label is the localized name plus the key, e.g. a shape type with key S1
            // localized as Pump shows as "Pump (S1)", so shape types sharing a display name stay
            // distinguishable.
            return FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(s, _context.Storage, c) + " (" + s.Key + ")";
        }

        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            // A shape type qualifies when at least one of its attribute type keys is in
            // _attributeTypes.
            IEnumerable<IShapeType> shapeTypes =
                entity.Storage
                    .GetFromApplicationLayerStorage(als => als.Context.Method)
                    .ShapeTypes.Select(s => s.Value)
                    .Where(s => s.AttributeTypes.Select(a => a.Key).Intersect(_attributeTypes).Any());

            return shapeTypes.AsLocalizedSelectable(s => s.Key, getShapeTypeName);
        }
    }
}
