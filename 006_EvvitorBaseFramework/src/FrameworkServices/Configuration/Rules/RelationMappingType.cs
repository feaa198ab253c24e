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
		ItemToContainerConnection
	}
}
