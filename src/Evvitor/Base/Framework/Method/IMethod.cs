/*
 * Lookup surface of a loaded method: each kind of entry (attribute, diagram, file, font, item,
 * lane, shape, user, user group, value) is exposed as a read-only dictionary, most of them twice,
 * keyed by name and by API name. Beside these are grouped views that map one key to many entries,
 * and the flags ForceValidation and IsCaseInsensitive.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Evvitor.Base.Framework.Method
{
	public interface IMethod
	{
		ReadOnlyDictionary<string, IAttributeSymbol> AttributeSymbols { get; }

		ReadOnlyDictionary<string, IAttributeType> AttributeTypes { get; }

		ReadOnlyDictionary<string, IAttributeType> AttributeTypesByApiName { get; }

		/// <summary>
		/// Groups attribute types by data type, with each value a sequence of attribute types.
		/// </summary>
		ReadOnlyDictionary<AttributeDataType, IEnumerable<IAttributeType>> AttributeTypesByDataType { get; }

		ReadOnlyDictionary<string, IDiagramType> DiagramTypes { get; }

		ReadOnlyDictionary<string, IDiagramType> DiagramTypesByApiName { get; }

		ReadOnlyDictionary<string, IDynamicAttributeItemType> DynamicAttributeItemTypes { get; }

		/// <summary>
		/// Maps an attribute type key to the entity types listed for it; the values are List
		/// instances.
		/// </summary>
		ReadOnlyDictionary<string, List<IEntityType>> EntityTypesByAttributeType { get; }

		ReadOnlyDictionary<string, IEntityType> EntityTypesByTypeString { get; }

		ReadOnlyDictionary<string, IFileType> FileTypes { get; }

		ReadOnlyDictionary<string, IFileType> FileTypesByApiName { get; }

		ReadOnlyDictionary<string, IFontType> FontTypes { get; }

		bool ForceValidation { get; }

		/// <summary>
		/// Each key maps to a sequence of entity types.
		/// </summary>
		ReadOnlyDictionary<string, IEnumerable<IEntityType>> InheritedEntityTypes { get; }

		bool IsCaseInsensitive { get; }

		ReadOnlyDictionary<string, IItemType> ItemTypes { get; }

		ReadOnlyDictionary<string, IItemType> ItemTypesByApiName { get; }

		ReadOnlyDictionary<string, ILaneType> LaneTypes { get; }

		IEqualityComparer<string> MethodEntryComparer { get; }

		ReadOnlyDictionary<string, IShapeType> ShapeTypes { get; }

		ReadOnlyDictionary<string, IShapeType> ShapeTypesByApiName { get; }

		ReadOnlyDictionary<string, IUserGroupType> UserGroupTypes { get; }

		ReadOnlyDictionary<string, IUserGroupType> UserGroupTypesByApiName { get; }

		ReadOnlyDictionary<string, IUserType> UserTypes { get; }

		ReadOnlyDictionary<string, IUserType> UserTypesByApiName { get; }

		ReadOnlyDictionary<string, ISelectableValue> ValueTypes { get; }

		ReadOnlyDictionary<string, ISelectableValue> ValueTypesByApiName { get; }
	}
}
