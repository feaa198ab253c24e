using System;
using Evvitor.Web.Plugin.Base.Services;

namespace Evvitor.Tests
{
    // The program's storage selection for databases (DatabaseStorageSelectionService: the system administration storage,
    // a collection and a tenant made from the configuration templates by name or by the tenant's template, each applied
    // as the program applies it) over memory storages: one temporary storage a level, told apart by the test's id.
    internal sealed class TemplateStorageSelection : DatabaseStorageSelectionService
    {
        private readonly string _id = Guid.NewGuid().ToString("N");

        protected override string ProviderKey => "MemoryStorageProvider";

        protected override string GetConnectionString(string storageCollectionId = null, string tenantId = null) =>
            $"temporary=true;identity={_id}/{storageCollectionId}/{tenantId}";
    }
}
