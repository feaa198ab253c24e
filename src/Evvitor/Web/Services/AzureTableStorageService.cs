using Azure.Data.Tables;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Threading.Tasks;

namespace Evvitor.Web.Services
{
    /// <summary>
    /// Writes JSON content into tables of the table storage account of the connection string: one
    /// row per entity id, partitioned by the storage (context key), the content in the column
    /// "Content".
    /// </summary>
    public class AzureTableStorageService : ITableStorageService
    {
        #region Private Fields

        private readonly TableServiceClient _client;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// A malformed connection string throws here.
        /// </summary>
        public AzureTableStorageService(string connectionString)
        {
            _client = new TableServiceClient(connectionString);
        }

        #endregion Public Constructors

        #region Public Properties

        public int Sequence => 100;

        public string ServiceName => "Azure Table Storage Service";

        #endregion Public Properties

        #region Public Methods

        public async Task<bool> AddOrUpdate(IContext context, string entityId, string tableName, string jsonContent)
        {
            try
            {
                var table = _client.GetTableClient(tableName);
                await table.CreateIfNotExistsAsync();

                var entity = new TableEntity(context.Key, entityId) { ["Content"] = jsonContent };
                // Replace drops the columns of an earlier entry, so the row holds only this content.
                var response = await table.UpsertEntityAsync(entity, TableUpdateMode.Replace);
                return !response.IsError;
            }
            catch (Exception ex)
            {
                ex.LogException(0, $"Failed to write '{entityId}' to table '{tableName}'.");
                return false;
            }
        }

        #endregion Public Methods
    }
}
