/*
 * Defines a tree of conversion steps that is read from XML and run against a storage or against
 * individual entities. The root Converter holds an ordered list of entries and runs each in turn
 * inside storage transactions, optionally recording which entry ids have finished so a later run
 * can skip them. Select entries such as SelectShape and SelectItem pick entities from the context
 * they are given and filter them by type, attribute, neighbour and container conditions. They then
 * hand each match to their own nested entries in order. Every entry shares the ConverterEntry
 * contract of Run overloads for a storage, one entity or a collection, each returning a success
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Logging;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    #region select

    /// <summary>
    /// Selects shapes reachable from the context and runs its nested entries on each selected
    /// shape; every XML attribute left unset disables the matching filter condition.
    /// </summary>
    public class SelectShape : ConverterEntry, IConverterBox
    {
        #region Attributes

        /// <summary>
        /// Name of the attribute to test; when set, a shape passes only if AttributeValue matches
        /// one of its values of this type, or, with AttributeValue unset, if it has no such
        /// attribute.
        /// </summary>
        [XmlAttribute]
        public string AttributeType { get; set; }

        /// <summary>
        /// Compared as text against each attribute value formatted with string.Format("{0}"), so a
        /// numeric 5 matches "5", a null value matches the empty string, and numbers like 1.5
        /// format by the current culture.
        /// </summary>
        [XmlAttribute]
        public string AttributeValue { get; set; }

        /// <summary>
        /// Required type of the item the shape displays; a shape without an item gives null here
        /// and so never matches a set value.
        /// </summary>
        [XmlAttribute]
        public string DisplayedItemType { get; set; }

        /// <summary>
        /// Required type of the diagram holding the shape, compared the same way as
        /// DisplayedItemType.
        /// </summary>
        [XmlAttribute]
        public string DisplayingDiagramType { get; set; }


        /// <summary>
        /// Type that at least one source shape must have; SelectWithMissingPredecessor inverts this
        /// check.
        /// </summary>
        [XmlAttribute]
        public string PredecessorType { get; set; }

        /// <summary>
        /// DefaultValue(false) lets the serializer omit the attribute when it is false; true keeps
        /// only shapes that have no source shape of PredecessorType.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool SelectWithMissingPredecessor { get; set; }

        /// <summary>
        /// True keeps only shapes that have no target shape of SuccessorType; omitted from XML when
        /// false.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool SelectWithMissingSuccessor { get; set; }

        [XmlAttribute]
        public string SuccessorType { get; set; }

        /// <summary>
        /// Exact shape type to keep; a shape whose type is null only matches an empty Type.
        /// </summary>
        [XmlAttribute]
        public string Type { get; set; }

        #endregion

        #region Elements

        /// <summary>
        /// Each XmlElement maps one element name to an entry type so all children deserialize into
        /// this single list in document order, and that order is the order Evaluate runs them in.
        /// </summary>
        [XmlElement("AmlEntityOperation", typeof(AmlOperation))]
        [XmlElement(nameof(ConversionGroup), typeof(ConversionGroup))]
        [XmlElement(nameof(ConvertAttribute), typeof(ConvertAttribute))]
        [XmlElement(nameof(ConvertDiagram), typeof(ConvertDiagram))]
        [XmlElement(nameof(ConvertItem), typeof(ConvertItem))]
        [XmlElement(nameof(ConvertShape), typeof(ConvertShape))]
        [XmlElement("CustomEntityOperation", typeof(CustomOperation))]
        [XmlElement(nameof(DropAttribute), typeof(DropAttribute))]
        [XmlElement(nameof(DropDiagram), typeof(DropDiagram))]
        [XmlElement(nameof(DropItem), typeof(DropItem))]
        [XmlElement(nameof(DropShape), typeof(DropShape))]
        [XmlElement(nameof(EnsureItem), typeof(EnsureItem))]
        [XmlElement(nameof(SelectDiagram), typeof(SelectDiagram))]
        [XmlElement(nameof(SelectItem), typeof(SelectItem))]
        [XmlElement(nameof(SelectWithAttribute), typeof(SelectWithAttribute))]
        [XmlElement(nameof(SelectShape), typeof(SelectShape))]
        [XmlElement(nameof(SetAttributeValue), typeof(SetAttributeValue))]
        [XmlElement(nameof(ConvertDisplayedAttribute), typeof(ConvertDisplayedAttribute))]
        [XmlElement(nameof(DropAttributeDisplay), typeof(DropAttributeDisplay))]
        [XmlElement(nameof(SelectRelated), typeof(SelectRelated))]

        public Evvitor.Base.Framework.Utilities.SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new Evvitor.Base.Framework.Utilities.SyncableLinkedList<ConverterEntry>();

        #endregion

        /// <summary>
        /// Turns the context into candidate shapes, filters them, logs the match count and hands
        /// the matches to Evaluate; returns false when nothing matches.
        /// </summary>
        public override bool Run(IEntity context, ConverterOptions options)
        {
            // Contexts other than an item, shape or diagram keep this empty selection, so the
            // method returns false.
            var selection = Enumerable.Empty<IShape>();

            if (context is IItem)
            {
                selection = ((IItem)context).GetShapes();
            }
            else if (context is IShape)
            {

                // A shape context is tested on its own, so the filter decides whether it is
                // processed at all.
                selection = ((IShape)context).YieldThis();
            }
            else if (context is IDiagram)
            {
                selection = ((IDiagram)context).GetShapes();
            }

            // FilterSelection returns a deferred query: the emptiness check, the Count in the log
            // call and the ToList in Evaluate each run the filter over the selection again.
            var filtered = FilterSelection(selection);

            if (filtered.IsEmpty())
            {
                return false;
            }

            // Logging happens only for entries with a non-blank Id and options that carry an event
            // log; entries without an Id run silently.
            if (!string.IsNullOrWhiteSpace(this.Id) && options != null)
            {
                var eventLog = options.EventLog;
                if (eventLog is null)
                {
                }
                else
                {
                    eventLog.LogInformation(0, "{Name} {Count}: {Id}", nameof(SelectShape), filtered.Count(), this.Id);
                }

                
            }

            return this.Evaluate(filtered, options);
        }

        /// <summary>
        /// Searches the whole storage for shapes, letting FindEntities pre-filter by Type when it
        /// is set; a null Type passes null as the type filter.
        /// </summary>
        public override bool Run(IStorage context, ConverterOptions options)
        {
            var selection = context.FindEntities(new[] { typeof(IShape) }, typeStringFilter: this.Type?.YieldThis().ToArray()).OfType<IShape>();

            // The filter rechecks Type and applies every other condition that the storage search
            // does not cover.
            selection = FilterSelection(selection);

            if (selection.IsEmpty())
            {
                return false;
            }


            if (!string.IsNullOrWhiteSpace(this.Id) && options != null)
            {
                var eventLog = options.EventLog;
                if (eventLog is null)
                {
                }
                else
                {
                    eventLog.LogInformation(0, "{Name} {Count}: {Id}", nameof(SelectShape), selection.Count(), this.Id);
                }


            }

            return this.Evaluate(selection, options);
        }

        /// <summary>
        /// Runs every nested entry on every selected shape, shape by shape; the result is true if
        /// any entry returned true for any shape, and a false result never stops the loop. With no
        /// nested entries the non-empty selection alone counts as success.
        /// </summary>
        private bool Evaluate(IEnumerable<IShape> selection, ConverterOptions options)
        {

            if (this.OrderedEntries.IsEmpty())
            {
                return selection.IsNotEmpty();
            }

            var successfull = false;
            // The selection is materialized before any entry runs so entries that change the
            // storage do not alter the set being walked mid-loop.
            foreach (var entity in selection.ToList())
            {
                foreach (var entry in OrderedEntries)
                {
                    if (entry.Run(entity, options))
                    {
                        successfull = true;
                    }
                }
            }

            return successfull;
        }

        /// <summary>
        /// Keeps a shape only if every configured condition holds, checked in the order type,
        /// attribute, predecessor, successor, displayed item, diagram; attributes of AttributeType
        /// are fetched once per shape up front.
        /// </summary>
        private IEnumerable<IShape> FilterSelection(IEnumerable<IShape> selection)
        {
            return selection
                .Select(entity => new { entity, attributes = entity.GetAttributes(this.AttributeType.YieldThis()) })
                .Where(a =>
                {
                    if (this.Type == null || this.Type.Equals(a.entity.Type ?? string.Empty))
                    {
                        if (this.AttributeType == null ||
                            a.attributes != null &&
                            ((this.AttributeValue == null && a.attributes.IsEmpty()) ||
                            (this.AttributeValue != null && a.attributes.Any(y => this.AttributeValue.Equals(string.Format("{0}", y.Value))))))
                        {
                            // The ^ binds tighter than ||, so with PredecessorType "Event" and the
                            // flag false a shape needs a source of type Event, while with the flag
                            // true only shapes lacking such a source pass.
                            if (this.PredecessorType == null || a.entity.GetSourceShapes().Any(x => this.PredecessorType.Equals(x.Type ?? string.Empty)) ^ this.SelectWithMissingPredecessor)
                            {
                                // Same rule for target shapes, inverted by
                                // SelectWithMissingSuccessor.
                                if (this.SuccessorType == null || a.entity.GetTargetShapes().Any(x => this.SuccessorType.Equals(x.Type ?? string.Empty)) ^ this.SelectWithMissingSuccessor)
                                {
                                    if (this.DisplayedItemType == null || this.DisplayedItemType.Equals(a.entity.Item?.Type))
                                    {
                                        if (this.DisplayingDiagramType == null || this.DisplayingDiagramType.Equals(a.entity.Diagram?.Type))
                                        {
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    return false;
                })
                .Select(a => a.entity);
        }
    }

    /// <summary>
    /// Selects items from the context and runs its nested entries on each; the filters mirror
    /// SelectShape, adding an item-kind condition and dropping the displayed-item and diagram
    /// conditions.
    /// </summary>
    public class SelectItem : ConverterEntry, IConverterBox
    {
        #region Attributes

        [XmlAttribute]
        public string AttributeType { get; set; }

        [XmlAttribute]
        public string AttributeValue { get; set; }

        /// <summary>
        /// Kind and KindSpecified follow the XmlSerializer Specified pattern: the attribute is
        /// written only when KindN has a value, and reading Kind while KindN is null throws through
        /// Nullable.Value.
        /// </summary>
        [XmlAttribute]
        public ItemKind Kind { get { return KindN.Value; } set { KindN = value; } }

        /// <summary>
        /// Null means no kind filter; this nullable form is what the filter and the storage search
        /// read.
        /// </summary>
        [XmlIgnore]
        public ItemKind? KindN { get; set; }

        public bool KindSpecified { get { return KindN.HasValue; } }

        [XmlAttribute]
        public string PredecessorType { get; set; }

        [XmlAttribute]
        [DefaultValue(false)]
        public bool SelectWithMissingPredecessor { get; set; }

        [XmlAttribute]
        [DefaultValue(false)]
        public bool SelectWithMissingSuccessor { get; set; }

        [XmlAttribute]
        public string SuccessorType { get; set; }

        [XmlAttribute]
        public string Type { get; set; }
        #endregion

        #region Elements

        [XmlElement("AmlEntityOperation", typeof(AmlOperation))]
        [XmlElement(nameof(ConversionGroup), typeof(ConversionGroup))]
        [XmlElement(nameof(ConvertAttribute), typeof(ConvertAttribute))]
        [XmlElement(nameof(ConvertDiagram), typeof(ConvertDiagram))]
        [XmlElement(nameof(ConvertItem), typeof(ConvertItem))]
        [XmlElement(nameof(ConvertShape), typeof(ConvertShape))]
        [XmlElement(nameof(EnsureDiagram), typeof(EnsureDiagram))]
        [XmlElement("CustomEntityOperation", typeof(CustomOperation))]
        [XmlElement(nameof(DropAttribute), typeof(DropAttribute))]
        [XmlElement(nameof(DropDiagram), typeof(DropDiagram))]
        [XmlElement(nameof(DropItem), typeof(DropItem))]
        [XmlElement(nameof(DropShape), typeof(DropShape))]
        [XmlElement(nameof(SelectDiagram), typeof(SelectDiagram))]
        [XmlElement(nameof(SelectItem), typeof(SelectItem))]
        [XmlElement(nameof(SelectWithAttribute), typeof(SelectWithAttribute))]
        [XmlElement(nameof(SelectShape), typeof(SelectShape))]
        [XmlElement(nameof(SetAttributeValue), typeof(SetAttributeValue))]
        [XmlElement(nameof(SelectRelated), typeof(SelectRelated))]
        [XmlElement(nameof(EnsureShape), typeof(EnsureShape))]
        public Evvitor.Base.Framework.Utilities.SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new Evvitor.Base.Framework.Utilities.SyncableLinkedList<ConverterEntry>();

        #endregion

        /// <summary>
        /// An item context is tested alone, a shape yields its item, a diagram its linked items and
        /// a folder its child items; any other context leaves the selection empty and returns
        /// false.
        /// </summary>
        public override bool Run(IEntity context, ConverterOptions options)
        {
            var selection = Enumerable.Empty<IItem>();

            if (context is IItem)
            {
                selection = ((IItem)context).YieldThis();
            }
            else if (context is IShape)
            {
                selection = ((IShape)context).Item.YieldThis();
            }
            else if (context is IDiagram)
            {
                selection = ((IDiagram)context).GetLinkedItems();
            }
            else if (context is IFolder)
            {
                selection = ((IFolder)context).GetChildItems();
            }
            var filtered = FilterSelection(selection);

            if (filtered.IsEmpty())
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(this.Id) && options != null)
            {
                var eventLog = options.EventLog;
                if (eventLog is null)
                {
                }
                else
                {
                    eventLog.LogInformation(0, "{Name} {Count}: {Id}", nameof(SelectItem), filtered.Count(), this.Id);
                }
            }

            return this.Evaluate(filtered, options);
        }

        public override bool Run(IStorage context, ConverterOptions options)
        {
            // The optional kind and type both narrow the storage search, each passed as a
            // one-element array or as null when unset.
            var selection = context.FindEntities(new[] { typeof(IItem) }, itemKindFilter: this.KindN?.YieldThis().ToArray(), typeStringFilter: this.Type?.YieldThis().ToArray()).OfType<IItem>();

            selection = FilterSelection(selection);

            if (selection.IsEmpty())
            {
                return false;
            }


            if (!string.IsNullOrWhiteSpace(this.Id) && options != null)
            {
                var eventLog = options.EventLog;
                if (eventLog is null)
                {
                }
                else
                {
                    eventLog.LogInformation(0, "{Name} {Count}: {Id}", nameof(SelectItem), selection.Count(), this.Id);
                }


            }

            return this.Evaluate(selection, options);
        }

        /// <summary>
        /// Same scheme as SelectShape.Evaluate: every entry on every item after materializing the
        /// selection, true if any run returned true.
        /// </summary>
        private bool Evaluate(IEnumerable<IItem> selection, ConverterOptions options)
        {

            if (this.OrderedEntries.IsEmpty())
            {
                return selection.IsNotEmpty();
            }

            var successfull = false;
            foreach (var entity in selection.ToList())
            {
                foreach (var entry in OrderedEntries)
                {
                    if (entry.Run(entity, options))
                    {
                        successfull = true;
                    }
                }
            }

            return successfull;
        }

        /// <summary>
        /// Keeps an item when the type, kind, attribute, predecessor and successor conditions all
        /// hold; predecessor and successor use source and target items with the same XOR against
        /// the SelectWithMissing flags as SelectShape.
        /// </summary>
        private IEnumerable<IItem> FilterSelection(IEnumerable<IItem> selection)
        {
            return selection
                .Select(entity => new { entity, attributes = entity.GetAttributes(this.AttributeType.YieldThis()) })
                .Where(a =>
                {
                    if (this.Type == null || this.Type.Equals(a.entity.Type ?? string.Empty))
                    {
                        if (this.KindN == null || this.KindN.Value.Equals(a.entity.Kind))
                        {
                            if (this.AttributeType == null ||
                                a.attributes != null &&
                                ((this.AttributeValue == null && a.attributes.IsEmpty()) ||
                                (this.AttributeValue != null && a.attributes.Any(y => this.AttributeValue.Equals(string.Format("{0}", y.Value))))))
                            {
                                if (this.PredecessorType == null || a.entity.GetSourceItems().Any(x => this.PredecessorType.Equals(x.Type ?? string.Empty)) ^ this.SelectWithMissingPredecessor)
                                {
                                    if (this.SuccessorType == null || a.entity.GetTargetItems().Any(x => this.SuccessorType.Equals(x.Type ?? string.Empty)) ^ this.SelectWithMissingSuccessor)
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                    return false;
                })
                .Select(a => a.entity);
        }
    }

    /// <summary>
    /// Root of a conversion definition as read from XML; it runs its top-level entries in order
    /// against a storage, one entity or a collection, wrapping the work in transactions.
    /// </summary>
    [XmlType(Namespace = "http://schemas.vendor.example/configuration/v3")]
    [XmlRoot("Converter", Namespace = "http://schemas.vendor.example/configuration/v3", IsNullable = true)]
    [DotNetFrameworkXmlSerializer(false)]
    public class Converter : ConverterEntry, IApplicationObject, IConverterBox
    {

        #region Elements

        /// <summary>
        /// Names differ from the nested lists here: CreateDiagram, CreateItem and CreateShape map
        /// to the Ensure types, and CustomStorageOperation maps to CustomOperation.
        /// </summary>
        [XmlElement("AmlEntityOperation", typeof(AmlOperation))]
        [XmlElement(nameof(ConversionGroup), typeof(ConversionGroup))]
        [XmlElement(nameof(ConversionGroupRef), typeof(ConversionGroupRef))]
        [XmlElement(nameof(ConvertDiagram), typeof(ConvertDiagram))]
        [XmlElement(nameof(ConvertItem), typeof(ConvertItem))]
        [XmlElement(nameof(ConvertShape), typeof(ConvertShape))]
        [XmlElement(nameof(ConvertUser), typeof(ConvertUser))]
        [XmlElement(nameof(SelectUser), typeof(SelectUser))]
        [XmlElement(nameof(ConvertUserGroup), typeof(ConvertUserGroup))]
        [XmlElement(nameof(SelectUserGroup), typeof(SelectUserGroup))]
        [XmlElement(nameof(CustomSearch), typeof(CustomSearch))]
        [XmlElement("CustomStorageOperation", typeof(CustomOperation))]
        [XmlElement(nameof(DropDiagram), typeof(DropDiagram))]
        [XmlElement(nameof(DropFolder), typeof(DropFolder))]
        [XmlElement(nameof(DropItem), typeof(DropItem))]
        [XmlElement(nameof(DropLane), typeof(DropLane))]
        [XmlElement(nameof(DropShape), typeof(DropShape))]
        [XmlElement(nameof(DropUser), typeof(DropUser))]
        [XmlElement("CreateDiagram", typeof(EnsureDiagram))]
        [XmlElement("CreateItem", typeof(EnsureItem))]

        [XmlElement(nameof(SelectDiagram), typeof(SelectDiagram))]
        [XmlElement(nameof(SelectItem), typeof(SelectItem))]
        [XmlElement(nameof(SelectWithAttribute), typeof(SelectWithAttribute))]

        [XmlElement(nameof(SelectShape), typeof(SelectShape))]


        [XmlElement(nameof(SelectExternalSystems), typeof(SelectExternalSystems))]
        [XmlElement(nameof(SetObject), typeof(SetObject))]
        [XmlElement(nameof(DropObject), typeof(DropObject))]
        [XmlElement("CreateShape", typeof(EnsureShape))]
        #region additional filesytem stuff
        [XmlElement(nameof(FileSystemDropFolder), typeof(FileSystemDropFolder))]
        [XmlElement(nameof(FileSystemDropFile), typeof(FileSystemDropFile))]
        #endregion
        [XmlElement(nameof(SelectByOriginKey), typeof(SelectByOriginKey))]

        [XmlElement(nameof(ConvertAttribute), typeof(ConvertAttribute))]
        [XmlElement(nameof(DropAttribute), typeof(DropAttribute))]
        [XmlElement(nameof(ExecuteStoredProcedure), typeof(ExecuteStoredProcedure))]
        public Evvitor.Base.Framework.Utilities.SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new Evvitor.Base.Framework.Utilities.SyncableLinkedList<ConverterEntry>();

        /// <summary>
        /// Builds the Id-keyed Entries view over OrderedEntries, which is still empty at this
        /// point; entries are looked up by their Id attribute.
        /// </summary>
        public Converter()
        {
            this._entries = this.OrderedEntries.CreateDictionary(e => e.Id);
        }

        #region Entries

        private ReadOnlyDictionary<string, ConverterEntry> _entries;

        [XmlIgnore]
        public ReadOnlyDictionary<string, ConverterEntry> Entries { get { return _entries; } }

        #endregion

        #endregion


        #region IApplicationObject Members

        private ApplicationLayerStorage _storage;

        [XmlIgnore]
        public ApplicationLayerStorage Storage
        {
            get
            {
                return this._storage;
            }
            // Passes the storage to each direct child entry that is an IApplicationObject; entries
            // added after this assignment are not reached by it.
            set
            {
                this._storage = value;
                foreach (var child in Enumerable.OfType<IApplicationObject>(this.OrderedEntries))
                {
                    child.Storage = value;
                }
            }
        }

        #endregion

        #region Methods
        /// <summary>
        /// Tracked run: ids of finished entries are kept in a stored DoneUpdateIds object under
        /// updateIdKey, and entries already listed there are skipped.
        /// </summary>
        public bool Run(IStorage storage, string updateIdKey, bool commitOnEachStep = false)
        {
            return this.Run(storage, new ConverterOptions(storage.GetEventLog()), true, updateIdKey, commitOnEachStep);
        }

        /// <summary>
        /// Runs every entry without progress tracking, logging to the storage's event log.
        /// </summary>
        public bool Run(IStorage storage, bool commitOnEachStep = false)
        {
            return this.Run(storage, new ConverterOptions(storage.GetEventLog()), false, null, commitOnEachStep);
        }

        /// <summary>
        /// Overload used when this converter runs as an entry itself: one transaction for all
        /// entries and no tracking.
        /// </summary>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            return this.Run(storage, options, false);
        }

        /// <summary>
        /// Runs every top-level entry on the single entity inside one transaction on the entity's
        /// storage; entry results are ignored and the method returns true once the commit is
        /// reached.
        /// </summary>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), nameof(Run));
            }

            using (var transaction = new TransactionScope(entity.Storage))
            {
                foreach (var entry in this.OrderedEntries)
                {
                    entry.Run(entity, options);
                }
                transaction.Commit();
            }

            return true;
        }


        /// <summary>
        /// Uses the first entity's storage for both the transaction and the event log, so all
        /// entities are expected to live in that storage; an empty selection returns false before
        /// anything runs.
        /// </summary>
        public bool Run(IEnumerable<IEntity> selection)
        {
            if (selection.IsEmpty())
            {
                return false;
            }

            var storage = selection.First().Storage;
            using (var transaction = new TransactionScope(storage))
            {
                this.Run(selection, new ConverterOptions(storage.GetEventLog()));
                transaction.Commit();
            }

            return true;
        }

        /// <summary>
        /// Each entry receives the whole collection; unless an entry overrides it, ConverterEntry
        /// runs the collection entity by entity.
        /// </summary>
        public override bool Run(IEnumerable<IEntity> entities, ConverterOptions options)
        {
            if (entities == null)
            {
                throw new ParameterException(nameof(entities), nameof(Run));
            }


            if (entities.IsEmpty())
            {
                return false;
            }

            using (var transaction = new TransactionScope(entities.First().Storage))
            {
                foreach (var entry in this.OrderedEntries)
                {
                    entry.Run(entities, options);
                }
                transaction.Commit();
            }

            return true;
        }

        private bool Run(IStorage storage, ConverterOptions options, bool checkUpdateId, string updateIdKey = null,
            bool commitOnEachStep = false)
        {
            if (storage == null)
            {
                throw new ParameterException(nameof(storage), nameof(Run));
            }

            // Loaded only when tracking; a missing stored object starts an empty list, so the
            // first tracked run executes every entry.
            var doneUpdateIds = checkUpdateId
                ? storage.GetObject<DoneUpdateIds>(updateIdKey) ?? new DoneUpdateIds()
                : null;

            // With tracking off the filter passes every entry.
            var orderedEntries = this.OrderedEntries.Where(x => !checkUpdateId || !doneUpdateIds.Contains(x.Id));

            // Per-step mode commits each entry in its own transaction and stores the done list
            // right after, so if a later entry throws, earlier entries stay committed and recorded
            // and a rerun with the same key resumes at the failing entry.
            if (commitOnEachStep)
            {
                foreach (var entry in orderedEntries)
                {
                    using (var transaction = new TransactionScope(storage))
                    using (new MonitoringScope($"Converter : {entry.Id}"))
                    {
                        entry.Run(storage, options);
                        // Ids are recorded whatever the entry returns, so an entry that selected
                        // nothing still counts as done.
                        doneUpdateIds?.Add(entry.Id);
                        transaction.Commit();
                        if (checkUpdateId)
                        {
                            storage.SetObject(updateIdKey, doneUpdateIds);
                        }
                    }
                }
            }
            else
            {
                // Batch mode: one transaction for all entries, and the done list is stored only
                // after that commit, so an exception in any entry leaves the stored list
                // unchanged.
                using (var transaction = new TransactionScope(storage))
                {
                    foreach (var entry in orderedEntries)
                    {

                        using (new MonitoringScope($"Converter : {entry.Id}"))
                        {
                            entry.Run(storage, options);
                            doneUpdateIds?.Add(entry.Id);
                        }

                    }

                    transaction.Commit();
                    if (checkUpdateId)
                    {
                        storage.SetObject(updateIdKey, doneUpdateIds);
                    }
                }
            }
            return true;
        }

        #endregion
    }

    /// <summary>
    /// Base of every step in the tree; Id serves as the log label, the key of Converter.Entries and
    /// the marker stored in the done-update list.
    /// </summary>
    public abstract class ConverterEntry
    {
        [XmlAttribute]
        public string Id { get; set; }

        public abstract bool Run(IStorage storage, ConverterOptions options);

        /// <summary>
        /// Default collection run calls the entity overload for every entity, never stopping early,
        /// and returns true if any call did.
        /// </summary>
        public virtual bool Run(IEnumerable<IEntity> entities, ConverterOptions options)
        {
            var successfull = false;
            foreach (var entity in entities)
            {
                if (Run(entity, options))
                {
                    successfull = true;
                }
            }

            return successfull;
        }

        public abstract bool Run(IEntity entity, ConverterOptions options);
    }

    /// <summary>
    /// Base for custom operations tied to a whole storage: the entity-level Run is sealed to throw
    /// NotSupportedException, so these operations can only be run through a storage.
    /// </summary>
    public abstract class CustomStorageOperationBase : CustomOperationBase
    {
        public sealed override bool Run(IEntity entity, ConverterOptions options)
        {
            throw new NotSupportedException($"This operation is only supported on storage (root) level.");
        }
    }

    #endregion
}
