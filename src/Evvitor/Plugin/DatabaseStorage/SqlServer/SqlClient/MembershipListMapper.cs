/*
 * Sends GUID pairs as evvitor.MembershipList with the columns UserKey and UserGroupKey. Each
 * tuple's Item1 fills UserKey and Item2 fills UserGroupKey, and the base drops duplicate pairs.
 */
using System;
using System.Collections.Generic;

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient
{
    public class MembershipListMapper : RelationListMapperBase
    {
        public MembershipListMapper(IEnumerable<Tuple<Guid, Guid>> source) : base(source)
        {

        }

        const string KEY0 = "UserKey";
        const string KEY1 = "UserGroupKey";

        const string TYPENAME = "evvitor.MembershipList";

        public override string TypeName => TYPENAME;

        protected override string Key0 => KEY0;

        protected override string Key1 => KEY1;
    }
}
