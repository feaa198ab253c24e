namespace Evvitor.Base.Framework.Services
{
	/// <summary>
	/// A service that a service registrar puts into the service locator at first use.
	/// </summary>
	public interface IServiceRegistrarServiceType : IService
	{
	}
}
