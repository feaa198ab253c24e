/*
 * Writes each SplitReferencedOriginKey as a six-column row. The first five columns match those
 * declared by OnlyPlainTextAttributeListMapper, and TargetKey follows them. Every column is
 * written for every item, and the source is sent without removing duplicates.
 */
using Microsoft.SqlServer.Server;
using System.Collections.Generic;
using System.Data;

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient
{
    class SplitReferencedOriginKeyListMapper : CollectionMapperBase<SplitReferencedOriginKey>
    {
        const string TYPENAME = "evvitor.SplitReferencedOriginKeyList";

        public SplitReferencedOriginKeyListMapper(IEnumerable<SplitReferencedOriginKey> source) : base(source) { }

        public override string TypeName => TYPENAME;

        protected override IEnumerable<SqlMetaData> BuildMetaData()
        {
            yield return new SqlMetaData("EntityKey", SqlDbType.UniqueIdentifier);
            yield return new SqlMetaData("Type", SqlDbType.NVarChar, 255);
            yield return new SqlMetaData("LCID", SqlDbType.Int);
            // Length -1 declares nvarchar(max) for DataType and Value, while Type is limited to
            // 255 characters.
            yield return new SqlMetaData("DataType", SqlDbType.NVarChar, -1);
            yield return new SqlMetaData("Value", SqlDbType.NVarChar, -1);
            yield return new SqlMetaData("TargetKey", SqlDbType.UniqueIdentifier);
        }

        protected override void SetMetaData(SqlDataRecord record, SplitReferencedOriginKey item)
        {
            record.SetGuid(0, item.EntityKey);
            // Unlike in FileListMapper, the string setters run without null checks, so Type,
            // DataType and Value are passed as they are.
            record.SetString(1, item.Type);
            record.SetInt32(2, item.LCID);
            record.SetString(3, item.DataType);
            record.SetString(4, item.Value);
            record.SetGuid(5, item.TargetKey);
        }
    }
}
