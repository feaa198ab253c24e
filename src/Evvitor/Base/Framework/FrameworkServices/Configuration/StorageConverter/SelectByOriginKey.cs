/*
 * Runs nested converter entries on the single entity a storage holds under OriginKey. It works
 * only at storage level. A missing key or an unknown origin key gives false, a found entity with
 * no nested entries gives true, and otherwise the result is true if any entry returned true.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    using System.Xml.Serialization;

    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Utilities;

    public class SelectByOriginKey : ConverterEntry, IConverterBox
    {
        /// <summary>
        /// Key handed to LoadByOriginKey; null or empty stops the run with false.
        /// </summary>
        [XmlAttribute]
        public string OriginKey { get; set; }

        /// <summary>
        /// Element names accepted as children, one per entry type; the entries run in list order.
        /// </summary>
        [XmlElement("AmlEntityOperation", typeof(AmlOperation)),
         XmlElement("ConversionGroup", typeof(ConversionGroup)),
         XmlElement("ConvertAttribute", typeof(ConvertAttribute)),
         XmlElement("ConvertDiagram", typeof(ConvertDiagram)),
         XmlElement("ConvertItem", typeof(ConvertItem)),
         XmlElement("ConvertShape", typeof(ConvertShape)),
         XmlElement("CustomEntityOperation", typeof(CustomOperation)),
         XmlElement("DropAttribute", typeof(DropAttribute)),
         XmlElement("DropDiagram", typeof(DropDiagram)),
         XmlElement("DropItem", typeof(DropItem)),
         XmlElement("DropShape", typeof(DropShape)),
         XmlElement("EnsureDiagram", typeof(EnsureDiagram)),
         XmlElement("SelectDiagram", typeof(SelectDiagram)),
         XmlElement("SelectItem", typeof(SelectItem)),
         XmlElement("SelectWithAttribute", typeof(SelectWithAttribute)),
         XmlElement("SelectRelated", typeof(SelectRelated)),
         XmlElement("SelectShape", typeof(SelectShape)),
         XmlElement("SetAttributeValue", typeof(SetAttributeValue)),
         XmlElement("EnsureShape", typeof(EnsureShape)),
         XmlElement("ConvertUser", typeof(ConvertUser)),
         XmlElement("ConvertUserGroup", typeof(ConvertUserGroup)),
         XmlElement("DropUser", typeof(DropUser)),
         XmlElement("SelectUser", typeof(SelectUser)),
         XmlElement("SelectUserGroup", typeof(SelectUserGroup)),
         XmlElement("EnsureItem", typeof(EnsureItem)),
         XmlElement("DropFolder", typeof(DropFolder)),
         XmlElement("SetAttributeValueInDefaultCulture", typeof(SetAttributeValueInDefaultCulture)),
         XmlElement("ConvertFolderToDiagram", typeof(ConvertFolderToDiagram)),
         XmlElement("SelectFolder", typeof(SelectFolder)),
         XmlElement("ConvertDisplayedAttribute", typeof(ConvertDisplayedAttribute)),
         XmlElement("DropAttributeDisplay", typeof(DropAttributeDisplay)),
         XmlElement("DropLane", typeof(DropLane)),
         XmlElement("SetAttributeByTextKey", typeof(SetAttributeByTextKey))]
        public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();

        public override bool Run(IStorage context, ConverterOptions options)
        {
            if (string.IsNullOrEmpty(this.OriginKey))
            {
                return false;
            }

            var entity = context.LoadByOriginKey<IEntity>(this.OriginKey);
            if (entity == null)
            {
                return false;
            }

            // Finding the entity counts as success when there is nothing to run on it.
            if (this.OrderedEntries.IsEmpty())
            {
                return true;
            }

            var result = false;
            foreach (ConverterEntry convEntry in this.OrderedEntries)
            {
                // The |= always calls Run, so every entry runs even after an earlier one returned
                // true; results false, true, false give true with all three entries run.
                result |= convEntry.Run(entity, options);
            }

            return result;
        }

        /// <summary>
        /// Running this on an entity throws NotSupportedException; it belongs at root level only.
        /// </summary>
        public override bool Run(IEntity context, ConverterOptions options)
        {
            throw new System.NotSupportedException("This call is only allowed on root level.");
        }
    }
}
