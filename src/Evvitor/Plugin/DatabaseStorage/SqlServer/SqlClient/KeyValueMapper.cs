/*
 * Turns string-keyed pairs into two-column SQL Server records, storing each key as text and each
 * value as JSON, for the table type named by TypeName.
 */
using Microsoft.SqlServer.Server;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Collections.Generic;
using System.Data;

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient
{
    public class KeyValueMapper : CollectionMapperBase<KeyValuePair<string, object>>
    {
        private const string TYPENAME = "evvitor.KeyValueList";

        public KeyValueMapper(IEnumerable<KeyValuePair<string, object>> source) : base(source)
        {

        }

        public override string TypeName => TYPENAME;

        protected override IEnumerable<SqlMetaData> BuildMetaData()
        {
            yield return new SqlMetaData("Key", SqlDbType.NVarChar, 255);
            // Length -1 declares NVARCHAR(MAX), so serialized values have no size cap, unlike keys
            // at 255 characters.
            yield return new SqlMetaData("Value", SqlDbType.NVarChar, -1);
        }

        protected override void SetMetaData(SqlDataRecord record, KeyValuePair<string, object> item)
        {
            record.SetString(0, item.Key);
            // Indexes follow BuildMetaData's order: 0 is Key, 1 is Value.
            record.SetString(1, SerializationUtility.ToJson(item.Value));
        }
    }
}
