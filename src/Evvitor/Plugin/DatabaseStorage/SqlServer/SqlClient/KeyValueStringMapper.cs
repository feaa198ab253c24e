/*
 * Sends key/string pairs as evvitor.KeyValueList rows with the same Key and Value columns as
 * KeyValueJsonMapper. The value text is written unchanged instead of being serialized.
 */
using Microsoft.SqlServer.Server;
using System.Collections.Generic;
using System.Data;

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient
{
    public class KeyValueStringMapper : CollectionMapperBase<KeyValuePair<string, string>>
    {
        private const string TYPENAME = "evvitor.KeyValueList";

        public KeyValueStringMapper(IEnumerable<KeyValuePair<string, string>> source) : base(source) { }

        public override string TypeName => TYPENAME;

        protected override IEnumerable<SqlMetaData> BuildMetaData()
        {
            yield return new SqlMetaData("Key", SqlDbType.NVarChar, 255L);
            // Length -1 declares nvarchar(max) for the value, while keys are limited to 255
            // characters.
            yield return new SqlMetaData("Value", SqlDbType.NVarChar, -1L);
        }

        protected override void SetMetaData(SqlDataRecord record, KeyValuePair<string, string> item)
        {
            record.SetString(0, item.Key);
            record.SetString(1, item.Value);
        }
    }
}
