/*
 * Writes each RelationChange as one row of evvitor.RelationChangeList. The class is internal, so
 * it can only be used within its assembly.
 */
using Microsoft.SqlServer.Server;
using System.Collections.Generic;
using System.Data;

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient
{
    class RelationChangeListMapper : CollectionMapperBase<RelationChange>
    {
        const string TYPENAME = "evvitor.RelationChangeList";

        public RelationChangeListMapper(IEnumerable<RelationChange> source) : base(source) { }

        public override string TypeName => TYPENAME;

        protected override IEnumerable<SqlMetaData> BuildMetaData()
        {
            // The column order is SourceKey, ConnectionKey, TargetKey, Action, which differs from
            // the property order in RelationChange. The SetMetaData indexes follow this list.
            yield return new SqlMetaData("SourceKey", SqlDbType.UniqueIdentifier);
            yield return new SqlMetaData("ConnectionKey", SqlDbType.UniqueIdentifier);
            yield return new SqlMetaData("TargetKey", SqlDbType.UniqueIdentifier);
            // Action is capped at 50 characters.
            yield return new SqlMetaData("Action", SqlDbType.NVarChar, 50L);
        }

        protected override void SetMetaData(SqlDataRecord record, RelationChange item)
        {
            record.SetGuid(0, item.SourceKey);
            record.SetGuid(1, item.ConnectionKey);
            record.SetGuid(2, item.TargetKey);
            record.SetString(3, item.Action);
        }
    }
}
