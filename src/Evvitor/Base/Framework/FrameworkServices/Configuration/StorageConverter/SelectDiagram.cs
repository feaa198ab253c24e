/*
 * Selects diagrams reachable from a context, filters them by type and attribute value, and runs
 * nested converter steps on each match. An item yields its linked diagrams, a shape its diagram, a
 * diagram itself and a folder its child diagrams. At storage level, diagrams are found by a
 * storage search and passed to the collection overload. Both the single-entity and collection
 * paths log the match count and hand the list to `Evaluate`, which reports progress and aggregates
 * the nested results.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    public class SelectDiagram : ProgressLogConverterEntry, IConverterBox
    {
        /// <summary>
        /// When null, no attribute filter is applied at all.
        /// </summary>
        [XmlAttribute]
        public string AttributeType { get; set; }

        /// <summary>
        /// Null selects diagrams lacking the attribute. "[CONTEXT]" (only in the single-entity
        /// overload) compares against the context's own values per culture. Any other text must
        /// equal a value formatted with "{0}".
        /// </summary>
        [XmlAttribute]
        public string AttributeValue { get; set; }

        [XmlAttribute]
        public string Type { get; set; }

        [XmlElement("AmlEntityOperation", typeof(AmlOperation))]
        [XmlElement("ConversionGroup", typeof(ConversionGroup))]
        [XmlElement("ConvertAttribute", typeof(ConvertAttribute))]
        [XmlElement("ConvertDiagram", typeof(ConvertDiagram))]
        [XmlElement("ConvertItem", typeof(ConvertItem))]
        [XmlElement("ConvertShape", typeof(ConvertShape))]
        [XmlElement("EnsureItem", typeof(EnsureItem))]
        [XmlElement("CustomEntityOperation", typeof(CustomOperation))]
        [XmlElement("DropAttribute", typeof(DropAttribute))]
        [XmlElement("DropDiagram", typeof(DropDiagram))]
        [XmlElement("DropItem", typeof(DropItem))]
        [XmlElement("DropLane", typeof(DropLane))]
        [XmlElement("DropShape", typeof(DropShape))]
        [XmlElement("SelectDiagram", typeof(SelectDiagram))]
        [XmlElement("SelectItem", typeof(SelectItem))]
        [XmlElement("SelectWithAttribute", typeof(SelectWithAttribute))]
        [XmlElement("SelectShape", typeof(SelectShape))]
        [XmlElement("SetAttributeValue", typeof(SetAttributeValue))]
        [XmlElement("EnsureShape", typeof(EnsureShape))]
        public SyncableLinkedList<ConverterEntry> OrderedEntries { get; } = new SyncableLinkedList<ConverterEntry>();

        public override bool Run(IEntity context, ConverterOptions options)
        {
            // Context kinds other than item, shape, diagram or folder leave the selection empty,
            // so `Run` returns false.
            IEnumerable<IDiagram> selection = Enumerable.Empty<IDiagram>();
            if (context is IItem items)
            {
                selection = items.GetLinkedDiagrams();
            }
            else if (context is IShape shape)
            {
                selection = shape.Diagram.YieldThis();
            }
            else if (context is IDiagram diagram)
            {
                selection = diagram.YieldThis();
            }
            else if (context is IFolder folder)
            {
                selection = folder.GetChildDiagrams();
            }

            //
            // Compare attribute locales with other locales for this entity
            //
            Dictionary<int, string> compAttrDict = null;
            // In "[CONTEXT]" mode, a diagram matches when, for some culture, its value string
            // equals the context's value in that culture. It also matches when neither has any
            // value. Example: context "A" in LCID 1033 matches a diagram with "A" in 1033, but not
            // one with "A" only in 1031.
            if ((AttributeValue != null) && (AttributeType != null) && (AttributeValue == "[CONTEXT]"))
            {
                compAttrDict = new Dictionary<int, string>();
                foreach (IAttribute attribute in context.GetAttributes(this.AttributeType.YieldThis()))
                {
                    // Null context values are stored as "", matching `string.Format` of a null
                    // diagram value.
                    compAttrDict[attribute.Culture.LCID] = string.Format("{0}", attribute.Value ?? string.Empty);
                }
            }

            //
            // bring ites with matching attributes + values into the selction
            //
            var list = selection
                .Where(entity => Type == null || (entity.Type ?? string.Empty) == Type)
                .Select(entity => new { entity, attributes = entity.GetAttributes(this.AttributeType.YieldThis()) })
                .Where(a => (AttributeType == null) || ((compAttrDict == null) && (a.attributes != null) && ((AttributeValue == null && a.attributes.IsEmpty()) || (AttributeValue != null && a.attributes.Any(y => AttributeValue.Equals(string.Format("{0}", y.Value)))))) || ((compAttrDict != null) && ((a.attributes != null) && ((compAttrDict.Count == 0 && a.attributes.IsEmpty()) || (a.attributes.Any(y => compAttrDict.ContainsKey(y.Culture.LCID) && compAttrDict[y.Culture.LCID].Equals(string.Format("{0}", y.Value))))))))
                .Select(a => a.entity)
                .ToList();

            

            // No match means the nested steps never run and the step reports false.
            if (list.Count == 0)
                return false;

            // Logging happens only when the entry has a non-blank `Id` and options are given.
            if (!string.IsNullOrWhiteSpace(Id) && options != null)
                options.EventLog?.LogInformation(0, "{Name} {Count}: {Id}", nameof(SelectDiagram), list.Count, Id);

            return this.Evaluate(list, options);
        }

        public override bool Run(IStorage context, ConverterOptions options)
        {
            IStorage storage = context;
            Type[] entityTypes = { typeof(IDiagram) };
            string configType = this.Type;
            // A null `Type` means no type filter in the search.
            IEnumerable<string> itemTypes = configType == null ? null : configType.YieldThis();

            var entities = storage.FindEntities(
                entityTypeFilter: entityTypes,
                itemKindFilter: null,
                typeStringFilter: itemTypes,
                attributeTypeStringFilter: null,
                cultureFilter: null,
                searchPattern: null,
                paging: null,
                contextToken: null,
                prependWildcard: null,
                lastVersionStrategy: LastVersionStrategy.DetectFromRole,
                permissionType: PermissionType.None
                ).OfType<IDiagram>();

            // Found diagrams go through the collection overload, which reapplies the type and
            // attribute filters.
            return Run(entities, options);
        }

        public override bool Run(IEnumerable<IEntity> entities, ConverterOptions options)
        {
            // Unlike the single-entity overload, `Type` is compared ordinally against the raw
            // type, so "" does not match a diagram whose type is null. `Distinct` drops diagrams
            // reached through several entities.
            IEnumerable<IDiagram> selectedDiagrams = entities
                .SelectMany(e => e is IItem items
                        ? items.GetLinkedDiagrams()
                        : e is IShape shape
                            ? shape.Diagram.YieldThis()
                            : e is IDiagram diagram
                                ? diagram.YieldThis()
                                : e is IFolder folder
                                    ? folder.GetChildDiagrams()
                                    : Enumerable.Empty<IDiagram>()
                ).Where(d => Type == null || Type.Equals(d.Type, StringComparison.Ordinal))
                .Distinct();

            // No "[CONTEXT]" handling here: that text is matched literally like any other
            // `AttributeValue`.
            var list = selectedDiagrams
                .Select(entity => new { entity, attributes = entity.GetAttributes(this.AttributeType.YieldThis()) })
                .Where(a => AttributeType == null || (a.attributes != null && ((AttributeValue == null && a.attributes.IsEmpty()) || (AttributeValue != null && a.attributes.Any(y => AttributeValue.Equals(string.Format("{0}", y.Value)))))))
                .Select(a => a.entity)
                .ToList();

            if (list.Count == 0)
                return false;

            if (!string.IsNullOrWhiteSpace(Id) && options != null)
                options.EventLog?.LogInformation(0, "{Name} {Count}: {Id}", nameof(SelectDiagram), list.Count, Id);

            return this.Evaluate(list, options);
        }

        /// <summary>
        /// Returns true when no nested steps exist and the selection is non-empty; otherwise true
        /// if any step succeeded on any diagram.
        /// </summary>
        private bool Evaluate(List<IDiagram> selection, ConverterOptions options)
        {
            if (this.OrderedEntries.IsEmpty())
                return selection.Count > 0;

            bool flag = false;
            int j = 1;
            foreach (IDiagram diagram in selection)
            {
                // The progress counter is 1-based: three diagrams report 1/3, 2/3, 3/3.
                base.NotifyProgress(options, j++, selection.Count, diagram.TryGetDebuggingName(true));
                foreach (ConverterEntry converter in this.OrderedEntries)
                {
                    // Every step runs on every diagram; an earlier success does not stop later
                    // steps.
                    if (converter.Run(diagram, options))
                    {
                        flag = true;
                    }
                }
            }
            return flag;
        }
    }
}
