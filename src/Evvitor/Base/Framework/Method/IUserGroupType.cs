namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Definition of a user group: the attributes a stored user group of this type carries.
	/// </summary>
	public interface IUserGroupType : IEntityType
	{
	}
}
