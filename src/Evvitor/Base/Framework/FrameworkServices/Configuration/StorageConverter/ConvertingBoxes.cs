/*
 * Retypes items and shapes during storage conversion. Each Run overload gathers candidates, either
 * around a given entity or from the whole storage, filters them against From and hands each to
 * PerformConversion. PerformConversion runs the nested OrderedEntries on that entity, and Mode
 * decides whether Type is set before them, after them, only if any reported a change, or only if
 * none did. ConvertShape adds For and In filters and can look its target type up from the method
 * when To is null. A Run returns true when at least one entity was retyped.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.CommonUtility;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility;
using System.ComponentModel;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
#pragma warning disable 1591

    public class ConvertItem : ConverterEntry, IConverterBox
    {

        [XmlAttribute] public string From { get; set; }

        /// <summary>
        /// With XmlSerializer, DefaultValue means the attribute is omitted when it equals
        /// RunBeforeNestedOperations; the initializer gives the same value when the attribute is
        /// absent, so the two must stay in step.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(ConversionMode.RunBeforeNestedOperations)]
        public ConversionMode Mode { get; set; } = ConversionMode.RunBeforeNestedOperations;

        [XmlAttribute] public string To { get; set; }

        /// <summary>
        /// Each XML element name picks the concrete ConverterEntry type; entries keep document
        /// order, and PerformConversion runs them in that order against every converted item.
        /// </summary>
        [XmlElement("AmlEntityOperation", typeof(AmlOperation))]
        [XmlElement(nameof(ConversionGroup), typeof(ConversionGroup))]
        [XmlElement(nameof(ConvertAttribute), typeof(ConvertAttribute))]
        [XmlElement(nameof(ConvertDiagram), typeof(ConvertDiagram))]
        [XmlElement(nameof(ConvertShape), typeof(ConvertShape))]
        [XmlElement(nameof(EnsureDiagram), typeof(EnsureDiagram))]
        [XmlElement("CustomEntityOperation", typeof(CustomOperation))]
        [XmlElement(nameof(DropAttribute), typeof(DropAttribute))]
        [XmlElement(nameof(DropDiagram), typeof(DropDiagram))]
        [XmlElement(nameof(DropShape), typeof(DropShape))]
        [XmlElement(nameof(SelectDiagram), typeof(SelectDiagram))]
        [XmlElement(nameof(SelectShape), typeof(SelectShape))]
        [XmlElement(nameof(SetAttributeValue), typeof(SetAttributeValue))]
        [XmlElement(nameof(SelectRelated), typeof(SelectRelated))]
        [XmlElement(nameof(EnsureShape), typeof(EnsureShape))]
        public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();

        /// <summary>
        /// Candidates are the item itself, a shape's item, a diagram's linked items or a folder's
        /// child items; any other entity yields none, so the method returns false.
        /// </summary>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            IEnumerable<IItem> entities = Enumerable.Empty<IItem>();
            IItem item;
            IShape shape;
            IDiagram diagram;
            IFolder folder;
            if ((item = entity as IItem) != null) entities = item.YieldThis();
            else if ((shape = entity as IShape) != null) entities = shape.Item.YieldThis();
            else if ((diagram = entity as IDiagram) != null) entities = diagram.GetLinkedItems();
            else if ((folder = entity as IFolder) != null) entities = folder.GetChildItems();
            // A null Type compares as the empty string, so a From of "" matches untyped items and
            // a null From matches nothing. The query is deferred, so IsEmpty, Count and the loop
            // each re-evaluate it.
            var ents = entities.Where(x => (x?.Type ?? string.Empty) == From);
            if (ents.IsEmpty()) return false;
            // Logged only for entries with an Id; the count is taken before any retyping.
            if (!string.IsNullOrWhiteSpace(Id)) options?.EventLog?.LogInformation(0, "{Name} {Count}: {Id}", nameof(ConvertItem), ents.Count(), Id);
            var changedAnyEntity = false;
            foreach (var ent in ents)
            {
                // One change is enough for a true result, but the loop still processes every
                // matching item.
                if (PerformConversion(ent, options)) changedAnyEntity = true;
            }
            return changedAnyEntity;
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // The storage runs the type query for items; a null From passes a null filter, and
            // results that are not IItem reach PerformConversion as null and count as unchanged.
            IEnumerable<IEntity> entities = storage.FindEntities(new[] { typeof(IItem) }, null, From?.YieldThis());
            if (entities.IsEmpty()) return false;
            if (!string.IsNullOrWhiteSpace(Id)) options?.EventLog?.LogInformation(0, "{Name} {Count}: {Id}", nameof(ConvertItem), entities.Count(), Id);
            var changedAnyEntity = false;
            foreach (var ent in entities)
            {
                if (PerformConversion(ent as IItem, options)) changedAnyEntity = true;
            }
            return changedAnyEntity;
        }

        /// <summary>
        /// Example: with Mode RequireNestedOperationResults and two nested entries returning false
        /// then true, anyChild is true, Type becomes To and the result is true. With
        /// NoneNestedOperationResults and no nested entries, anyChild stays false, so the item is
        /// retyped too. Nested results alone never make the return value true.
        /// </summary>
        private bool PerformConversion(IItem entity, ConverterOptions options)
        {
            if (entity == null) return false;
            var changedThisEntity = false;
            //Always convert?
            if (Mode == ConversionMode.RunBeforeNestedOperations)
            {
                // In this mode the nested entries see the item already carrying the To type, and
                // their results do not affect the return value.
                entity.Type = To;
                changedThisEntity = true;
            }
            //Any child changes can convert this entity?
            var anyChild = false;
            // All nested entries run even after one reports a change, so each can act on the same
            // item.
            foreach (var next in OrderedEntries)
            {
                if (next.Run(entity, options)) anyChild = true;
            }
            if (Mode == ConversionMode.RunAfterNestedOperations
                || Mode == ConversionMode.RequireNestedOperationResults && anyChild
                || Mode == ConversionMode.NoneNestedOperationResults && !anyChild)
            {
                entity.Type = To;
                changedThisEntity = true;
            }
            return changedThisEntity;
        }
    }

    public class ConvertShape : ConverterEntry, IConverterBox
    {

        [XmlAttribute] public string For { get; set; }

        [XmlAttribute] public string From { get; set; }

        [XmlAttribute] public string In { get; set; }

        [XmlAttribute]
        [DefaultValue(ConversionMode.RunBeforeNestedOperations)]
        public ConversionMode Mode { get; set; } = ConversionMode.RunBeforeNestedOperations;

        [XmlAttribute] public string To { get; set; }

        [XmlElement("AmlEntityOperation", typeof(AmlOperation))]
        [XmlElement(nameof(ConversionGroup), typeof(ConversionGroup))]
        [XmlElement(nameof(ConvertAttribute), typeof(ConvertAttribute))]
        [XmlElement(nameof(ConvertDiagram), typeof(ConvertDiagram))]
        [XmlElement(nameof(ConvertItem), typeof(ConvertItem))]
        [XmlElement("CustomEntityOperation", typeof(CustomOperation))]
        [XmlElement(nameof(DropAttribute), typeof(DropAttribute))]
        [XmlElement(nameof(DropDiagram), typeof(DropDiagram))]
        [XmlElement(nameof(DropItem), typeof(DropItem))]
        [XmlElement(nameof(EnsureItem), typeof(EnsureItem))]
        [XmlElement(nameof(SelectDiagram), typeof(SelectDiagram))]
        [XmlElement(nameof(SelectItem), typeof(SelectItem))]
        [XmlElement(nameof(SelectWithAttribute), typeof(SelectWithAttribute))]
        [XmlElement(nameof(SetAttributeValue), typeof(SetAttributeValue))]
        [XmlElement(nameof(ConvertDisplayedAttribute), typeof(ConvertDisplayedAttribute))]
        [XmlElement(nameof(DropAttributeDisplay), typeof(DropAttributeDisplay))]
        [XmlElement(nameof(SelectRelated), typeof(SelectRelated))]
        public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();

        /// <summary>
        /// Candidates are an item's shapes, the shape itself or a diagram's shapes; folders and
        /// other entities give none. ApplyFilter returns a list, so the filter runs only once.
        /// </summary>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            var entities = Enumerable.Empty<IShape>();
            IItem item;
            IShape shape;
            IDiagram diagram;
            if ((item = entity as IItem) != null) entities = item.GetShapes();
            else if ((shape = entity as IShape) != null) entities = shape.YieldThis();
            else if ((diagram = entity as IDiagram) != null) entities = diagram.GetShapes();
            var ents = ApplyFilter(entities);
            if (ents.IsEmpty()) return false;
            if (!string.IsNullOrWhiteSpace(Id)) options?.EventLog?.LogInformation(0, "{Name} {Count}: {Id}", nameof(ConvertShape), ents.Count, Id);
            var changedAnyEntity = false;
            foreach (var ent in ents)
            {
                if (PerformConversion(ent, options)) changedAnyEntity = true;
            }
            return changedAnyEntity;
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // Storage results still pass through ApplyFilter, so the custom type, For and In rules
            // apply here as well.
            IEnumerable<IEntity> entities = storage.FindEntities(new[] { typeof(IShape) }, null, From?.YieldThis().ToArray());
            var ents = ApplyFilter(entities);
            if (ents.IsEmpty()) return false;
            if (!string.IsNullOrWhiteSpace(Id)) options?.EventLog?.LogInformation(0, "{Name} {Count}: {Id}", nameof(ConvertShape), ents.Count, Id);
            var changedAnyEntity = false;
            foreach (var ent in ents)
            {
                if (PerformConversion(ent, options)) changedAnyEntity = true;
            }
            return changedAnyEntity;
        }

        /// <summary>
        /// A shape is kept when its Type equals From or, failing that, when its non-blank custom
        /// type equals From. For and In filter only when they are set and the shape has an item or
        /// diagram: with For "X", a shape without an item is kept.
        /// </summary>
        private List<IShape> ApplyFilter(IEnumerable<IEntity> entities)
        {
            var ents = new List<IShape>();
            //Select based on filter
            foreach (var ent in entities)
            {
                var shape = ent as IShape;
                if (shape == null) continue;
                if ((shape.Type ?? string.Empty) != From)
                {
                    var customType = shape.GetCustomType();
                    if (string.IsNullOrWhiteSpace(customType) || customType != From) continue;
                }
                if (For != null && shape.Item != null)
                {
                    if ((shape.Item.Type ?? string.Empty) != For)
                        continue;
                }
                if (In != null && shape.Diagram != null)
                {
                    if ((shape.Diagram.Type ?? string.Empty) != In)
                        continue;
                }
                ents.Add(shape);
            }
            return ents;
        }

        private bool PerformConversion(IShape entity, ConverterOptions options)
        {
            if (entity == null) return false;
            var changedThisEntity = false;
            //Find target type if needed
            var tgt = To ?? entity.Storage?.GetFromApplicationLayerStorage<IMethod>(als => als.Context.Method)?.FindShapeType(entity.Item, entity.Diagram)?.Name;
            // With no target resolved, the shape is left alone and its nested entries are not run.
            if (tgt == null) return false;
            //Always convert?
            if (Mode == ConversionMode.RunBeforeNestedOperations)
            {
                entity.Type = tgt;
                changedThisEntity = true;
            }
            //Any child changes can convert this entity?
            var anyChild = false;
            foreach (var next in OrderedEntries)
            {
                if (next.Run(entity, options)) anyChild = true;
            }
            // Same Mode rules as in ConvertItem, with the resolved target in place of To.
            if (Mode == ConversionMode.RunAfterNestedOperations
                || Mode == ConversionMode.RequireNestedOperationResults && anyChild
                || Mode == ConversionMode.NoneNestedOperationResults && !anyChild)
            {
                entity.Type = tgt;
                changedThisEntity = true;
            }
            return changedThisEntity;
        }
    }
#pragma warning restore 1591
}
