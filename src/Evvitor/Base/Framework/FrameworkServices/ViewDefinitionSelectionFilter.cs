/*
 * Offers the keys of the view definitions in the entity's application-layer context as selectable
 * values, using each key as both value and text and keeping the order the definitions provide.
 * CompleteSelection leaves the base dictionary alone, while FilterSelection replaces the base
 * selection entirely.
 */
using System.Collections.Generic;

using System.Collections.ObjectModel;
using System.Linq;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices {
    public class ViewDefinitionSelectionFilter : IAttributeSelectionFilter {
        public bool IsNullable => true;

        private static IEnumerable<ISelectableValue> GetValues(IStorage storage) {
            var viewDefinitions = (StorageUtility.GetFromApplicationLayerStorage(
                    storage, als => als.Context.Views));
            // When the storage yields no views, no options are offered.
            if (viewDefinitions == null) {
                return Enumerable.Empty<ISelectableValue>();
            }

            return viewDefinitions.OrderedViewDefinitions.AsSelectable(
                x => x.Key, x => x.Key) ?? Enumerable.Empty<ISelectableValue>();
        }

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity,
            string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary) {
            return baseDictionary;
        }

        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type,
            IEnumerable<ISelectableValue> baseSelection) {
            // The entity's storage determines whose views are listed, and entity itself is
            // dereferenced without a null check.
            return GetValues(entity.Storage);
        }
    }
}
