/*
 * Promotes database pool entities to the Azure pool type when the SQL Server they point at reports
 * the SQL Azure edition. The constructor keeps the given context only when it is not a
 * FixedContext. Run works through that stored context's storage, not through its storage argument.
 * For each pool, Run reads the connection string, derives a system connection string, opens a
 * connection and queries the server edition, and a match retypes the pool. Run returns true only
 * if at least one pool was retyped.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System.Data.SqlClient;
using System;
using System.Diagnostics;
using System.Globalization;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    class ChangeDatabasePoolToAzurePool : CustomStorageOperationBase
    {
        /// <summary>
        /// Null when the operation was built with a FixedContext; Run then changes nothing and
        /// returns false.
        /// </summary>
        private readonly IContext _sysadminContext;

        /// <summary>
        /// Compared with the Edition column by exact, case-sensitive string equality, so any other
        /// edition or spelling leaves the pool unchanged.
        /// </summary>
        private const string AZURE_SQLSERVER_PROPERTY = "SQL Azure";

        public ChangeDatabasePoolToAzurePool(IContext context, OperationSetting operationSetting)
        {
            if (context is FixedContext)
                return;

            _sysadminContext = context;
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // необходимо использовать контекст администратора, т.к. во время выполнения конвертера обычный контекст - это ApplicationLayerStorage, который не умеет работать с такими вещами 
            if (_sysadminContext == null)
                return false;

            // устанавливается флаг в соответствии с результатами работы, если хоть что-то поменялось, флаг инвертируется
            var result = false;

            // Only entities of the database pool type that can be opened with OpenElement
            // permission are visited, and the storage passed to Run is not searched here.
            foreach (var pool in _sysadminContext.Storage.FindEntities<IItem>(null, "OTX_EVVITOR_DATABASE_POOL".YieldThis(), null, null, null, null, PermissionType.OpenElement))
            {
                // значение атрибута строки соединения пула
                var connectionString =
                    pool.GetAttributeValue<string>("ATX_CONNECTION_STRING", CultureInfo.InvariantCulture);

                // пустой атрибут не позволяет определить тип, пул пропускается
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    // Logging is optional: with null options the pool is skipped without a
                    // message.
                    if (options != null)
                        options.EventLog.LogInformation(0, "Don't change database pool \"{Name}\" to azure pool: No connection string maintained.", pool.GetDisplayName());

                    continue;
                }

                // корректирует строку соединения, меняя БД
                var systemConnectionString = CommonUtility.BuildSystemConnectionString(CommonUtility.ParseConnectionString(connectionString));

                // A connection or query failure for one pool is logged and the loop goes on to the
                // next pool; only SqlException is caught, so any other exception ends Run.
                try
                {
                    using (var connection = new SqlConnection(systemConnectionString))
                    {
                        using (var command = new SqlCommand("select serverproperty('Edition') AS [Edition]", connection))
                        {
                            connection.Open();

                            using (var reader = command.ExecuteReader())
                            {
                                // обработка результатов
                                if (reader.Read() && reader.GetString(reader.GetOrdinal("Edition")) == AZURE_SQLSERVER_PROPERTY)
                                {
                                    if (options != null)
                                        options.EventLog.LogInformation(0, "Update database pool \"{Name}\" to azure pool.", pool.GetDisplayName());

                                    pool.Type = "OTX_AZURE_DATABASE_POOL";
                                    // Once set, result stays true for the rest of the loop, even
                                    // if later pools fail or are skipped.
                                    result = true;
                                }
                                else if (options != null)
                                {
                                    options.EventLog.LogInformation(0, "Don't change database pool \"{Name}\" to azure pool: Server edition could not be retrieved or is not SQL Azure.", pool.GetDisplayName());
                                }
                            }
                        }
                    }
                }
                catch (SqlException ex)
                {
                    // The failing pool keeps its old type and result is left as it was, so a run
                    // in which every server is unreachable returns false.
                    ex.LogException<SqlException>(0, null, TraceEventType.Error, false);
                }
            }

            return result;
        }
    }
}
