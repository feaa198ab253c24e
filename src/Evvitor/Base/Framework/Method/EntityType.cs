/*
 * Declares the read-only contracts for the entity types a method defines, with specialised forms
 * for diagrams, files, items, lanes and shapes, plus a separate font type. IEntityType adds
 * attributes and naming to IMethodEntry and ITypeColor, and the diagram, file, item, lane and
 * shape types each extend it; IFontType extends only IMethodEntry. The types refer to each other
 * through string-keyed dictionaries: diagram types hold lane and shape types, lane types hold
 * shape types, and item types hold linkable diagram types and source and target item types.
 * GetIndexOfAttribute is the only method; every other member is a getter.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Method
{
	public interface IEntityType : IMethodEntry, ITypeColor
	{
		IAttributeKindProvider AttributeKindProvider { get; }

		/// <summary>
		/// Keyed attribute references, offered beside the resolved attribute types at the next
		/// member.
		/// </summary>
		ReadOnlyDictionary<string, AttributeTypeRef> AttributeTypeRefs { get; }

		ReadOnlyDictionary<string, IAttributeType> AttributeTypes { get; }

		IEnumerable<string> InheritanceHierarchy { get; }

		string NameFormat { get; }

		/// <summary>
		/// Gives the attribute references an order, which the keyed dictionaries above do not
		/// provide.
		/// </summary>
		SyncableLinkedList<AttributeTypeRef> OrderedAttributeTypes { get; }

		string StorableTypeName { get; }

		/// <summary>
		/// The nullable result lets an implementation report that no position exists for the given
		/// attribute type.
		/// </summary>
		int? GetIndexOfAttribute(string type);
	}

	public interface IDiagramType : IEntityType, ICategorized
	{
		string AssociationDiagram { get; }

		bool HasPersistentLayout { get; }

		ReadOnlyDictionary<string, ILaneType> LaneTypes { get; }

		bool NotRestrictedByPermissions { get; }

		LaneOrientation RelationLaneOrientation { get; }

		ReadOnlyDictionary<string, IShapeType> ShapeTypes { get; }
	}

	public interface IFileType : IEntityType
	{
		MimeTypeMapping[] MimeTypes { get; }

		string Thumbnail { get; }
	}

	public interface IFontType : IMethodEntry
	{
		IEnumerable<CultureFont> Fonts { get; }
	}

	public interface IItemType : IEntityType, ICategorized
	{
		string AssociationDiagram { get; }

		/// <summary>
		/// Connections grouped by source key, alongside the by-target grouping below and the
		/// ordered list at OrderedConnections.
		/// </summary>
		ReadOnlyDictionary<string, IEnumerable<Connection>> ConnectionsBySource { get; }

		ReadOnlyDictionary<string, IEnumerable<Connection>> ConnectionsByTarget { get; }

		ItemKind DefaultKind { get; }

		ReadOnlyDictionary<string, DiagramMapping> DiagramMappings { get; }

		ReadOnlyDictionary<string, IDiagramType> LinkableDiagramTypes { get; }

		bool NotRestrictedByPermissions { get; }

		SyncableLinkedList<Connection> OrderedConnections { get; }

		SyncableLinkedList<DiagramMapping> OrderedDiagramMappings { get; }

		ReadOnlyDictionary<string, IShapeType> ShapeTypes { get; }

		ReadOnlyDictionary<string, IItemType> SourceItemTypes { get; }

		ReadOnlyDictionary<string, IItemType> TargetItemTypes { get; }
	}

	public interface ILaneType : IEntityType
	{
		LaneKind DefaultKind { get; }

		ReadOnlyDictionary<string, IShapeType> ShapeTypes { get; }
	}

	public interface IShapeType : IEntityType, IThumbnail
	{
		AttributeDisplay[] DefaultAttributeDisplay { get; }

		ReadOnlyCollection<BrushInfo> DefaultBrushes { get; }

		ReadOnlyCollection<PenInfo> DefaultPens { get; }

		SizeF DefaultSize { get; }

		ArrowheadInfo DefaultSourceArrow { get; }

		ArrowheadInfo DefaultTargetArrow { get; }

		string Geometry { get; }
	}
}
