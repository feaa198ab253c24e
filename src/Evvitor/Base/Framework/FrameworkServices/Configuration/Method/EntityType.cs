/*
 * Base for configured entity types. It keeps the attribute refs read from XML apart from the
 * merged list built by AfterSerialization: local refs come first, then base-type refs not
 * overridden locally, added as clones. AttributeTypes resolves the merged refs against
 * method.AttributeTypes. The base type must already be processed, because its merged list is
 * copied.
 */
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method
{
	[Serializable]
	[DebuggerDisplay("{Debug}")]
	public abstract class EntityType : MethodEntry, IEntityType
	{
		private EntityType _baseType = null;
		public abstract String StorableTypeName { get; }

		private readonly SyncableLinkedList<AttributeTypeRef> _orderedAttributeTypes = new SyncableLinkedList<AttributeTypeRef>();
		/// <summary>
		/// Attribute types local to this entity type
		/// </summary>
		[XmlArray("AttributeTypes", Order = 0)]
		[XmlArrayItem("AttributeType")]
		public SyncableLinkedList<AttributeTypeRef> LocalOrderedAttributeTypes { get; } = new SyncableLinkedList<AttributeTypeRef>();

		/// <summary>
		/// Creates a new instance of this class.
		/// </summary>
		protected EntityType()
		{
			{
				// Both lookups are built over _orderedAttributeTypes, the list AfterSerialization
				// refills, keyed by each ref's Key. The index values come from a counter captured
				// by the lambda.
				AttributeTypeRefs = _orderedAttributeTypes.CreateDictionary(a => a.Key);
				int index = 0;
				_indexOfAttributeTypeRef = _orderedAttributeTypes.CreateDictionary(a => a.Key, a => index++);
			}
		}
		/// <summary>
		/// All attribute types relevant for this entity type with type references.
		/// </summary>
		[XmlIgnore]
		public ReadOnlyDictionary<String, AttributeTypeRef> AttributeTypeRefs { get; }

		[XmlIgnore]
		public IAttributeKindProvider AttributeKindProvider => AttributeKindProviderSetting?.GetInstance();

		[XmlElement("AttributeKindProvider", Order = 1)]
		[DefaultValue(null)]
		public AttributeKindProviderSetting AttributeKindProviderSetting { get; set; }

		/// <summary>
		/// All attribute types relevant for this entity type.
		/// </summary>
		[XmlIgnore]
		public ReadOnlyDictionary<String, IAttributeType> AttributeTypes { get; private set; }
		[XmlAttribute("BaseType")]
		[DefaultValue(null)]
		public String BaseType { get; set; }
		private readonly ReadOnlyDictionary<String, Int32> _indexOfAttributeTypeRef;
		/// <summary>
		/// Returns null for an empty or unknown key instead of throwing.
		/// </summary>
		public Int32? GetIndexOfAttribute(String type)
		{
			if (String.IsNullOrEmpty(type))
				return null;
			if (!_indexOfAttributeTypeRef.ContainsKey(type))
				return null;
			return _indexOfAttributeTypeRef[type];
		}

		[XmlIgnore]
		public System.Collections.Generic.IEnumerable<String> InheritanceHierarchy
		{
			get
			{
				// For C based on B based on A this yields C, B, A; Union drops a key that repeats
				// further up the chain.
				if (_baseType != null)
					return this.Key.YieldThis().Union(_baseType.InheritanceHierarchy);
				else
					return this.Key.YieldThis();
			}
		}

		[XmlAttribute("NameFormat")]
		[DefaultValue(null)]
		public String NameFormat { get; set; }
		/// <summary>
		/// All attribute types relevant for this entity type with consideration of the inheritance hierarchy and the index in the order of the configuration.
		/// </summary>
		[XmlIgnore]
		public SyncableLinkedList<AttributeTypeRef> OrderedAttributeTypes
		{
			get { return _orderedAttributeTypes; }
		}

		[XmlAttribute]
		[DefaultValue(null)]
		public String TypeColor { get; set; }

		private String Debug
		{
			// For example "DiagramType (Process, based on NONE)" when no base is set.
			get { return GetType().Name + " (" + Name + ", based on " + (BaseType ?? "NONE") + ")"; }
		}

		/// <summary>
		/// Derived types override this to resolve their own base type and pass it on.
		/// </summary>
		public virtual void AfterSerialization(Method method)
		{
			AfterSerialization(method, null);
		}

		protected void AfterSerialization(Method method, EntityType baseType)
		{
			_baseType = baseType;
			Dictionary<String, IAttributeType> attributeTypes = new Dictionary<String, IAttributeType>(method.IsCaseInsensitive ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
			// Clearing first means a repeated call rebuilds the list instead of appending to it.
			OrderedAttributeTypes.Clear();
			foreach (AttributeTypeRef attributeTypeRef in LocalOrderedAttributeTypes)
			{
				// The first ref seen for a key wins, so a local definition hides the base's ref of
				// the same key.
				if (!AttributeTypeRefs.ContainsKey(attributeTypeRef.Key))
					OrderedAttributeTypes.Add(attributeTypeRef);
			}
			if (baseType != null)
			{
				foreach (AttributeTypeRef attributeTypeRef in baseType.OrderedAttributeTypes)
				{
					// NOTE: _base_'s attributes should be overridable by the current objects attributes definition.
					if (!AttributeTypeRefs.ContainsKey(attributeTypeRef.Key))
						OrderedAttributeTypes.Add(attributeTypeRef.Clone());
				}
			}
			// The ToList snapshot is iterated. Refs whose key is missing from
			// method.AttributeTypes stay in OrderedAttributeTypes but are left out of
			// AttributeTypes.
			foreach (AttributeTypeRef attributeTypeRef in OrderedAttributeTypes.ToList())
			{
				if (!attributeTypes.ContainsKey(attributeTypeRef.Key) && method.AttributeTypes.TryGetValue(attributeTypeRef.Key, out IAttributeType attributeType) && !attributeTypes.ContainsKey(attributeTypeRef.Key))
					attributeTypes.Add(attributeTypeRef.Key, attributeType);
			}
			AttributeTypes = attributeTypes.AsReadOnly();
		}
	}
}
