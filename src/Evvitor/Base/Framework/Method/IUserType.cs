namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Definition of a user: the attributes a stored user of this type carries.
	/// </summary>
	public interface IUserType : IEntityType
	{
	}
}
