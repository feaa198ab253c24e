using System.Collections.Generic;

namespace Evvitor.Base.Framework.Services.External
{
	/// <summary>
	/// Supplies kinds of external systems; every registered service adds its systems.
	/// </summary>
	public interface IExternalService
	{
		IEnumerable<IExternalSystem> GetExternalSystems();
	}
}
