/*
 * After an attribute changes, rechecks the configured selection attributes of the same entity and
 * drops any value that is no longer among their selectable values. The constructor collects
 * attribute names from the AttributeTypes and AttributeType settings and throws if the resulting
 * set is empty. OnValueChange first writes the input value to the proxy's origin entity and only
 * then computes the allowed values. It then trims each listed invariant-culture selection or
 * multi-selection attribute.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class ValidateSelectionFilterChangingEventHandler : IAttributeChangingEventHandler
    {
        private readonly HashSet<string> _attributeTypes;
        private readonly IContext _context;

        public ValidateSelectionFilterChangingEventHandler(IContext context, SettingsBase settings)
        {
            _context = context;
            // AttributeTypes is split into a set and a single AttributeType is added to it, so
            // both settings can be combined and duplicate names collapse.
            _attributeTypes = settings.TryGetValue("AttributeTypes", out KeyValueSetting val) ? val.SplitValueToHashSet() : new HashSet<string>();
            if (settings.TryGetValue("AttributeType", out val))
            {
                _attributeTypes.Add(val.Value);
            }
            if (_attributeTypes.IsEmpty())
            {
                throw new ArgumentException("The AttributeType or AttributeTypes must be set!");
            }
        }

        public object OnValueChange(IEntity entity, string type, CultureInfo culture, object oldValue, object inputValue, HashSet<IEntity> changedEntities = null)
        {
            // Unknown entity types, and entities that are not EntityProxy instances, get the input
            // value back without any checks.
            if (!_context.Method.TryFindEntityType(entity.Type, out IEntityType entityType))
            {
                return inputValue;
            }
            var originEntity = (entity as EntityProxy)?.OriginEntity;
            if (originEntity == null)
            {
                return inputValue;
            }
            originEntity.SetAttributeValue(type, culture, inputValue);
            foreach (var attrType in entityType.AttributeTypes.TryGetValues(_attributeTypes))
            {
                // Culture-dependent attributes are skipped; only invariant values are read and
                // written.
                if (attrType.IsInvariantCulture)
                {
                    // Current values are matched against the Name of each selectable value.
                    var allowedValues = attrType.SelectableValues(entity).CheckNull().Select(x => x.Name).ToHashSet();
                    switch (attrType.DataType)
                    {
                        case AttributeDataType.MultiSelectionValue:
                            var selection = entity.GetAttributeValue<string[]>(attrType.Key, System.Globalization.CultureInfo.InvariantCulture).ToHashSet();
                            // For example, a selection {A, B, C} with allowed names {A, C} keeps
                            // {A, C}. If nothing remains, the attribute is set to null rather than
                            // to an empty array.
                            selection.IntersectWith(allowedValues);
                            entity.SetAttributeValue(attrType.Key, System.Globalization.CultureInfo.InvariantCulture, (selection.IsEmpty() ? null : selection.ToArray()));
                            break;
                        case AttributeDataType.SelectionValue:
                            var val = entity.GetAttributeValue<string>(attrType.Key, System.Globalization.CultureInfo.InvariantCulture);
                            var valueAllowed = allowedValues.Contains(val);
                            // A value missing from the allowed names is cleared, and a null
                            // current value is simply written as null again.
                            if(!valueAllowed)
                            {
                                entity.SetAttributeValue(attrType.Key, System.Globalization.CultureInfo.InvariantCulture, null);
                            }
                            break;
                    }
                }
            }
            // Data types other than the two selection types are left untouched, and the input
            // value is returned unchanged.
            return inputValue;
        }
    }
}
