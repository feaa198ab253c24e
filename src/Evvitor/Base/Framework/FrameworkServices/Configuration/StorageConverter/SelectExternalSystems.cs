/*
 * Converter step that selects the configuration items of external systems and runs its nested
 * steps on them. Run asks each registered IExternalService for its external systems, collects
 * their configuration item types, finds items of those types in the storage using the invariant
 * culture, and hands them to Evaluate, which runs OrderedEntries item by item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.External;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    public class SelectExternalSystems : ConverterEntry, IConverterBox
    {
        /// <summary>
        /// Each XML element name maps to a converter step type; their document order is the run
        /// order for each item.
        /// </summary>
        [XmlElement("ConversionGroup", typeof(ConversionGroup))]
        [XmlElement("ConvertAttribute", typeof(ConvertAttribute))]
        [XmlElement("CustomEntityOperation", typeof(CustomOperation))]
        [XmlElement("DropAttribute", typeof(DropAttribute))]
        [XmlElement("DropItem", typeof(DropItem))]
        [XmlElement("SelectItem", typeof(SelectItem))]
        [XmlElement("SelectWithAttribute", typeof(SelectWithAttribute))]
        [XmlElement("SetAttributeValue", typeof(SetAttributeValue))]
        public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            var externalServices = ServiceLocator.Current.GetAllServices<IExternalService>();
            var allExternalSubsystems = externalServices.SelectMany(s => s.GetExternalSystems());
            var subSystemConfigurationTypes = allExternalSubsystems.Select(s => s.ConfigurationItemType);

            // No registered external systems means nothing to select, so the step reports false
            // without querying storage.
            if(subSystemConfigurationTypes.IsEmpty())
            {
                return false;
            }

            var selection = storage.UseFindArgs()
                .AppendEntityType<IItem>()
                .WithTypeStrings(subSystemConfigurationTypes)
                .WithCulture(CultureInfo.InvariantCulture)
                .Execute()
                .CheckNull();

            return Evaluate(selection.OfType<IItem>(), options);
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            throw new NotSupportedException("This call is only allowed on root level.");
        }

        private bool Evaluate(IEnumerable<IItem> selection, ConverterOptions options)
        {
            if(OrderedEntries.IsEmpty())
            {
                // Without nested steps, the step just reports whether any such item exists.
                return selection.IsNotEmpty();
            }

            var result = false;

            // The query is materialized once before any step runs; every step runs on every item,
            // and true means at least one step returned true.
            var copy = selection.ToList();
            foreach(var item in copy)
            {
                foreach(var entry in OrderedEntries)
                {
                    if(entry.Run(item, options))
                    {
                        result = true;
                    }
                }
            }
            return result;
        }
    }
}
