using Evvitor.Base.Framework;
using Evvitor.Base.Serialization.Bpml.Evvitor;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
    /// <summary>
    /// Class representing properties of a task element.
    /// </summary>
    public abstract class BpmlFlowNode : BpmlFlowElement
    {
        #region FIELDS...

        /// <summary>
        /// Shared by all instances and never reset, so numbering continues across exports in the
        /// same process; it is not thread safe.
        /// </summary>
        private static int _count;

        #endregion

        #region CONSTRUCTORS...

        /// <summary>
        /// Hide c-TOR.
        /// </summary>
        protected BpmlFlowNode()
        {
            this.Item = null;
            // The default constructor also advances the counter, so deserialized or parameterless
            // instances leave gaps in the numbering.
            _count++;
        }

        /// <summary>
        /// Paramerterized Constructror.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="culture">The culture to be used for attribute value formatting, etc.</param>
        /// <param name="exportEvvitorAttributes">true => EvvitorAttributes and EvvitorSvgElement are created and to be exported; false => not created and not exported</param>
        protected BpmlFlowNode(BpmlDefinitions container, IItem item, CultureInfo culture, bool exportEvvitorAttributes)
            : base(item.OriginKey, container)
        {
            this.Item = item;

            // The counter makes the key unique even when two nodes enclose the same item; with a
            // count of 12 and origin key "abc" the key is "N00012_abc".
            this.ReferenceOriginKey = $"N{_count:00000}_{this.ItemOriginKey}";
            // The setter splits at the first underscore, so this registers the prefix for the
            // reference key and the getter resolves it through the container.
            this.Id = this.IdPrefix + @"_" + this.ReferenceOriginKey;

            this.Name = container.GetDisplayName(this.Item);

            if (exportEvvitorAttributes)
            {
                this.ExtensionElements.Elements.Add(new EvvitorAttributeList(item, culture, true));
            }

            _count++;
        }
        #endregion

        #region PROPERTIES...

        /// <summary>
        /// Gets or Sets the id of this flow node.
        /// </summary>
        /// <remarks>
        /// <para>
        /// When obain the value of the id, the value is retrieved from from the id of the referenced BPMN element.
        /// </para>
        /// <para>
        /// If the id of this element is set, the set "id" of the referenced bpml element is updated.
        /// </para>
        /// </remarks>
        /// <value>If an empty string is set, the reference origin key will be set to empty string.</value>
        [XmlAttribute(@"id")]
        public string Id
        {
            // The id is not stored; it is looked up in the container each time from the reference
            // key.
            get
            {
                return this.Container?.RetriveIdViaRegisteredOriginKey(this.ReferenceOriginKey);
            }

            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    // A value without an underscore, or starting with one, is ignored and leaves
                    // the current key unchanged.
                    var pos = value.IndexOf("_");
                    if (pos > 0)
                    {
                        ReferenceOriginKey = value.Substring(pos + 1);
                        if (this.Container != null)
                        {
                            this.Container.RegisterIdPrefixForOriginKey(ReferenceOriginKey, value.Substring(0, pos));
                        }
                    }
                }
                else
                {
                    this.ReferenceOriginKey = string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets or Sets the a list of id's for preceeding nodes.
        /// </summary>
        /// <remarks>
        /// This property is to be exported for rvialibity reasons.
        /// It is recommended to not set explicit values when processing the element.
        /// </remarks> 
        [XmlElement(@"incoming", Order = 2, Type = typeof(string))]
        public string[] Incomming
        {
            get
            {
                if (this.Item != null)
                {
                    // The set drops duplicate element references when several source items reach
                    // the node over the same flow.
                    var collected = new HashSet<string>();
                    foreach (var srcItem in this.Item.GetSourceItems())
                    {
                        var edgeShape = this.Container.SequenceFlowEdgeInformation.GetStartShape(srcItem);
                        if (edgeShape != null)
                        {
                            // Only sequence flows that were exported as diagram edges are listed;
                            // other predecessors are skipped.
                            var bpmlPredecessorEdge = this.Container.ExportDiagram.Plane.Edges.FirstOrDefault(e => e.Id.EndsWith(edgeShape.OriginKey));
                            if (bpmlPredecessorEdge != null)
                            {
                                if (!collected.Contains(bpmlPredecessorEdge.ElementRef))
                                {
                                    collected.Add(bpmlPredecessorEdge.ElementRef);
                                }
                            }
                        }
                    }
                    return collected.ToArray();
                }
                // Nodes without an item, such as deserialized ones, export no incoming references.
                return new string[0];
            }

            // The setter ignores values; it exists only so the serializer accepts the property.
            set
            {
            }
        }

        /// <summary>
        /// Gets or Sets the name of this BPML element.
        /// </summary>
        [XmlAttribute(@"name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or Sets the a list of id's for succeeding nodes.
        /// </summary>
        /// <remarks>
        /// This property is to be exported for rvialibity reasons.
        /// It is recommended to not set explicit values when processing the element.
        /// </remarks>
        [XmlElement(@"outgoing", Order = 3, Type = typeof(string))]
        public string[] Outgoing
        {
            get
            {
                if (this.Item != null)
                {
                    var collected = new HashSet<string>();
                    foreach (var tgtItem in this.Item.GetTargetItems())
                    {
                        // The edge chain is looked up by its start shape here as well, so a
                        // combined flow is found through its first edge.
                        var edgeShape = this.Container.SequenceFlowEdgeInformation.GetStartShape(tgtItem);
                        if (edgeShape != null)
                        {
                            var bpmlSuccessorEdge = this.Container.ExportDiagram.Plane.Edges.FirstOrDefault(e => e.Id.EndsWith(edgeShape.OriginKey));
                            if (bpmlSuccessorEdge != null)
                            {
                                if (!collected.Contains(bpmlSuccessorEdge.ElementRef))
                                {
                                    collected.Add(bpmlSuccessorEdge.ElementRef);
                                }
                            }
                        }
                    }
                    return collected.ToArray();
                }
                return new string[0];
            }
            // Ignores values; only present so the serializer accepts the property.
            set
            {
            }
        }

        /// <summary>
        /// Gets or Sets a reference key for a particular item.
        /// </summary>
        [XmlIgnore]
        public string ReferenceOriginKey { get; private set; }

        /// <summary>
        /// Gets or Sets the origin key of the item which will enclosed in this element.
        /// </summary>
        [XmlIgnore]
        internal string ItemOriginKey
        {
            get
            {
                return this._itemOriginKey;
            }
            private set
            {
                this._itemOriginKey = value;
            }
        }

        /// <summary>
        /// Gets the item provides the information to create this element.
        /// </summary>
        protected IItem Item { get; private set; }
        #endregion
    }
}
