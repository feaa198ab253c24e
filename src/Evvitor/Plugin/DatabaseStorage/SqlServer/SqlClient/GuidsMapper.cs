/*
 * Declares one uniqueidentifier column and writes each GUID into it as one row.
 */
using Microsoft.SqlServer.Server;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient
{
    /// <summary>
    /// Sends a set of distinct GUIDs as the single-column evvitor.GuidList table type.
    /// </summary>
    public class GuidsMapper : CollectionMapperBase<Guid>
    {
        private const string TYPENAME = "evvitor.GuidList";

        /// <summary>
        /// Distinct is deferred and runs only when the sequence is enumerated, so an input of a, b,
        /// a yields two rows. A null source is passed on as null rather than failing here.
        /// </summary>
        public GuidsMapper(IEnumerable<Guid> source) : base(source?.Distinct()) { }

        public override string TypeName => TYPENAME;

        protected override IEnumerable<SqlMetaData> BuildMetaData()
        {
            yield return new SqlMetaData("Value", SqlDbType.UniqueIdentifier);
        }

        protected override void SetMetaData(SqlDataRecord record, Guid item)
        {
            record.SetGuid(0, item);
        }
    }
}
