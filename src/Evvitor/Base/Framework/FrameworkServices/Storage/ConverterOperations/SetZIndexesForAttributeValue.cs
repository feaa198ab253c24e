/*
 * Assigns z-indexes to the shapes of a diagram so that their stacking follows the value of one
 * attribute. Each shape is grouped by that attribute, read from the shape's child diagram when it
 * has one with a value and otherwise from the shape's item. Groups are ordered by value with an
 * ordinal, case-insensitive comparison, ascending unless SortOrder says otherwise. Shapes then get
 * consecutive z-indexes starting at 1, group by group.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class SetZIndexesForAttributeValue : CustomEntityOperationBase
    {
        private readonly bool _ascOrder;
        private readonly CultureInfo _attributeCulture;
        private readonly string _attributeType;

        public SetZIndexesForAttributeValue(OperationSetting settings)
        {
            _attributeType = settings.TryGetValue("AttributeType", out KeyValueSetting value)
                                            ? value.Value
                                            : null;

            // The culture setting is read as an integer culture identifier; without it the culture
            // is null and the attribute is read with whatever default that implies.
            _attributeCulture = settings.TryGetValue("AttributeCulture", out value)
                                            ? CultureInfo.GetCultureInfo(value.ValueToInt())
                                            : null;

            // Ascending is the default when SortOrder is absent; once the setting exists, only
            // "asc" in any letter case keeps ascending, and every other value, including null,
            // means descending.
            _ascOrder = !settings.TryGetValue("SortOrder", out value)
                                            || value.Value?.Equals("asc", System.StringComparison.OrdinalIgnoreCase)
                                            == true;
        }

        public override bool Run(IEntity context, ConverterOptions options)
        {
            if (!(context is IDiagram diagramI) || string.IsNullOrEmpty(_attributeType))
            {
                return false;
            }

            IEnumerable<IShape> shapeI = diagramI.GetShapes();

            // The child diagram's value wins, and the item's value is used when the shape has no
            // child diagram or the child diagram's value is null; shapes with neither end up in a
            // group whose key is null.
            ILookup<string, IShape> groups
                        = shapeI.ToLookup(x => ShapeUtility.GetChildDiagram(x)?.GetAttributeValue<string>(
                                                                                                    _attributeType,
                                                                                                    _attributeCulture)
                                                                    ?? x.Item.GetAttributeValue<string>(
                                                                                                    _attributeType,
                                                                                                    _attributeCulture));

            IEnumerable<IGrouping<string, IShape>> orderedGroups = null;

            // The null key sorts before every string under this comparer. Example: keys "b", "A"
            // and null give null, "A", "b" ascending and the reverse for descending.
            orderedGroups = groups.OrderBy(x => x.Key, System.StringComparer.OrdinalIgnoreCase);

            if (!_ascOrder)
            {
                orderedGroups = orderedGroups.Reverse();
            }

            int zIndex = 0;

            foreach (IGrouping<string, IShape> group in orderedGroups)
            {
                foreach (IShape shape in group.ExcludeNullValues())
                {
                    // Pre-increment makes the first shape get 1, and numbering continues across
                    // groups, so a later group always stacks above an earlier one.
                    shape.ZIndex = ++zIndex;
                }
            }

            // False when the diagram had no shapes to number.
            return zIndex > 0;
        }
    }
}
