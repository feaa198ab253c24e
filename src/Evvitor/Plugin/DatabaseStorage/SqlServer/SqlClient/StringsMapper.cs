using Microsoft.SqlServer.Server;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient
{
    /// <summary>
    /// The column name and maximum length can be configured, but the SQL type name stays
    /// evvitor.StringList for every instance.
    /// </summary>
    public class StringsMapper : CollectionMapperBase<string>
    {
        private const string TYPENAME = "evvitor.StringList";
        private string _columnName;
        private int _length;

        /// <summary>
        /// The default length of -1 means nvarchar(max); duplicate strings are removed before
        /// sending.
        /// </summary>
        public StringsMapper(IEnumerable<string> source, string columnName = "Value", int length = -1) : base(source?.Distinct())
        {
            _columnName = columnName;
            _length = length;
        }

        public override string TypeName => TYPENAME;

        protected override IEnumerable<SqlMetaData> BuildMetaData()
        {
            yield return new SqlMetaData(_columnName, SqlDbType.NVarChar, _length);
        }

        protected override void SetMetaData(SqlDataRecord record, string item)
        {
            record.SetString(0, item);
        }
    }
}
