/*
 * Sends pairs of optional GUIDs as evvitor.PermissionRedirectNullableList rows, with Item1 as
 * PermissionKey and Item2 as RequestKey. An element without a value leaves its column unwritten,
 * so either column can be absent in a row.
 */
using System;
using System.Collections.Generic;
using Microsoft.SqlServer.Server;
using System.Data;

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient
{
    public class PermissionRedirectListMapper : CollectionMapperBase<(Guid?, Guid?)>
    {
        /// <summary>
        /// The constructor is internal, so only code in the same assembly can build this mapper.
        /// Duplicate pairs are kept.
        /// </summary>
        internal PermissionRedirectListMapper(IEnumerable<(Guid?, Guid?)> source)
                        : base(source)
        {
        }
        public override string TypeName => "evvitor.PermissionRedirectNullableList";

        protected override IEnumerable<SqlMetaData> BuildMetaData()
        {
            yield return new SqlMetaData("PermissionKey", SqlDbType.UniqueIdentifier);
            yield return new SqlMetaData("RequestKey", SqlDbType.UniqueIdentifier);
        }

        protected override void SetMetaData(SqlDataRecord record, (Guid?, Guid?) item)
        {
            if (item.Item1.HasValue)
            {
                record.SetGuid(0, item.Item1.Value);
            }

            if (item.Item2.HasValue)
            {
                record.SetGuid(1, item.Item2.Value);
            }
        }
    }
}
