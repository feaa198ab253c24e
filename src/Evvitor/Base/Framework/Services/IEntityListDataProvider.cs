/*
 * Returns a sequence of entities for a given entity.
 */
using System.Collections.Generic;

namespace Evvitor.Base.Framework.Services
{
	public interface IEntityListDataProvider
	{
		IEnumerable<IEntity> GetData(IEntity entity);
	}
}
