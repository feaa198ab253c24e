/*
 * Asynchronously adds or updates JSON content for an entity id in a named table within a context,
 * with a bool result.
 */
using System.Threading.Tasks;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services
{
	public interface ITableStorageService : IService
	{
		Task<bool> AddOrUpdate(IContext context, string entityId, string tableName, string jsonContent);
	}
}
