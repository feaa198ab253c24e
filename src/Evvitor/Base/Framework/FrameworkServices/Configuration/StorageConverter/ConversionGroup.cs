using System.Collections.Generic;
using System.Threading;
using Evvitor.Base.Framework.Utilities;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.ComponentModel;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    /// <summary>
    /// Runs its nested entries against the same target, either in turn or each on its own thread.
    /// It reports true only when every entry it waited for reported true.
    /// </summary>
    public class ConversionGroup : ProgressLogConverterEntry, IConverterBox
    {
        /// <summary>
        /// The converter entries run by this group, in order.
        /// </summary>
        [XmlElement("AmlOperation", typeof(AmlOperation))]
        [XmlElement("ConversionGroup", typeof(ConversionGroup))]
        [XmlElement("ConversionGroupRef", typeof(ConversionGroupRef))]
        [XmlElement("ConvertAttribute", typeof(ConvertAttribute))]
        [XmlElement("ConvertDiagram", typeof(ConvertDiagram))]
        [XmlElement("ConvertDisplayedAttribute", typeof(ConvertDisplayedAttribute))]
        [XmlElement("ConvertItem", typeof(ConvertItem))]
        [XmlElement("ConvertShape", typeof(ConvertShape))]
        [XmlElement("ConvertUser", typeof(ConvertUser))]
        [XmlElement("SelectUser", typeof(SelectUser))]
        [XmlElement("ConvertUserGroup", typeof(ConvertUserGroup))]
        [XmlElement("SelectUserGroup", typeof(SelectUserGroup))]
        [XmlElement("CustomOperation", typeof(CustomOperation))]
        [XmlElement("CustomSearch", typeof(CustomSearch))]
        [XmlElement("DropAttribute", typeof(DropAttribute))]
        [XmlElement("DropAttributeDisplay", typeof(DropAttributeDisplay))]
        [XmlElement("DropDiagram", typeof(DropDiagram))]
        [XmlElement("DropFolder", typeof(DropFolder))]
        [XmlElement("DropItem", typeof(DropItem))]
        [XmlElement("DropLane", typeof(DropLane))]
        [XmlElement("DropShape", typeof(DropShape))]
        [XmlElement("DropUser", typeof(DropUser))]
        [XmlElement("EnsureUser", typeof(EnsureUser))]
        [XmlElement("EnsureUserGroup", typeof(EnsureUserGroup))]
        [XmlElement("EnsureDiagram", typeof(EnsureDiagram))]
        [XmlElement("EnsureItem", typeof(EnsureItem))]
        [XmlElement("EnsureHook", typeof(EnsureHook))]
        [XmlElement("SelectDiagram", typeof(SelectDiagram))]
        [XmlElement("SelectItem", typeof(SelectItem))]
        [XmlElement("SelectWithAttribute", typeof(SelectWithAttribute))]
        [XmlElement("SelectShape", typeof(SelectShape))]
        [XmlElement("SelectFolder", typeof(SelectFolder))]
        [XmlElement("SelectExternalSystems", typeof(SelectExternalSystems))]
        [XmlElement("SetAttributeValue", typeof(SetAttributeValue))]
        [XmlElement("SetObject", typeof(SetObject))]
        [XmlElement("DropObject", typeof(DropObject))]
        [XmlElement("SelectRelated", typeof(SelectRelated))]
        [XmlElement("ConvertFolderToDiagram", typeof(ConvertFolderToDiagram))]
        [XmlElement("EnsureShape", typeof(EnsureShape))]
        [XmlElement("SelectByOriginKey", typeof(SelectByOriginKey))]
        public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();


        #region Constructor
        /// <summary>
        /// Default constructor
        /// </summary>
        public ConversionGroup()
            : base()
        {
            // Set here as well as declared as the default value, because the serializer leaves an
            // omitted attribute at the constructed value and only uses the default value to decide
            // what it writes.
            WaitAll = true;
        }
        #endregion


        #region Attributes
        /// <summary>
        /// Whether the entries in the group should be run asynchronously
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool Async { get; set; }

        /// <summary>
        /// Whether the entries in the configured group should have create attribute disabled.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool DisableCreateAttributes { get; set; }

        /// <summary>
        /// If true, the group is skipped
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool Disabled { get; set; }

        /// <summary>
        /// If operations are ran asynchronous, whether it should wait until they are all done
        /// </summary>
        [XmlAttribute]
        [DefaultValue(true)]
        public bool WaitAll { get; set; }
        #endregion


        #region Public Methods
        /// <summary>
        /// This method tries to run all conversion operations listed in the
        /// conversion group itself, using the same conversionTarget.
        /// 
        /// The method will return true if all operations run successfully, and false if
        /// any of them returned false.
        /// </summary>
        /// <param name="entity">The target entity to convert</param>
        /// <param name="options">Conversion options</param>
        /// <returns></returns>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            // A disabled group counts as successful so that the enclosing group's combined result
            // is not turned false.
            if (Disabled)
                return true;

            if (!string.IsNullOrWhiteSpace(this.Id) && options != null && options.EventLog != null)
                options.EventLog.LogInformation("Conversion group: " + this.Id);

            // The disabling scope is disposed only after RunOnEntity returns. With Async and no
            // WaitAll, threads still running at that point may already see attribute creation
            // enabled again.
            if (this.DisableCreateAttributes)
            {
                using (entity.Storage.DisableCreateAttributes())
                {
                    return this.RunOnEntity(entity, options);
                }
            }
            else
            {
                return this.RunOnEntity(entity, options);
            }
        }

        /// <summary>
        /// This method tries to run all conversion operations listed in the
        /// conversion group itself, using the same conversionTarget storage.
        /// 
        /// The method will return true if all operations run successfully, and false if
        /// any of them returned false.
        /// </summary>
        /// <param name="storage">The conversion target storage object to convert</param>
        /// <param name="options">Conversion options</param>
        /// <returns></returns>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            if (Disabled)
                return true;

            if (!string.IsNullOrWhiteSpace(this.Id) && options != null && options.EventLog != null)
                options.EventLog.LogInformation("Conversion group: " + this.Id);

            if (this.DisableCreateAttributes)
            {
                using (storage.DisableCreateAttributes())
                {
                    return this.RunOnStorage(storage, options);
                }
            }
            else
            {
                return this.RunOnStorage(storage, options);
            }
        }

        /// <summary>
        /// This method tries to run all conversion operations listed in the
        /// conversion group itself, using the same conversionTarget collection.
        /// 
        /// The method will return true if all operations run successfully, and false if
        /// any of them returned false.
        /// </summary>
        /// <param name="entities">The target set of entities to convert</param>
        /// <param name="options">Conversion options</param>
        /// <returns></returns>
        public override bool Run(IEnumerable<IEntity> entities, ConverterOptions options)
        {
            if (this.Disabled)
                return true;

            if (!string.IsNullOrWhiteSpace(this.Id) && options != null && options.EventLog != null)
                options.EventLog.LogInformation("Conversion group: " + this.Id);

            if (this.DisableCreateAttributes)
            {
                // The scope is taken from the first entity's storage, so all entities are assumed
                // to share one storage. With an empty sequence the using receives null, which it
                // accepts, and nothing is disabled.
                using (entities.FirstOrDefault()?.Storage.DisableCreateAttributes())
                {
                    return this.RunOnEntities(entities, options);
                }
            }
            else
            {
                return this.RunOnEntities(entities, options);
            }
        }

        private bool RunOnEntities(IEnumerable<IEntity> entities, ConverterOptions options)
        {
            bool result = true;
            var threads = new List<System.Threading.Thread>();

            foreach (ConverterEntry entry in this.OrderedEntries)
            {
                if (this.Async)
                {
                    // Every thread writes to the shared result without a lock, but only ever
                    // writes false, so no thread can overwrite another's failure. The value read
                    // at return is only settled for threads that were joined.
                    threads.Add(ThreadManager.RunInNewThread(() => { if (!entry.Run(entities, options)) result = false; }, false));
                }
                else
                {
                    // The &= operator still runs every later entry after a failure instead of
                    // stopping at the first false.
                    result &= entry.Run(entities, options);
                }
            }

            // Without WaitAll the method returns while the threads may still be running. Their
            // outcomes may then be missing from the result.
            if (this.Async && this.WaitAll)
            {
                foreach (System.Threading.Thread thread in threads)
                {
                    thread.Join();
                }
            }

            return result;
        }

        private bool RunOnEntity(IEntity entity, ConverterOptions options)
        {
            bool result = true;
            var threads = new List<System.Threading.Thread>();

            foreach (ConverterEntry entry in this.OrderedEntries)
            {
                if (this.Async)
                {
                    threads.Add(ThreadManager.RunInNewThread(() => { if (!entry.Run(entity, options)) result = false; }, false));
                }
                else
                {
                    result &= entry.Run(entity, options);
                }
            }

            if (this.Async && this.WaitAll)
            {
                foreach (System.Threading.Thread thread in threads)
                {
                    thread.Join();
                }
            }

            return result;
        }

        private bool RunOnStorage(IStorage storage, ConverterOptions options)
        {
            bool result = true;
            var threads = new List<System.Threading.Thread>();

            foreach (ConverterEntry entry in this.OrderedEntries)
            {
                if (this.Async)
                {
                    threads.Add(ThreadManager.RunInNewThread(() => { if (!entry.Run(storage, options)) result = false; }, false));
                }
                else
                {
                    result &= entry.Run(storage, options);
                }
            }

            if (this.Async && this.WaitAll)
            {
                foreach (System.Threading.Thread thread in threads)
                {
                    thread.Join();
                }
            }

            return result;
        }
        #endregion
    }
}
