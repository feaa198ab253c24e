/*
 * Helpers that support StorageUtility, plus a few standalone types. The code compares
 * multi-selection attribute values, strips HTML data attributes from a node tree, copies read-only
 * context attributes down through linked diagrams, turns HTML into plain text, and repeatedly
 * heals swim lane shapes into storable instances for every mapping entry. Alongside these sit a
 * symbol filter that matches by custom or shape type, an ordering and equality comparer for
 * type/culture tuples, and enumeration wrappers over component-model collections. The only state
 * kept at class level is the set of preserved entity strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using HtmlAgilityPack;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.Method;
using AttributeCollection = System.ComponentModel.AttributeCollection;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public static partial class StorageUtility
    {
        /// <summary>
        /// Checks if the content of the both attributes are equals. Supported selectable value types are strings and objects that implement the interface <see cref="ISelectableValue"/>.
        /// </summary>
        /// <param name="attributeValue1">Object of type <see cref="string"/> or <see cref="ISelectableValue"/></param>
        /// <param name="attributeValue2">Object of type <see cref="string"/> or <see cref="ISelectableValue"/></param>
        /// <returns>True if the content is the same, otherwise false.</returns>
        #region /// @MultiSelectionValueEquals ///
        private static bool MultiSelectionValueEquals(object attributeValue1, object attributeValue2)
        {
            // Determine if the objects are strings or ISelectableValue types
            var stringList1 = attributeValue1 as IEnumerable<string>;
            // A lone string is not an IEnumerable<string>, so only sequences pass the first cast;
            // otherwise the value is tried as a sequence of selectable values and reduced to their
            // names.
            if (stringList1 == null)
            {
                var selectableValueList1 = attributeValue1 as IEnumerable<ISelectableValue>;
                if (selectableValueList1 != null)
                {
                    // The projection is lazy, so the Name properties are only read when
                    // SequenceEqual enumerates the list.
                    stringList1 = selectableValueList1.Select(x => x.Name);
                }
            }

            var stringList2 = attributeValue2 as IEnumerable<string>;
            if (stringList2 == null)
            {
                var selectableValueList2 = attributeValue2 as IEnumerable<ISelectableValue>;
                if (selectableValueList2 != null)
                {
                    stringList2 = selectableValueList2.Select(x => x.Name);
                }
            }

            // Check casting from objects to string was successful
            if (stringList1 == null && stringList2 == null)
            {
                // Reached when neither value is a sequence of strings or selectable values, for
                // example when both are null; such pairs count as equal without looking at their
                // content.
                return true;
            }
            else if (stringList1 == null && stringList2 != null ||
                stringList1 != null && stringList2 == null)
            {
                // Exactly one side could be turned into names, so the values cannot match.
                return false;
            }

            // Order and duplicates matter here: ["A","B"] against ["B","A"] yields false, and
            // ["A"] against ["A","A"] also yields false.
            return stringList1.SequenceEqual(stringList2);
        }
        #endregion

        #region /// @RemoveDataAttributesFromChildNodes ///
        /// <summary>
        /// Walks the node tree depth-first and deletes every attribute whose name contains "data-"
        /// anywhere, so "x-data-id" is removed as well as "data-id".
        /// </summary>
        private static void RemoveDataAttributesFromChildNodes(HtmlNodeCollection childNodes)
        {
            if (childNodes.IsNotEmpty())
            {
                var nodes = childNodes.Where(x => x.Attributes.Any(u => u.Name.Contains("data-")));
                if (nodes.IsNotEmpty())
                {
                    // ToList copies the matching attributes first, so removing them does not
                    // modify an attribute collection while it is being enumerated.
                    foreach (var dataAttributeWithinChildNodes in nodes.SelectMany(x => x.Attributes.Where(u => u.Name.Contains("data-"))).ToList())
                    {
                        dataAttributeWithinChildNodes.Remove();
                    }
                }

                // Recursion runs for every child, including children that had no data attributes,
                // so deeper descendants are still cleaned.
                foreach (var childNode in childNodes)
                {
                    RemoveDataAttributesFromChildNodes(childNode.ChildNodes);
                }
            }
        }
        #endregion

        /// <summary>
        /// Both context values are read once from this diagram and written to the item of each
        /// structure-building shape and to every diagram linked from that item. With both copy
        /// flags false nothing is written and no recursion happens.
        /// </summary>
        private static void SetReadOnlyAttributesToChildDiagrams(
            IDiagram diagram, bool copyReadOnlyContextValue = false, bool copyReadOnlyCollectionContextValue = false, bool recursive = true)
        {
            // During recursion these values are read again from the linked diagram, which has just
            // received the copied value, so the starting diagram's values flow down the whole
            // chain.
            var readOnly = GetAttributeValue<ReadOnlyContext>(diagram, "application/x-attribute.readonly-context", CultureInfo.InvariantCulture);
            var readOnlyCollection = GetAttributeValue<ReadOnlyCollectionContext>(diagram, "application/x-attribute.readonly-collection-context", CultureInfo.InvariantCulture);
            foreach (var shape in diagram.GetShapes())
            {
                if (shape.IsStructureBuilding())
                {
                    var item = shape.Item;

                    if (copyReadOnlyContextValue)
                    {
                        SetAttributeValue(item, "application/x-attribute.readonly-context", readOnly);
                    }

                    if (copyReadOnlyCollectionContextValue)
                    {
                        SetAttributeValue(item, "application/x-attribute.readonly-collection-context", readOnlyCollection);
                    }

                    var linkedDiagrams = item.GetLinkedDiagrams();

                    foreach (var linkedDiagram in linkedDiagrams)
                    {
                        if (copyReadOnlyContextValue)
                        {
                            SetAttributeValue(linkedDiagram, "application/x-attribute.readonly-context", readOnly);
                        }

                        if (copyReadOnlyCollectionContextValue)
                        {
                            SetAttributeValue(linkedDiagram, "application/x-attribute.readonly-collection-context", readOnlyCollection);
                        }

                        // The non-short-circuit | gives the same result as || for two bools here;
                        // recursion needs at least one copy flag.
                        if (recursive && (copyReadOnlyContextValue | copyReadOnlyCollectionContextValue))
                        {
                            SetReadOnlyAttributesToChildDiagrams(linkedDiagram, copyReadOnlyContextValue, copyReadOnlyCollectionContextValue, recursive);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds the entity names for &amp;, &lt;, &gt;, and " together with their numeric code
        /// points from HtmlEntity.EntityValue written as decimal strings, so both the named form
        /// (&amp;amp;) and the numeric form (&amp;#38;) can be looked up.
        /// </summary>
        private static HashSet<string> _keepEncodedCharacters = new HashSet<string>
        {
            "amp",
            "lt",
            "gt",
            "quot",
            HtmlEntity.EntityValue["amp"].ToString(),
            HtmlEntity.EntityValue["lt"].ToString(),
            HtmlEntity.EntityValue["gt"].ToString(),
            HtmlEntity.EntityValue["quot"].ToString()
        };

        #region internal

        /// <summary>
        /// A shape with no diagram returns false, as does a shape placed on an association diagram.
        /// </summary>
        internal static bool IsOnRegularDiagram(IShape s) =>
            s.Diagram != null && !AssociationDiagramExtensions.IsAssociationDiagram(s.Diagram);

        /// <summary>
        /// Converts HTML into plain text by walking the HtmlAgilityPack node tree depth-first.
        /// Convert loads from a file path and ConvertHtml from a string; both pass the document
        /// node to ConvertTo, which recurses through ConvertContentTo.
        /// </summary>
        private class HtmlToText
        {
            public string Convert(string path)
            {
                HtmlDocument doc = new HtmlDocument();
                doc.Load(path);

                using (StringWriter sw = new StringWriter())
                {
                    ConvertTo(doc.DocumentNode, sw);
                    sw.Flush();

                    return sw.ToString();
                }
            }

            public string ConvertHtml(string html)
            {
                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(html);

                using (StringWriter sw = new StringWriter())
                {
                    ConvertTo(doc.DocumentNode, sw);
                    sw.Flush();

                    return sw.ToString();
                }
            }

            public void ConvertTo(HtmlNode node, TextWriter outText)
            {
                var nodeType = node.NodeType;
                switch (nodeType)
                {
                    case HtmlNodeType.Document:
                        ConvertContentTo(node, outText);
                        break;
                    case HtmlNodeType.Text:
                        // Text inside script or style elements is dropped, which keeps code and
                        // CSS out of the output.
                        var parentName = node.ParentNode.Name;
                        if ((parentName != "script") && (parentName != "style"))
                        {
                            var html = ((HtmlTextNode)node).Text;
                            // Text that is only whitespace is skipped, and entities are decoded
                            // before writing, so "a &amp; b" is written as "a & b".
                            if (!HtmlNode.IsOverlappedClosingElement(html) && html.Trim().Length > 0)
                            {
                                outText.Write(HtmlEntity.DeEntitize(html));
                            }
                        }
                        break;
                    // Only p has special handling. Other elements such as br or div add no
                    // separator, and comment nodes fall through the switch and write nothing.
                    case HtmlNodeType.Element:
                        switch (node.Name)
                        {
                            // The line break is written before the paragraph's content, so
                            // "<p>a</p><p>b</p>" becomes "\r\na\r\nb".
                            case "p":
                                // treat paragraphs as crlf
                                outText.Write("\r\n");
                                break;
                        }
                        if (node.HasChildNodes)
                        {
                            ConvertContentTo(node, outText);
                        }
                        break;
                }
            }

            private void ConvertContentTo(HtmlNode node, TextWriter outText)
            {
                foreach (HtmlNode subnode in node.ChildNodes)
                {
                    ConvertTo(subnode, outText);
                }
            }
        }

        #endregion /// @HtmlToText ///

        /// <summary>
        /// Provides instances that implement the feature interface <see cref="IStorable"/>.
        /// </summary>
        /// <param name="diagram">The diagram whose shapes shall be converted to storable instances.</param>
        /// <param name="storage">The storage that shall be taken into account.</param>
        /// <param name="itemConnectionMapping">The mapping whose entries are used one after another to heal the swim lanes.</param>
        /// <param name="ignoredItemTypes">A collection of <see cref="ITypeNode"/> names that shall be ignored.</param>
        /// <param name="useFallback">True if the swim lanes that could not be healed shall be healed again in fallback mode.</param>
        public static IEnumerable<IStorable> TransformAndHealShapesToStorable(
            this IDiagram diagram,
            IStorage storage,
            Dictionary<string, string> itemConnectionMapping,
            IEnumerable<string> ignoredItemTypes,
            bool useFallback)
        {
            // The candidate swim lanes are the structure-building shapes whose item passes
            // IsObjectItem. The list is fixed before any healing starts.
            var swimLaneShapes = new List<IShape>(diagram.GetShapes().Where(
                x => IsObjectItem(x.Item) &&
                x.IsStructureBuilding()));
            // Each mapping entry is handled on its own. Because the method uses yield, healing
            // only runs as the caller enumerates the result.
            foreach (var element in itemConnectionMapping)
            {
                var workedShapes = new List<IShape>();
                var lastShapesCount = 0;
                var workedShapesCount = 0;
                // Passes repeat while the number of lanes healed changes from one pass to the next
                // and some lane has never healed. For example, if pass 1 heals 2 of 5 lanes, pass
                // 2 heals 3 and pass 3 heals 3 again, the loop stops after pass 3.
                do
                {
                    lastShapesCount = workedShapesCount;
                    workedShapesCount = 0;
                    foreach (var swimLaneShape in swimLaneShapes)
                    {
                        bool worked;
                        foreach (var shape in CreateHealedSwimLane(swimLaneShape, storage, element, ignoredItemTypes, out worked))
                        {
                            yield return shape;
                        }

                        if (worked)
                        {
                            workedShapesCount++;
                            // The same lane may heal in several passes, so it is added only once;
                            // the loop condition compares this count with the total number of
                            // lanes.
                            if (!workedShapes.Contains(swimLaneShape)) workedShapes.Add(swimLaneShape);
                        }
                    }

                    // Do it again as long as the number of healed swim lanes changes - maybe there are some missing connections
                } while (lastShapesCount != workedShapesCount && workedShapes.Count < swimLaneShapes.Count);

                // In fallback mode, lanes that never healed and are still structure-building are
                // retried with the extra true argument.
                if (useFallback)
                {
                    // Do it again - maybe there are some missing connections
                    List<IShape> workedAgainShapes;
                    // Stops once a pass heals nothing. For example, with 4 unhealed lanes, if 1
                    // heals then 4 != 3 and the other 3 are retried; if none of those heal, 3 == 3
                    // ends the loop.
                    do
                    {
                        // The candidate list is rebuilt on each pass from lanes not yet in
                        // workedShapes.
                        workedAgainShapes = new List<IShape>(swimLaneShapes.Where(x => !workedShapes.Contains(x) && x.IsStructureBuilding()));
                        foreach (var shape in workedAgainShapes)
                        {
                            bool worked;
                            foreach (var item in CreateHealedSwimLane(shape, storage, element, ignoredItemTypes, out worked, true))
                            {
                                yield return item;
                            }

                            if (worked)
                            {
                                // No duplicate check is needed because the candidates already
                                // exclude lanes in workedShapes.
                                workedShapes.Add(shape);
                            }
                        }
                    } while (workedAgainShapes.Count != swimLaneShapes.Count(x => !workedShapes.Contains(x) && x.IsStructureBuilding()));
                }
            }
        }

        /// <summary>
        /// Callback signature that takes a plugin and its settings string by reference, so the
        /// callee can replace the string; the meaning of the bool result is up to the caller.
        /// </summary>
        public delegate bool SettingsProvider(Plugins.Plugin plugin, ref string settings);
    }

    /// <summary>
    /// Class that checks if a symbol type shall be included or not.
    /// </summary>
    public class SymbolFilter
    {
        /// <summary>
        /// Matches the DefaultValue below, so XmlSerializer leaves out filterMode when it is
        /// Include, and a missing attribute deserializes as Include.
        /// </summary>
        public SymbolFilter()
        {
            FilterMode = FilterModeEnum.Include;
        }

        [XmlAttribute("filterMode")]
        [DefaultValue(FilterModeEnum.Include)]
        public FilterModeEnum FilterMode { get; set; }

        [XmlAttribute("symbolType")]
        public string Type { get; set; }

        /// <summary>
        /// An item matches when any of its shapes matches. Matching never reads FilterMode.
        /// </summary>
        public bool IsMatch(IItem item)
        {
            if (item == null)
            {
                return false;
            }

            foreach (IShape shape in item.GetShapes())
            {
                if (IsMatch(shape))
                {
                    return true;
                }
            }

            return false;
        }

        public bool IsMatch(IShape shape)
        {
            if (shape == null)
            {
                return false;
            }

            // A non-empty custom type takes priority over the shape's own Type, and the result is
            // compared to Type with case-sensitive ordinal string equality.
            var type = ShapeUtility.GetCustomType(shape);
            if (string.IsNullOrEmpty(type))
            {
                type = shape.Type;
            }

            if (type == Type)
            {
                return true;
            }

            return false;
        }

        public enum FilterModeEnum
        {
            Include,
            Exclude
        }
    }

    /// <summary>
    /// Comparer class that sorts <see cref="Tuple{T1, T2}">Tuples</see> that consits of a string (unique item type) and
    /// a <see cref="CultureInfo"/> (localisation context).
    /// </summary>
    public class TypeCultureComparer : IComparer<Tuple<string, CultureInfo>>, IEqualityComparer<Tuple<string, CultureInfo>>
    {
        /// <summary>
        /// Null tuples sort before non-null ones. Type names are compared with the
        /// culture-sensitive String.Compare, and ties are broken by culture, with a null culture
        /// sorting first.
        /// </summary>
        public int Compare(Tuple<string, CultureInfo> x, Tuple<string, CultureInfo> y)
        {
            if (x == null && y == null)
            {
                return 0;
            }

            if (x == null)
            {
                return -1;
            }

            if (y == null)
            {
                return 1;
            }

            var result = String.Compare(x.Item1, y.Item1);

            if (result == 0)
            {
                if (x.Item2 == null && y.Item2 == null)
                {
                    return 0;
                }

                if (x.Item2 == null)
                {
                    return -1;
                }

                if (y.Item2 == null)
                {
                    return 1;
                }

                // The LCID difference gives the order. For example, ("Task", en-US, 1033) against
                // ("Task", de-DE, 1031) returns 2, so en-US sorts after de-DE.
                result = x.Item2.LCID - y.Item2.LCID;
            }

            return result;
        }

        public bool Equals(Tuple<string, CultureInfo> x, Tuple<string, CultureInfo> y)
        {
            // Equality is defined through Compare, so two tuples are equal exactly when they sort
            // to the same position.
            return Compare(x, y) == 0;
        }

        public int GetHashCode(Tuple<string, CultureInfo> obj)
        {
            // A null string or culture contributes 0, and the two parts are combined with XOR.
            return (obj.Item1?.GetHashCode() ?? 0) ^ (obj.Item2?.LCID.GetHashCode() ?? 0);
        }
    }

    /// <summary>
    /// Provides additional functionality for component model features.
    /// </summary>
    public static class TypeDescriptorUtility
    {
        /// <summary>
        /// Provides a <see cref="IEnumerable{T}"/> of the attributes contained in the collection.
        /// </summary>
        /// <param name="attributes">Source <see cref="AttributeCollection"/>.</param>
        public static IEnumerable<Attribute> AsEnumerable(this AttributeCollection attributes)
        {
            // A null collection is treated as empty, so callers can enumerate without checking for
            // null.
            foreach (Attribute attribute in attributes ?? new AttributeCollection())
            {
                yield return attribute;
            }
        }

        public static IEnumerable<PropertyDescriptor> AsEnumerable(this PropertyDescriptorCollection descriptors)
        {
            foreach (var descriptor in descriptors ?? new PropertyDescriptorCollection(null))
            {
                // The as cast yields null for any element that is not a PropertyDescriptor.
                yield return descriptor as PropertyDescriptor;
            }
        }

        public static IEnumerable<TPropertyDescriptor> AsEnumerable<TPropertyDescriptor>(this PropertyDescriptorCollection descriptors)
            where TPropertyDescriptor : PropertyDescriptor
        {
            // The explicit cast in foreach throws InvalidCastException if a descriptor is not of
            // type TPropertyDescriptor.
            foreach (TPropertyDescriptor descriptor in descriptors ?? new PropertyDescriptorCollection(null))
            {
                yield return descriptor;
            }
        }

        /// <summary>
        /// True when at least one descriptor returns a non-null value for obj; a null collection or
        /// a null obj gives false.
        /// </summary>
        public static bool HasValues(this PropertyDescriptorCollection descriptors, object obj)
        {
            if (descriptors == null || obj == null)
            {
                return false;
            }
            else
            {
                return descriptors.AsEnumerable().Where(
                    p => p.GetValue(obj) != null)
                .Count() > 0;
            }
        }

        /// <summary>
        /// Also returns true when descriptors or obj is null, since HasValues returns false in
        /// those cases.
        /// </summary>
        public static bool IsEmpty(this PropertyDescriptorCollection descriptors, object obj)
        {
            return !descriptors.HasValues(obj);
        }
    }
}
