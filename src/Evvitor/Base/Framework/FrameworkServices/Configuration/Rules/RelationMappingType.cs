namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	/// <summary>
	/// Target kind of a relation mapping.
	/// </summary>
	public enum RelationMappingType
	{
		Item,
		Shape,
		Link,
		Attribute,
		ContainerToContainerConnection,
		ContainerShape,
		ContainerToItemConnection,
		ItemToContainerConnection,
		/// <summary>
		/// The relation is the binding to an external system; it has no entity type.
		/// </summary>
		ExternalSystemBinding,
		/// <summary>
		/// The relation is kept in an attribute type; it has no entity type.
		/// </summary>
		AttributeType
	}
}
