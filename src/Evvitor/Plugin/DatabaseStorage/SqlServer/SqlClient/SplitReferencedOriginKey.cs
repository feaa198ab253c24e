/*
 * Carries the values for one evvitor.SplitReferencedOriginKeyList row, and each property fills the
 * column of the same name.
 */
using System;

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient
{
    class SplitReferencedOriginKey
    {
        public string DataType { get; set; }
        public Guid EntityKey { get; set; }
        public int LCID { get; set; }
        public Guid TargetKey { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }
}
