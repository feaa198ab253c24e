/*
 * Offers, for the single shape type the entity is marked valid for, only that shape type's
 * display-name and display-info attribute types as selectable values. The base selection passed in
 * is ignored, and CompleteSelection returns its input unchanged.
 */
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices
{
    internal class DisplayFormatAttributeSelectionFilter : IAttributeSelectionFilter
    {
        public bool IsNullable => true;

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            return baseDictionary;
        }

        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            // Key of the one shape type this entity is valid for; a null or empty value yields no
            // choices at all.
            var shapeTypeKey = StorageUtility.GetAttributeValue<string>(entity, "ATX_VALID_FOR_SHAPE_TYPES", CultureInfo.InvariantCulture);

            if (string.IsNullOrEmpty(shapeTypeKey))
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            var method = entity.Storage
                .GetFromApplicationLayerStorage(als => als.Context.Method);

            // First throws if no shape type in the method has this key.
            var shapeType = method.ShapeTypes
                .First(s => s.Key == shapeTypeKey).Value;

            return shapeType.AttributeTypes.Select(a => a.Value)
                .Where(a => _attributeTypes.Contains(a.Key))
                .AsSelectable();
        }

        /// <summary>
        /// The two attribute type keys FilterSelection accepts; the list is static, so all
        /// instances share it.
        /// </summary>
        private static List<string> _attributeTypes = new List<string>()
        {
            "ATX_ATTRIBUTE_DISPLAY_NAME",
            "ATX_ATTRIBUTE_DISPLAY_INFO"
        };
    }
}
