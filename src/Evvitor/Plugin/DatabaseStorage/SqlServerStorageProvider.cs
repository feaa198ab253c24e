/*
 * Implements the SQL Server storage provider: it turns view filters into SQL WHERE fragments,
 * keeps one SQL Server transaction per framework transaction, probes whether a database can be
 * opened, and creates databases. Filter translation is recursive. CreateConditions dispatches on
 * the filter kind, aggregations join their children's conditions, and GetNewFilterValue builds
 * each attribute predicate, escaping quotes and LIKE brackets. Transactions live in a thread-safe
 * map keyed by transaction id; each one owns its own connection, opened under impersonation, and
 * leaves the map on commit or when that connection is disposed. CreateDatabase connects without a
 * catalog, issues the command from GetCreateDatabaseCommand if the database is not listed, polls
 * until the new database opens, and then runs the schema update.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.ComponentModel;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Localization;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.DatabaseStorage.SqlServer.SqlQueryGenerators;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;
using LocalizedDisplayNameAttribute = Evvitor.Base.Framework.FrameworkServices.Plugins.LocalizedDisplayNameAttribute;

namespace Evvitor.Plugin.DatabaseStorage
{
    /// <summary>
    /// Represents the SqlServer storage provider.
    /// </summary>
    [Icon("iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAAWsSURBVFhH1VdZbFRVGL7r3JlOF0ori1VUBFQSiVIBYwQFZr/TmQ7MtFCgLLUNQrAghbJ05tw7c2epTIGBECyRAhWJaYsPgkKMGjBiCBoTHlR8AaOICb6Z+KKJ9fsvF967jIlfMpn/nPOf86/n/8/lRgpHJPdIeUPeaw3/I8Rioq3OCJdG97U46o35pbHcy5WN+Uet1aKCl4PaGtGvf+eIZN5Q6lJPDA8P81y0xyF42ZsWT/Eg+lifPZzpEHyszRZM1gs+ba2ipjTQewVv4jrn26JYrMWBFNAYlDgmB5NNoD+x+dksuS49R6kz9ssBrUVS9a0Wa/Eg+fWdsLZd8msf2ALJkwjHD6AHBQ/bBfp6xYr88zO2FIrrCcGXeN0RTvfQDajt7ZUFT2K76Nd6bcFUB+9lOcHPzks+/TPQfRQupT71pLV1/AAFejl3V1b0s3cUNTtdCWcft6lGjNaIdkaymhJMDiBUO/AbklX9a3hII6XNA8aMV1g15+r6kxRwRIwXm8/9WKMEjbSsJlPIkfTk1fucEKqBkyf2Odv7nQhTE27Lt1Ig2edQjRqaHxNw0GnBrzXCE/2cO36b9yT+cYQzm2jt6c2nquRA8jBH19S15wUI7qIkJqWg9GmE5ivOk2g0DxotcOge+sfNCOB3gxQSfdoteOZDyZ88g4S9AIFnIWxTWX2mimNMwNzJh2Ks9LG1J+yyXz+Eq9xpHjYaUHxLItlmKwkPcOquyinrC7NxS36DR4Z5H+u3WE1AoCH69DpraEL2a62Yi1jDkQEb87C0vWLtgQmI/RDvYQeR+aclH7tNeQHLL0KZOPHa1GRUUpO7zY3cMD+xuadGCrBFuDGoKcljXIzZ7q2NBO6uIdGXuCUF9EHQl6BELSzP2UKGanHwCEk3rm0nquVleGkfQvW+TU2dIK+RAlWh7jKLd2QoiRhzEb8W3pv4nHcnfqY50cuWSUF9I9HoFfOwpiNPLnGu+DkosM0Zzj5r9o5xAM974h/BulOw/jgJtYfSK+DKk/BAHopdgdW/okSv43xFqIqCV1sJQTtLIrn4tNa3p4I2oNDfiPkdeyi1injIenKxuWE8AWvnId7HlJBxFkLeQx+4KAb0MOdOtFQ1FRZzS+NhRygdRdHpQOKFrG3jBA+bgZjexeF/QIlrcjB1GPXffAdAkfb7NX/iqkI5+K5xnq4NNB4XTGo+MgcF5hcI1itjuQoJDYfKLa5eBvPP4PodYmxYED2627k8u5mSjtq2tX1sKI/m5iO+u1Bqv6lt65XpTqOoUJ3nZmz5WIEXjlNbtocyhyTVmG9ucsW3UoU06bGgdFl2UXVjfhbRSLTLNeuOzkTsr1ao2Uok3wIUo4NQ7Ht45jw80c65OiuIFwrl5KAxl+hRA++/xjJLOAFx3g1P3ERBuQkXX6BMp7xAczlTHu2ZWLWhu4xqQcnyjAdrX6JjTrC2jhzVTYVa3OsdZJGo6jESBsFfwOq/nPW5BouN45aw2fQYIZKh2VQ0vOVyRLIxzN3A1OiLDoT3KcFUxhY0lttjuWmTV/c74eajnLfrKcT3ihJKLyY+3hsf5LzxhSg820oimU5uKZvuCHU/DIUHzYNGi3s123jwyITrOzg3m2QO4FqMh+D6ASj1O/X56lX7p5prgODR1kPBVms4OuDwJbD0Lj23nMuyLgh/jj5IOPfeJbhyebTaPvSAO2hABdSDJOYX0fvQ2jswta232jxoLEAx2Sj5tJ8QzyPwSBRWt6G8vgQPSGjDu20hq9JBMXqe09sAHysF8L9rzo8H0GwWQJGrZOn9dxzqwEw8t7qJdkR7akrC6Rb0hQ4hwBqUsPEavg8W0tq4gVqoqKZepSRU6vAO9LJP0fFYaTTXQnW/dGX+gbvtIYNZZHEQGxgQqa/DA+tkNWXgcbEHH6pblVCqdcqawzHkzVKL9f8IjvsXSgzpcnrPbdAAAAAASUVORK5CYII=")]
    [LocalizedDisplayName("en", "SQL Server", "Store the data in a SQL Server database")]
    [LocalizedDisplayName("de", "SQL Server", "Die Daten in einer SQL Server Datenbank speichern")]
    [LocalizedDisplayName("es", "SQL Server", "Almacene los datos en una base de datos SQL Server")]
    [DiscoverablePlugin("SqlServerStorageProvider")]
    public sealed partial class SqlServerStorageProvider : DbStorageProvider
    {
        // Compared with the value of serverproperty('Edition') in GetCreateDatabaseCommand to tell
        // Azure SQL apart from other SQL Server editions.
        internal const string AZURE_SQLSERVER_PROPERTY = "SQL Azure";

        private const string EMPTY_BRACES = "()";

        // SqlClient connection string keyword that names the database to use.
        internal const string InitialCatalog = "Initial Catalog";

        internal const string LegacyUserName = "username";
        // Common property key read by CanOpenStorage; a test connection is attempted only when
        // this property has a value.
        internal const string TenantName = "tenant";

        // SqlClient connection string keyword that names the login.
        internal const string UserId = "User Id";

        // Reported through SchemaVersion as the schema version this provider targets.
        internal const int VERSION = 231102;

        /// <summary>
        /// A list of all types that can be searched with an optimized query.
        /// </summary>
        private readonly HashSet<Type> _optimizedSearchTypes = new HashSet<Type>
                                                                  {
                                                                      typeof(IItem),
                                                                      typeof(IShape),
                                                                      typeof(IDiagram),
                                                                      typeof(IUser),
                                                                      typeof(IUserGroup),
                                                                      typeof(ILane),
                                                                      typeof(IFolder),
                                                                      typeof(IFontStyle)
                                                                  };

        /// <summary>
        /// SQL transactions that are mapped to Evvitor transactions.
        /// </summary>
        private readonly ThreadsafeDictionary<Guid, SqlTransaction> _sqlTransactionsByEvvitorTransaction =
            new ThreadsafeDictionary<Guid, SqlTransaction>();

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlServerStorageProvider"/> class.
        /// </summary>
        public SqlServerStorageProvider()
        {
        }

        // Exposes the VERSION constant; CreateDatabase relies on UpdateSchemaIfNeeded after the
        // database is reachable.
        public override int SchemaVersion
        {
            get { return VERSION; }
        }

        // Appends the bulk permission rows for one entity. Each user gets one row holding the
        // entity key, the user key and a boolean per permission type. An entity with no user
        // entries gets a single row whose user column is DBNull. For example, an entity with two
        // users yields two rows.
        private static void AddPermissionEntryToDataTable(
            DataTable bulkPermissionTable,
            DataColumn entityKeyColumn,
            DataColumn userKeyColumn,
            Dictionary<PermissionType, DataColumn> permissionTypeIndexColumns,
            KeyValuePair<Guid, UserPermissions<Guid>> entityEntry)
        {
            // The entity is still recorded when it has no user entries, so it appears in the bulk
            // data; its permission columns keep the new row's defaults.
            if (entityEntry.Value.IsEmpty())
            {
                var permissionRowWithoutUser = bulkPermissionTable.NewRow();
                permissionRowWithoutUser[entityKeyColumn] = entityEntry.Key;
                permissionRowWithoutUser[userKeyColumn] = DBNull.Value;
                bulkPermissionTable.Rows.Add(permissionRowWithoutUser);
                return;
            }

            foreach (KeyValuePair<Guid, PermissionsHolder> userEntry in entityEntry.Value)
            {
                var permissionRow = bulkPermissionTable.NewRow();

                permissionRow[entityKeyColumn] = entityEntry.Key;
                permissionRow[userKeyColumn] = userEntry.Key;
                // This covers every permission type except None, so permissionTypeIndexColumns
                // must hold a column for each of them, or the dictionary indexer throws
                // KeyNotFoundException.
                foreach (var permissionType in PermissionTypeInfo.AllPermissionTypesExceptNone)
                {
                    permissionRow[permissionTypeIndexColumns[permissionType]] =
                        userEntry.Value.IsPermitted(permissionType);
                }

                bulkPermissionTable.Rows.Add(permissionRow);
            }
        }

        // Builds each child filter's condition recursively and joins them with the aggregation's
        // FilterAggregation text, wrapped in parentheses. Two children c1 and c2 give "(c1 <op>
        // c2)", so nested aggregations produce nested parentheses. A null child yields null, which
        // string.Join writes as an empty string.
        private static string CreateAggregationConditions(ViewAggregation aggregation, IUser currentUser)
        {
            var sqlAggregationConditions = "(" + string.Join(
                                               string.Format(" {0} ", aggregation.FilterAggregation),
                                               aggregation.Filters.Select(f => CreateConditions(f, currentUser))) + ")";

            return sqlAggregationConditions;
        }

        // Uses GetNewFilterValue with its default column "m." plus the filter's SaveKey.
        private static string CreateAttributeFilterCondition(ViewAttributeFilter filter, IUser currentUser)
        {
            return GetNewFilterValue(filter, filter.Value, currentUser);
        }

        // Overload that resolves the current user from the service locator; the user may be null
        // when no user service is registered.
        private static IEnumerable<string> CreateAttributeFilterConditionsForInnerSearch(
            ViewFilter filter,
            IEnumerable<OrderByAttribute> orderByAttributes,
            bool useSearchData)
        {
            return CreateAttributeFilterConditionsForInnerSearch(filter, orderByAttributes, ServiceLocator.Current.GetService<IUserService>()?.CurrentUserEntity, useSearchData);
        }

        // Lazily yields predicates against the search rows aliased s (s.Type, s.Value). It emits
        // one type match per ordering attribute, then the predicates of aggregation children, then
        // a type-plus-value match for an attribute filter. Because this is an iterator, nothing
        // runs, including the user lookup, until the result is enumerated.
        private static IEnumerable<string> CreateAttributeFilterConditionsForInnerSearch(
            ViewFilter filter,
            IEnumerable<OrderByAttribute> orderByAttributes, IUser currentUser, bool useSearchData)
        {
            if (currentUser is null)
                currentUser = ServiceLocator.Current.GetService<IUserService>()?.CurrentUserEntity;
            foreach (var orderByAttribute in orderByAttributes.CheckNull())
            {
                // Doubling single quotes keeps the attribute type inside the SQL literal; O'Neil
                // becomes 'O''Neil'.
                yield return "(s.Type = '" + $"{orderByAttribute.AttributeType}".Replace("'", "''") + "')";
            }

            if (filter is ViewAggregation aggregation)
            {
                // Children receive null ordering attributes, so type matches for ordering are
                // emitted only once, at the top level.
                foreach (var conditions in aggregation.Filters.SelectMany(
                    y => CreateAttributeFilterConditionsForInnerSearch(y, null, currentUser, useSearchData)))
                {
                    yield return conditions;
                }
            }

            if (filter is ViewAttributeFilter attrFilter)
            {
                // If GetNewFilterValueForInnerAccess returns null (for the whitespace operators or
                // [ISNEW]), only the type match remains, for example "(s.Type = 'Name' )".
                yield return "(s.Type = '" + $"{attrFilter.Key}".Replace("'", "''") + "' " +
                             GetNewFilterValueForInnerAccess(attrFilter, attrFilter.Value, currentUser, "s.Value") + ")";
            }
        }

        private static string CreateConditions(ViewFilter viewFilter)
        {
            return CreateConditions(viewFilter, ServiceLocator.Current.GetService<IUserService>()?.CurrentUserEntity);
        }

        // Dispatches on the filter's runtime type. A null filter gives null, and a filter of any
        // other type gives an empty string. The user is resolved once here and passed down the
        // recursion.
        private static string CreateConditions(ViewFilter viewFilter, IUser currentUser)
        {
            if (currentUser is null)
                currentUser = ServiceLocator.Current.GetService<IUserService>()?.CurrentUserEntity;
            if (viewFilter == null)
            {
                return null;
            }

            if (viewFilter is ViewAggregation aggregation)
            {
                return CreateAggregationConditions(aggregation, currentUser);
            }

            if (viewFilter is ViewAttributeFilter attributeFilter)
            {
                return CreateAttributeFilterCondition(attributeFilter, currentUser);
            }

            if (viewFilter is ViewTypeFilter typeFilter)
            {
                return CreateTypeFilterCondition(typeFilter);
            }

            return string.Empty;
        }

        // Builds an IN list from the type names. Single quotes are removed rather than doubled, so
        // ["Item", "Sh'ape"] gives m.[Type] in ('Item','Shape').
        private static string CreateTypeFilterCondition(ViewTypeFilter viewTypeFilter)
        {
            var typeConditions = "m.[Type] in (" +
                                 string.Join(
                                     ",",
                                     viewTypeFilter.Types.Select(
                                         t => "'" + t.Replace("'", string.Empty) + "'")) + ")";

            return typeConditions;
        }

        private static IEnumerable<PermissionType> GetAllPermissionTypes()
        {
            return PermissionTypeInfo.AllPermissionTypes;
        }

        // Returns the T-SQL that creates the database. The name is escaped two ways: "]" is
        // doubled for the bracketed identifier, and "'" is doubled for the N'...' file literals,
        // so my]db becomes [my]]db].
        private static string GetCreateDatabaseCommand(
            DbConfiguration configuration,
            SqlConnection openMasterConnection,
            string dbName)
        {
            var identifierName = (dbName ?? string.Empty).Replace("]", "]]");
            var literalName = (dbName ?? string.Empty).Replace("'", "''");

            // An AppSettings override replaces the whole command; each [name] token, matched
            // case-insensitively, becomes the bracketed identifier. "$" is doubled because
            // Regex.Replace treats "$" in the replacement as a substitution marker.
            var createDbCommandOverride = ConfigurationManager.AppSettings["SqlServer.CreateDatabaseCommand"];
            if (!string.IsNullOrWhiteSpace(createDbCommandOverride))
            {
                return Regex.Replace(createDbCommandOverride, @"\[name\]", ("[" + identifierName + "]").Replace("$", "$$"), RegexOptions.IgnoreCase);
            }

            // Reads the instance's default data and log paths and its edition over the already
            // open connection; the result must have at least one row.
            using (
                var defaultPathsCmd =
                    new SqlCommand(
                        "select serverproperty('instancedefaultdatapath') AS [DefaultDataPath], serverproperty('instancedefaultlogpath') AS [DefaultLogPath], serverproperty('Edition') AS [Edition]",
                        openMasterConnection))
            using (SqlDataReader reader = defaultPathsCmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    var cmd = "CREATE DATABASE [" + identifierName + "] CONTAINMENT = NONE";
                    // The sql.azure-support setting must agree with the server edition. An Azure
                    // server without the flag throws, and so does the flag on a non-Azure server.
                    // Only the Azure case with the flag returns the bare command, with no file
                    // placement.
                    if (reader.GetString(reader.GetOrdinal("Edition")) != AZURE_SQLSERVER_PROPERTY &&
                        configuration.GetCommonProperty<bool>("sql.azure-support"))
                        throw new InvalidOperationException("The database server is not Azure SQL");
                    if (reader.GetString(reader.GetOrdinal("Edition")) == AZURE_SQLSERVER_PROPERTY &&
                        !configuration.GetCommonProperty<bool>("sql.azure-support"))
                        throw new InvalidOperationException("Your operation is not supported for Azure SQL");
                    
                    if (reader.GetString(reader.GetOrdinal("Edition")) == AZURE_SQLSERVER_PROPERTY &&
                        configuration.GetCommonProperty<bool>("sql.azure-support"))
                    {
                        return cmd;
                    }
                    else
                    {
                        var dataPath = reader.GetString(reader.GetOrdinal("DefaultDataPath"));
                        var logPath = reader.GetString(reader.GetOrdinal("DefaultLogPath"));

                        // Ensures a trailing separator so the file name can be appended directly;
                        // on Windows "D:\Data" becomes "D:\Data\".
                        dataPath = dataPath[dataPath.Length - 1] == Path.DirectorySeparatorChar
                                   ? dataPath
                                   : $"{dataPath}{Path.DirectorySeparatorChar}";
                        logPath = logPath[logPath.Length - 1] == Path.DirectorySeparatorChar
                                      ? logPath
                                      : $"{logPath}{Path.DirectorySeparatorChar}";

                        // Sizes and growth values default to "16MB" and are inserted into the SQL
                        // unquoted, so configured values must be valid SQL size expressions.
                        var dataSize = configuration.GetCommonProperty<string>("datasize", "16MB");
                        var dataFileGrowth = configuration.GetCommonProperty<string>("datafilegrowth", "16MB");
                        var logSize = configuration.GetCommonProperty<string>("logsize", "16MB");
                        var logFileGrowth = configuration.GetCommonProperty<string>("logfilegrowth", "16MB");

                        // A random suffix (32 hex digits, format N) goes into both the logical and
                        // the physical file names. For the database Evvitor, the data file is
                        // named Evvitor_<hex>_data and stored as <dataPath>Evvitor_<hex>.mdf, so
                        // two databases with the same name never share a file name.
                        var uniqueId = $"_{Guid.NewGuid():N}";

                        return cmd + " ON PRIMARY " +
                               "(NAME = N'" + literalName + uniqueId + "_data', FILENAME = N'" +
                               dataPath.Replace("'", "''") + literalName + uniqueId + ".mdf', SIZE = " + dataSize +
                               ", MAXSIZE = UNLIMITED, FILEGROWTH = " + dataFileGrowth + " ) " +
                               "LOG ON (NAME = N'" + literalName + uniqueId + "_log', FILENAME = N'" +
                               logPath.Replace("'", "''") + literalName + uniqueId + ".ldf', SIZE = " + logSize +
                               ", MAXSIZE = UNLIMITED, FILEGROWTH = " + logFileGrowth + ")";
                    }
                }
            }

            // this path should not be reachable
            throw new InvalidOperationException("The default data and log path cannot be determined.");
        }

        // Builds one SQL predicate for an attribute filter; the column defaults to "m." plus
        // SaveKey. The value is formatted by interpolation, so null becomes "". The placeholders
        // [ME] and [ISNEW] are checked before the operator and take precedence over it.
        private static string GetNewFilterValue(
            ViewAttributeFilter k,
            object f,
            IUser currentUser,
            string attributeName = null)
        {
            if (attributeName == null)
            {
                attributeName = "m." + k.SaveKey;
            }

            var value = $"{f}";

            if (value == "[ME]")
            {
                // Matches a list stored with "||" delimiters around each key: OriginKey abc gives
                // like '%||abc||%'. With no current user, the pattern becomes '%||||%'.
                return attributeName + " like '%||" + currentUser?.OriginKey + "||%'";
            }

            if (value == "[ISNEW]")
            {
                // Converts the column with style 101 (mm/dd/yyyy) and keeps values whose day
                // difference from the current date is below 2, meaning today or yesterday by
                // calendar-day boundaries.
                return "DATEDIFF(dd, convert(datetime, " + attributeName + ", 101), GetDate()) < 2";
            }

            switch (k.Operator)
            {
                // For Contains, StartsWith and EndsWith, an empty value matches any non-null
                // column. Otherwise quotes are doubled and "[" becomes "[[]" so LIKE treats it
                // literally; for example, a[b gives like '%a[[]b%'. The characters % and _ in the
                // value still act as wildcards.
                case ViewAttributeFilter.ViewAttributeFilterOperator.Contains:
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        return attributeName + " is not null";
                    }

                    return attributeName + " like '%" + value.Replace("'", "''").Replace("[", "[[]") + "%'";
                }

                case ViewAttributeFilter.ViewAttributeFilterOperator.StartsWith:
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        return attributeName + " is not null";
                    }

                    return attributeName + " like '" + value.Replace("'", "''").Replace("[", "[[]") + "%'";
                }

                case ViewAttributeFilter.ViewAttributeFilterOperator.EndsWith:
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        return attributeName + " is not null";
                    }

                    return attributeName + " like '%" + value.Replace("'", "''").Replace("[", "[[]") + "'";
                }

                case ViewAttributeFilter.ViewAttributeFilterOperator.IsNullOrWhitespace:
                {
                    // Wrapping the column in isnull and trimming both sides makes null, '' and '
                    // ' all match.
                    return "ltrim(rtrim(isnull(" + attributeName + ",''))) = ''";
                }

                default:
                {
                    // this case handles ViewAttributeFilter.ViewAttributeFilterOperator.IsEqual
                    // unless the attribute filter operator is ViewAttributeFilter.ViewAttributeFilterOperator.IsEmpty
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return "ltrim(rtrim(isnull(" + attributeName + ", ''))) = ''";
                    }

                    return attributeName + " = '" + value.Replace("'", "''") + "'";
                }
            }
        }

        // Variant for the search-row subquery. It returns null when the condition cannot apply to
        // a single stored value; otherwise it returns the predicate prefixed with "and " so it
        // appends to the type match. For example, Contains x on s.Value gives "and s.Value like
        // '%x%'".
        private static string GetNewFilterValueForInnerAccess(
            ViewAttributeFilter filter,
            object value,
            IUser currentUser,
            string attributeName = null)
        {
            // the empty and notempty criteria must not be converted directly as they check for a flat string value this is
            // not the case for properties only the name of them. This name is the attribute key in the Item table.
            if (CommonUtility.In(filter.Operator,
                    ViewAttributeFilter.ViewAttributeFilterOperator.IsNullOrWhitespace,
                    ViewAttributeFilter.ViewAttributeFilterOperator.IsNotNullOrWhitespace))
            {
                return null;
            }

            // need to skip the [isnew] value as it can be only applied on "external" condition stage in the sub sql query. 
            // inside of the subquery itself it can be applied directly because the join then happens in memory and not on SQL server using the [isnew] placeholder.
            var f = $"{value}";
            // [ISNEW] yields null here because its date condition cannot be applied inside the
            // subquery.
            if (f == "[ISNEW]")
            {
                return null;
            }

            return "and " + GetNewFilterValue(filter, value, currentUser, attributeName);
        }

        // Column names equal the PermissionType member names; a value that is not a defined member
        // gives null.
        private static string GetPermissionTypeColumnName(PermissionType pt)
        {
            return Enum.GetName(typeof(PermissionType), pt);
        }

        // Puts the creation information into result when its entity key or origin key was
        // requested, and into additionalEntitiesDict otherwise. A later entry with the same entity
        // key replaces the earlier one.
        private static void SelectEntitiesAddOrUpdateEntityCreationInformation(
            DbEntityCreationInformation ci,
            Dictionary<Guid, DbEntityCreationInformation> result,
            Dictionary<Guid, DbEntityCreationInformation> additionalEntitiesDict,
            HashSet<Guid> entityKeysSet,
            HashSet<string> originKeysSet)
        {
            if (entityKeysSet.Contains(ci.EntityKey) || originKeysSet.Contains(ci.OriginKey))
            {
                // update or add to result set
                if (!result.ContainsKey(ci.EntityKey))
                {
                    result.Add(ci.EntityKey, ci);
                }
                else
                {
                    result[ci.EntityKey] = ci;
                }
            }
            else
            {
                // update or add to additional entities
                if (!additionalEntitiesDict.ContainsKey(ci.EntityKey))
                {
                    additionalEntitiesDict.Add(ci.EntityKey, ci);
                }
                else
                {
                    additionalEntitiesDict[ci.EntityKey] = ci;
                }
            }
        }

        // Handles one reader row that links an entity (column EntityKey) to a related entity
        // (columnName). addMethod is invoked only when the entity is already known in either
        // dictionary and did not come from the cache.
        private static void SelectEntitiesReadRelated(
            string columnName,
            SqlDataReader reader,
            Action<Guid, Guid> addMethod,
            Dictionary<Guid, DbEntityCreationInformation> result,
            Dictionary<Guid, DbEntityCreationInformation> additionalEntitiesDict)
        {
            if (string.IsNullOrWhiteSpace(columnName))
            {
                throw new ParameterException("columnName", nameof(SelectEntitiesReadRelated));
            }

            if (reader == null)
            {
                throw new ParameterException("reader", nameof(SelectEntitiesReadRelated));
            }

            if (addMethod == null)
            {
                throw new ParameterException("addMethod", nameof(SelectEntitiesReadRelated));
            }

            // Get<Guid> reads the typed column value from the current row.
            var entityKey = Get<Guid>(reader, "EntityKey");

            DbEntityCreationInformation ci;
            if (!SelectEntitiesTryGetEntityCreationInformation(entityKey, out ci, result, additionalEntitiesDict)
                || ci is DbEntityFromCacheCreationInformation)
            {
                // Do not bother if there is no result containing the entity ... or the result is from the cache
                // Note: from cache is checked since the values from the cache can not be changed due to write protection
                //       thus setting changed child keys does not change already queried children
                return;
            }

            var relatedEntity = Get<Guid>(reader, columnName);

            addMethod?.Invoke(entityKey, relatedEntity);
        }

        // Looks up result first and falls back to additionalEntitiesDict, so an entry in result
        // wins when a key is in both.
        private static bool SelectEntitiesTryGetEntityCreationInformation(
            Guid entityKey,
            out DbEntityCreationInformation ci,
            Dictionary<Guid, DbEntityCreationInformation> result,
            Dictionary<Guid, DbEntityCreationInformation> additionalEntitiesDict)
        {
            return result.TryGetValue(entityKey, out ci) || additionalEntitiesDict.TryGetValue(entityKey, out ci);
        }

        // Validates and logs before throwing, so a missing command or connection is recorded even
        // if the caller swallows the exception.
        private static void SetCommandConnection(SqlCommand command, SqlConnection connection)
        {
            if (command == null)
            {
                var exception = new ParameterException("command", nameof(SetCommandConnection));
                LoggingUtility.LogException(exception);
                throw exception;
            }

            if (connection == null)
            {
                var exception = new ParameterException("connection", nameof(SetCommandConnection));
                LoggingUtility.LogException(exception);
                throw exception;
            }

            command.Connection = connection;
        }

        // Keeps one SqlTransaction per framework transaction id; calling again with the same id
        // reuses the mapped entry. The factory opens a dedicated connection under the configured
        // impersonation and begins a ReadCommitted transaction. The Disposed handler removes the
        // mapping, so a transaction whose connection is gone is not handed out again.
        public override void BeginSystemSpecificTransaction(DbTransaction transaction)
        {
            _sqlTransactionsByEvvitorTransaction.GetOrAdd(
                transaction.Id,
                __ =>
                {
                    var configuration = transaction.DbStorage.Configuration;
                    using (new ImpersonationScope(configuration.ImpersonationDomain, configuration.ImpersonationUser, configuration.ImpersonationPassword))
                    {
                        var connection = new SqlConnection(configuration.SystemSpecificConnectionString);
                        connection.Disposed += (s, e) =>
                        {
                            SqlTransaction removedTransaction;
                            _sqlTransactionsByEvvitorTransaction.TryRemove(transaction.Id, out removedTransaction);
                        };
                        connection.Open();
                        return connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                    }
                },
                true,
                true);
        }

        // Calls the base class's CanOpenStorage, not the override in this class.
        public override bool CanCreateStorage(string connectionString)
        {
            return base.CanOpenStorage(connectionString);
        }

        // Deletion is allowed whenever this class's open test succeeds.
        public override bool CanDeleteStorage(string connectionString)
        {
            return CanOpenStorage(connectionString);
        }

        // Builds an Open-mode configuration from the connection string and tries to open and close
        // a connection under impersonation. It returns true only when the tenant property is set
        // and the connection opens; any exception or a missing tenant gives false.
        public override bool CanOpenStorage(string connectionString)
        {
            try
            {
                var systemSpecificConnection = new DbConfiguration(
                    this,
                    connectionString,
                    DbConfiguration.Mode.Open);

                using (new ImpersonationScope(
                    systemSpecificConnection.ImpersonationDomain,
                    systemSpecificConnection.ImpersonationUser,
                    systemSpecificConnection.ImpersonationPassword))
                {
                    // tenant is important, as SQL server can not create a connection if the database does not exist
                    if (systemSpecificConnection.GetCommonProperty(TenantName, (string)null) != null)
                    {
                        using (var connection = new SqlConnection(systemSpecificConnection.SystemSpecificConnectionString))
                        {
                            connection.Open();
                            connection.Close();
                            return true;
                        }
                    }
                }
            }
            catch (SqlException)
            {
                // this should not be logged as the existence of a database can be checked through this method
            }
            catch (Exception exception)
            {
                // this can be probably not reached due to checks in earlier code
                // but reduces the risk of application crashes if it is changed
                LoggingUtility.LogException(exception);
            }

            return false;
        }

        // Bulk import is allowed for every storage.
        public override bool CanRunBulkImport(DbStorage storage)
        {
            return true;
        }

        // Removing the mapping first means a later commit with the same id finds nothing and does
        // nothing; an unknown id is a no-op. The connection is captured before Commit, then the
        // transaction and the connection are disposed. Disposing the connection runs its Disposed
        // handler, whose second TryRemove finds nothing.
        public override void CommitSystemSpecificTransaction(DbTransaction transaction)
        {
            SqlTransaction sqlTransaction;
            if (_sqlTransactionsByEvvitorTransaction.TryRemove(transaction.Id, out sqlTransaction))
            {
                try
                {
                    SqlConnection connectionToClose = sqlTransaction.Connection;
                    sqlTransaction.Commit();

                    sqlTransaction.Dispose();
                    connectionToClose.Dispose();
                }
                catch (InvalidOperationException exception)
                {
                    // if the transaction was aborted by the server the "sqlTransaction.Commit();" line will throw a "This SqlTransaction has completed; it is no longer usable" exception
                    // in this case we log the exception and swallow it
                    LoggingUtility.LogException(exception);
                }
            }
        }

        // Connects with an empty Initial Catalog, so the server's default database is used. It
        // creates the database only if GetSchema("Databases") does not list it, then polls until
        // it opens and applies the schema. Any exception is logged and reported as false.
        public override bool CreateDatabase(DbConfiguration configuration)
        {
            try
            {
                var masterConnectionStringBuilder = new SqlConnectionStringBuilder(configuration.SystemSpecificConnectionString)
                {
                    InitialCatalog = string.Empty,
                    MultipleActiveResultSets = true
                };

                using (var _ = new ImpersonationScope(configuration.ImpersonationDomain, configuration.ImpersonationUser, configuration.ImpersonationPassword))
                using (SqlConnection connection = new SqlConnection(masterConnectionStringBuilder.ConnectionString))
                {
                    connection.Open();
                    // Forwards server informational messages raised on this connection to the
                    // system event log.
                    connection.InfoMessage += (s, e) => LoggingUtility.LogInformation(ExternalServices.SystemEventLog, 0, "SQL Server Storage Output: {0}", e.Message);

                    var dbTable = connection.GetSchema("Databases");

                    var firstConnectionStringBuilder = new SqlConnectionStringBuilder(configuration.SystemSpecificConnectionString);

                    // DataTable.Select filter on the database_name column that
                    // GetSchema("Databases") returns.
                    var existingDatabaseRows = dbTable.Select($"database_name = '{firstConnectionStringBuilder.InitialCatalog}'");
                    if (existingDatabaseRows == null || existingDatabaseRows.IsEmpty())
                    {
                        // Create the database if it does not exist
                        using (var createDatabase = new SqlCommand(
                            GetCreateDatabaseCommand(
                                configuration,
                                connection,
                                firstConnectionStringBuilder.InitialCatalog), connection))
                        {
                            // Increase timeout (time to create the database), as the database might be quite large
                            createDatabase.CommandTimeout = 300;
                            CommonUtility.ExecuteNonQuery(
                                createDatabase);
                        }
                    }

                    connection.Close();
                }

                var isListed = false;
                // There are 600 attempts, each preceded by a 500 ms sleep, which gives at most 300
                // seconds. The first success ends the loop; every failure is ignored.
                for (var i = 0; i < 10 * 60; i++) // wait a maximum of 5min => this startup is only done once when the complete service is set up!
                {
                    System.Threading.Thread.Sleep(500);
                    try
                    {
                        // Check multiple times if the database was created by trying to open the database
                        using (var _ = new ImpersonationScope(configuration.ImpersonationDomain, configuration.ImpersonationUser, configuration.ImpersonationPassword))
                        using (var connection = new SqlConnection(configuration.SystemSpecificConnectionString))
                        {
                            connection.Open();
                            connection.Close();
                            isListed = true;
                            break;
                        }
                    }
                    catch
                    {
                        // Opening the database did not work, continue to check again
                    }
                }

                if (!isListed)
                {
                    LoggingUtility.LogError(ExternalServices.SystemEventLog, 0, "The database was not listed in time span of 60 seconds");
                    return false;
                }

                // The schema is applied only after a connection to the new database has opened.
                this.UpdateSchemaIfNeeded(configuration, DbConfiguration.Mode.Open);
                return true;
            }
            catch (Exception exception)
            {
                LoggingUtility.LogException(exception);
                return false;
            }
        }
    }
}
