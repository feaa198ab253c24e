using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services
{
	/// <summary>
	/// Service to get layouts from an external graphic service.
	/// </summary>
	public interface IExternalGraphicService : IService
	{
		/// <summary>
		/// Both the request and the result are JSON strings.
		/// </summary>
		string GetLayouts(IContext context, string requestJson); 
	}
}
