/*
 * Turns DbFile objects into rows of the evvitor.FileList table type. BuildMetaData declares six
 * columns, and SetMetaData fills them for each item. The entity key is written for every row. The
 * four text columns and the binary column are written only when their value is non-null.
 */
using Microsoft.SqlServer.Server;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;
using System.Collections.Generic;
using System.Data;

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient
{
    /// <summary>
    /// Maps each DbFile to one row of the evvitor.FileList table type; columns are filled by
    /// ordinal, so SetMetaData indexes must follow the BuildMetaData order.
    /// </summary>
    public class FileListMapper : CollectionMapperBase<DbFile>
    {
        const string TYPENAME = "evvitor.FileList";

        public FileListMapper(IEnumerable<DbFile> items) : base(items) { }

        public override string TypeName => TYPENAME;

        protected override IEnumerable<SqlMetaData> BuildMetaData()
        {
            yield return new SqlMetaData("EntityKey", SqlDbType.UniqueIdentifier);
            yield return new SqlMetaData("Name", SqlDbType.NVarChar, 256L);
            yield return new SqlMetaData("Type", SqlDbType.NVarChar, 255L);
            yield return new SqlMetaData("Extension", SqlDbType.NVarChar, 256L);
            yield return new SqlMetaData("MimeType", SqlDbType.NVarChar, 256L);
            // Length -1 declares varbinary(max), so file content has no size cap at this layer.
            yield return new SqlMetaData("Data", SqlDbType.VarBinary, -1);
        }

        protected override void SetMetaData(SqlDataRecord record, DbFile item)
        {
            record.SetGuid(0, item.EntityKey);

            if (item.Name != null)
                record.SetString(1, item.Name);

            if (item.Type != null)
                record.SetString(2, item.Type);

            if (item.Extension != null)
            {
                record.SetString(3, item.Extension);
            }
            if (item.MimeType != null)
            {
                record.SetString(4, item.MimeType);
            }

            // GetData is called once, and the same array is used for both the null check and the
            // write.
            var content = item.GetData();

            if (content != null)
            {
                // Copies the whole array starting at field offset 0, so a 10-byte array writes
                // bytes 0 through 9.
                record.SetBytes(5, 0, content, 0, content.Length);
            }
        }
    }
}
