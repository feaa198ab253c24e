/*
 * Sends key/object pairs as two-column rows and turns each value into JSON text before it is
 * written.
 */
using Microsoft.SqlServer.Server;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Collections.Generic;
using System.Data;

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient
{
    /// <summary>
    /// Shares the evvitor.KeyValueList type with KeyValueStringMapper, so both column lists must
    /// stay identical.
    /// </summary>
    public class KeyValueJsonMapper : CollectionMapperBase<KeyValuePair<string, object>>
    {
        private const string TYPENAME = "evvitor.KeyValueList";

        /// <summary>
        /// Unlike the GUID, int and relation mappers, this one does not deduplicate its source, so
        /// a repeated key produces one row per occurrence.
        /// </summary>
        public KeyValueJsonMapper(IEnumerable<KeyValuePair<string, object>> source) : base(source) { }

        public override string TypeName => TYPENAME;

        protected override IEnumerable<SqlMetaData> BuildMetaData()
        {
            yield return new SqlMetaData("Key", SqlDbType.NVarChar, 255L);
            yield return new SqlMetaData("Value", SqlDbType.NVarChar, -1L);
        }

        protected override void SetMetaData(SqlDataRecord record, KeyValuePair<string, object> item)
        {
            record.SetString(0, item.Key);
            // The value column is nvarchar(max), so its declared length puts no limit on the
            // serialized JSON.
            record.SetString(1, SerializationUtility.ToJson(item.Value));
        }
    }
}
