/*
 * Supplies an entity's list data as the sequence that the YieldThis extension from StorageUtility
 * produces for that entity.
 */
using Evvitor.Base.Framework.Services;
using System.Collections.Generic;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility;


namespace Evvitor.Base.Framework.FrameworkServices.Services
{
	class EntityListDataProvider : IEntityListDataProvider
	{
		public IEnumerable<IEntity> GetData(IEntity entity) => entity.YieldThis();
	}
}
