/*
 * Rewrites every date, time and timestamp attribute value on the items and diagrams of a storage
 * as a nullable DateTime. The constructor builds a deferred query over the method's attribute
 * types and the application attribute mappings, keyed by attribute type. Because the query is
 * deferred, it is re-evaluated each time Run enumerates it. Run finds the entities carrying any of
 * these attributes and reassigns each value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class ResetDateTimeAttributes : CustomStorageOperationBase
    {
        private readonly IEnumerable<string> _dateTimeAttributes;

        public ResetDateTimeAttributes(IContext context, OperationSetting settings)
            : base()
        {
            _dateTimeAttributes = context.Method.AttributeTypes.Values.Concat(StorageAttributes.ApplicationAttributeTypeMappings.Values)
                .Where(t => t.DataType.In(AttributeDataType.Date, AttributeDataType.Time, AttributeDataType.Timestamp))
                .Select(t => t.Key);
        }

        public override bool Run(IStorage context, ConverterOptions options)
        {
            // With no date or time attribute types the storage is not searched at all.
            if (_dateTimeAttributes.IsEmpty())
            {
                return false;
            }

            var matchedEntities = context.FindEntities<IItem, IDiagram>(attributeTypeStringFilter: _dateTimeAttributes);

            foreach (var item in matchedEntities)
            {
                var attributes = item.GetAttributes(_dateTimeAttributes);
                foreach (var attribute in attributes)
                {
                    // The as cast keeps a DateTime value and turns a value of any other type into
                    // null, so a stored string, for example, becomes null.
                    attribute.Value = attribute.Value as DateTime?;
                }
            }

            // True if at least one entity matched, even when no value actually changed.
            return matchedEntities.IsNotEmpty();
        }
    }
}
