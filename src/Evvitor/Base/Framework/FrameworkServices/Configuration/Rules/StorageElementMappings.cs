/*
 * Maps element and relation mapping types to entity interface types: setting Type looks up, in the
 * assembly that defines IEntity and in its namespace, a type named "I" followed by the enum value.
 */
using System;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	[DebuggerDisplay("{DebuggerDisplay,nq}")]
	public sealed class ElementMapping
	{
		private ElementMappingType _type;

		[XmlIgnore]
		public Type EntityType { get; private set; }

		[XmlAttribute("EntityTypeString")]
		public string EntityTypeString { get; set; }

		[XmlAttribute("Type")]
		public ElementMappingType Type
		{
			get => _type;
			set
			{
				_type = value;
				// GetType yields null when no such type exists, so EntityType can be null; a value
				// named Document would look for the namespace plus ".IDocument".
				EntityType = typeof(IEntity).Assembly.GetType($"{typeof(IEntity).Namespace}.I{value}");
			}
		}

		private string DebuggerDisplay => $"{Type} {EntityType} {EntityTypeString}";
	}

	[DebuggerDisplay("{DebuggerDisplay,nq}")]
	public class RelationMapping
	{
		private RelationMappingType _type;

		[XmlIgnore]
		public Type EntityType { get; private set; }

		[XmlAttribute("EntityTypeString")]
		public string EntityTypeString { get; set; }

		[XmlAttribute("Type")]
		public RelationMappingType Type
		{
			get => _type;
			set
			{
				_type = value;

				// ExternalSystemBinding and AttributeType skip the lookup, leaving EntityType as
				// it was, null unless set by an earlier assignment.
				if (value != RelationMappingType.ExternalSystemBinding && value != RelationMappingType.AttributeType) {
					EntityType = typeof(IEntity).Assembly.GetType($"{typeof(IEntity).Namespace}.I{value}");
				}
			}
		}

		/// <summary>
		/// Falls back to fixed text when the entity type or its string is null.
		/// </summary>
		private string DebuggerDisplay => $"{Type}, {EntityType?.Name ?? "without entity type"}, {EntityTypeString ?? "without entity type string"}";
	}
}
