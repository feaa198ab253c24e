/*
 * Serves as the shared base for two-GUID relation table types. Each tuple becomes a row with Item1
 * in the first column and Item2 in the second. Subclasses supply the type name and may rename both
 * columns through Key0 and Key1.
 */
using Microsoft.SqlServer.Server;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient
{
    public abstract class RelationListMapperBase : CollectionMapperBase<Tuple<Guid, Guid>>
    {
        const string DEFAULTKEY0 = "SourceKey";
        const string DEFAULTKEY1 = "TargetKey";

        /// <summary>
        /// Tuple equality compares items by value, so two separate Tuple(a, b) instances collapse
        /// into one row.
        /// </summary>
        protected RelationListMapperBase(IEnumerable<Tuple<Guid, Guid>> source) : base(source?.Distinct()) { }

        protected virtual string Key0 => DEFAULTKEY0;

        protected virtual string Key1 => DEFAULTKEY1;

        protected override IEnumerable<SqlMetaData> BuildMetaData()
        {
            yield return new SqlMetaData(Key0, SqlDbType.UniqueIdentifier);
            yield return new SqlMetaData(Key1, SqlDbType.UniqueIdentifier);
        }

        protected override void SetMetaData(SqlDataRecord record, Tuple<Guid, Guid> item)
        {
            record.SetGuid(0, item.Item1);
            record.SetGuid(1, item.Item2);
        }
    }
}
