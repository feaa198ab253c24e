namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// An item type whose items define dynamic attributes (see
	/// StorageAttributes.GetDynamicAttributeTypeName).
	/// </summary>
	public interface IDynamicAttributeItemType : IMethodEntry
	{
	}
}
