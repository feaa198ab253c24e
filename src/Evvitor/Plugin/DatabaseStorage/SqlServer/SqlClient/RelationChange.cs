/*
 * Carries one relation change, which RelationChangeListMapper writes as one row.
 */
using System;

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient
{
    class RelationChange
    {
        public string Action { get; set; }
        public Guid ConnectionKey { get; set; }
        public Guid SourceKey { get; set; }
        public Guid TargetKey { get; set; }
    }
}
