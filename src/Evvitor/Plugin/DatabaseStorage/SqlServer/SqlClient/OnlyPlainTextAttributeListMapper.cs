/*
 * Sends attribute tuples as evvitor.AttributeList rows, with Item1 as the entity key, Item2 as the
 * type, Item3 as the LCID and Item4 as text converted from HTML to plain text. Only the EntityKey,
 * Type, LCID and PlainTextValue columns are written. DataType and Value are declared but never
 * set.
 */
using Microsoft.SqlServer.Server;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;
using System.Data;

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient
{
    public class OnlyPlainTextAttributeListMapper : CollectionMapperBase<(Guid, string, int, string)>
    {
        const string TYPENAME = "evvitor.AttributeList";

        public OnlyPlainTextAttributeListMapper(IEnumerable<(Guid, string, int, string)> source) : base(source) { }

        public override string TypeName => TYPENAME;

        protected override IEnumerable<SqlMetaData> BuildMetaData()
        {
            yield return new SqlMetaData("EntityKey", SqlDbType.UniqueIdentifier);
            yield return new SqlMetaData("Type", SqlDbType.NVarChar, 255);
            yield return new SqlMetaData("LCID", SqlDbType.Int);
            yield return new SqlMetaData("DataType", SqlDbType.NVarChar, -1);
            yield return new SqlMetaData("Value", SqlDbType.NVarChar, -1);
            yield return new SqlMetaData("PlainTextValue", SqlDbType.NVarChar, -1);
        }

        protected override void SetMetaData(SqlDataRecord record, (Guid, string, int, string) item)
        {
            record.SetGuid(0, item.Item1);

            if (item.Item2 != null)
                record.SetString(1, item.Item2);

            record.SetInt32(2, item.Item3);

            // Null, empty or whitespace-only text skips the conversion and leaves PlainTextValue
            // unwritten.
            if (!string.IsNullOrWhiteSpace(item.Item4))
            {
                var plainValue = HtmlUtility.HtmlToPlainText(item.Item4);
                // Index 5 is PlainTextValue, the sixth column declared in BuildMetaData.
                record.SetString(5, plainValue);
            }

        }
    }
}
