/*
 * Converter step that runs a storage-level custom search through a stored procedure and then
 * applies follow-up operations. Run passes StoredProcedureName and the Parameter name/value pairs
 * to the custom search; when the storage reports no native support it runs FallbackOperations
 * against the whole storage instead, otherwise Operations against the found entities.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    public class CustomSearch : ConverterEntry
    {
        [XmlElement("Parameter", Order = 0)]
        public SyncableLinkedList<KeyValueSetting> Parameters { get; } = new SyncableLinkedList<KeyValueSetting>();

        [XmlElement("FallbackOperations", Order = 2)]
        public ConversionGroup FallbackOperations { get; set; }

        /// <summary>
        /// The XML Order places Operations before FallbackOperations despite the property order.
        /// </summary>
        [XmlElement("Operations", Order = 1)]
        public ConversionGroup Operations { get; set; }

        [XmlAttribute]
        public string StoredProcedureName { get; set; }

        #region Methods

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            IEnumerable<IEntity> result = StorageFindEntitiesUtility.UseCustomSearchArgs(storage)
                                                                    .WithStoredProcedureName(StoredProcedureName)
                                                                    .AppendParameters(Parameters.ToDictionary(p => p.Name, p => p.Value, false))
                                                                    .Execute(out var hasNativeStorageSupport);

            if(hasNativeStorageSupport == false)
            {
                return FallbackOperations?.Run(storage, options) ?? false;
            }

            // Without Operations the step succeeds when the search found anything; without
            // FallbackOperations an unsupported storage gives false.
            return Operations?.Run(result, options) ?? LinqUtility.IsNotEmpty(result);
        }

        /// <summary>
        /// Both entity-level overloads throw, so this step only works where a converter passes the
        /// storage.
        /// </summary>
        public override bool Run(IEnumerable<IEntity> entities, ConverterOptions options)
        {
            throw new NotSupportedException("This operation is only supported on storage (root) level.");
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            throw new NotSupportedException("This operation is only supported on storage (root) level.");
        }

        #endregion Methods
    }
}
