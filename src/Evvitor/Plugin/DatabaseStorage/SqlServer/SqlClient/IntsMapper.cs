using Microsoft.SqlServer.Server;
using System.Collections.Generic;
using System.Data;
using System.Linq;


namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient
{
    /// <summary>
    /// Sends distinct integers as evvitor.IntList; duplicate values collapse into one row, so the
    /// row count can drop below the input count.
    /// </summary>
    public class IntsMapper : CollectionMapperBase<int>
    {
        public IntsMapper(IEnumerable<int> source) : base(source?.Distinct()) { }

        public override string TypeName => "evvitor.IntList";

        protected override IEnumerable<SqlMetaData> BuildMetaData()
        {
            yield return new SqlMetaData("Value", SqlDbType.Int);
        }

        protected override void SetMetaData(SqlDataRecord record, int item)
        {
            record.SetInt32(0, item);
        }
    }
}
