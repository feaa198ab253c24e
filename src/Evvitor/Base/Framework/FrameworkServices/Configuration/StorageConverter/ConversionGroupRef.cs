/*
 * Delegates a run to a ConversionGroup that sits at the top level of another converter, so one
 * group can be reused from several places. Both Run overloads resolve the group through
 * TryGetConversionGroup. If the group cannot be found, they log a warning and return false;
 * otherwise they return the group's own result.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;
using System;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    public class ConversionGroupRef : ConverterEntry
    {
        [XmlAttribute]
        public String Converter { get; set; }

        [XmlAttribute]
        public String GroupId { get; set; }

        /// <summary>
        /// The lookup uses the entity's storage, so the referenced converter is searched for in the
        /// same storage as the entity.
        /// </summary>
        public override Boolean Run(IEntity context, ConverterOptions options)
        {
            if (!this.TryGetConversionGroup(context.Storage, out var group))
            {
                return false;
            }
            return group.Run(context, options);
        }

        public override Boolean Run(IStorage context, ConverterOptions options)
        {
            if (!this.TryGetConversionGroup(context, out var group))
            {
                return false;
            }
            return group.Run(context, options);
        }

        internal Boolean TryGetConversionGroup(IStorage storage, out ConversionGroup group)
        {
            group = null;
            if (!storage.TryGetObject<Converter>(this.Converter, out var converter))
            {
                LoggingUtility.LogWarning(ExternalServices.SystemEventLog, 0, "Converter \"{Converter}\" can not be found! (ConversionGroupRef)", this.Converter);
                return false;
            }
            // An empty GroupId falls back to this entry's own Id and is written back into the
            // property, so later calls skip this step and look up the same key.
            if (String.IsNullOrEmpty(this.GroupId))
            {
                this.GroupId = this.Id;
            }
            // Only the converter's top-level Entries are searched. A key that names some other
            // kind of entry is treated the same as a missing key.
            if (!converter.Entries.TryGetValue(this.GroupId, out ConverterEntry entry) || !(entry is ConversionGroup))
            {
                LoggingUtility.LogWarning(ExternalServices.SystemEventLog, 0, "Converter \"{Converter}\" does not contain a ConversionGroup \"{GroupId}\" on top level! (ConversionGroupRef)", this.Converter, this.GroupId);
                return false;
            }
            group = (ConversionGroup)entry;
            return true;
        }
    }
}
