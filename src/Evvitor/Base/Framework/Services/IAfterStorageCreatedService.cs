/*
 * Service that hands out an Action taking an IStorage, which the caller runs against a storage.
 */
using System;

namespace Evvitor.Base.Framework.Services
{
	public interface IAfterStorageCreatedService : IService
	{
		Action<IStorage> GetAction();
	}
}
