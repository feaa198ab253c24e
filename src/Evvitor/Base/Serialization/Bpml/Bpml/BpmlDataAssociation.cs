/*
 * Abstract base for data associations built from an edge item. The constructor derives the id from
 * the edge's origin key and wraps each end's reference id in an array. An end given as null or
 * blank therefore writes no sourceRef or targetRef element at all.
 */
using System;
using System.Xml.Serialization;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
	public abstract class BpmlDataAssociation : BpmlFlowElement
	{
		public const string IdPrefixDef = "DataAssociation";

		protected BpmlDataAssociation()
		{
		}

		protected BpmlDataAssociation(IItem edgeItem, string sourcefElementRefId, string targetElementRefId, BpmlDefinitions container)
			: base(edgeItem.OriginKey, container)
		{
			Id = "DataAssociation_" + ItemOriginKey;
			// Example: a source of 'DataObject_7' and a whitespace target give SourceRefId
			// ['DataObject_7'] and an empty TargetRefId.
			SourceRefId = !string.IsNullOrWhiteSpace(sourcefElementRefId) ? new string[] { sourcefElementRefId } : Array.Empty<string>();
			TargetRefId = !string.IsNullOrWhiteSpace(targetElementRefId) ? new string[] { targetElementRefId } : Array.Empty<string>();
		}

		[XmlAttribute("id")]
		public string Id { get; set; }

		public override string IdPrefix
		{
			get { return IdPrefixDef; }
		}

		[XmlIgnore]
		public string ItemOriginKey
		{
			get
			{
				return _itemOriginKey;
			}

			private set
			{
				_itemOriginKey = value;
			}
		}

		[XmlElement("sourceRef", Order = 2, Type = typeof(string))]
		public string[] SourceRefId { get; set; }

		[XmlElement("targetRef", Order = 3, Type = typeof(string))]
		public string[] TargetRefId { get; set; }
	}
}
