namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
	/// <summary>
	/// Marks the data source of an administration view: in it, users whose roles the view allows
	/// may delete read-only elements (ReleaseBehaviour.GetDeletionMode).
	/// </summary>
	public interface IAdminDataSource
	{
	}
}
