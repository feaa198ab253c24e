/*
 * Sends GUID pairs as evvitor.ShapeRelationList with the base's SourceKey and TargetKey columns
 * and with duplicate pairs removed.
 */
using System;
using System.Collections.Generic;

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient
{
    public class ShapeRelationListMapper : RelationListMapperBase
    {
        const string TYPENAME = "evvitor.ShapeRelationList";


        public ShapeRelationListMapper(IEnumerable<Tuple<Guid, Guid>> source) : base(source) { }

        public override string TypeName => TYPENAME;
    }
}
