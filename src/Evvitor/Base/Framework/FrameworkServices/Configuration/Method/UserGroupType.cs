/*
 * Entity type for user groups. Its default text key is "UserGroupType." plus Name, and its
 * storable type name is IUserGroup. AfterSerialization looks up BaseType in method.UserGroupTypes
 * and passes the match, or null, to the shared EntityType step.
 */
using System.Xml.Serialization;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method
{
	public class UserGroupType : EntityType, IUserGroupType
	{
        public override string DefaultTextKey
        {
            get
            {
                return string.Format("UserGroupType.{0}", Name);
            }
        }

		public override string StorableTypeName
		{
			get
			{
				return "IUserGroup";
			}
		}

		public override void AfterSerialization(Method method)
		{
			// A blank BaseType, a name missing from UserGroupTypes, or an entry that is not a
			// UserGroupType all give null, which means no base.
			var baseGeometry = string.IsNullOrWhiteSpace(BaseType) || !method.UserGroupTypes.ContainsKey(BaseType) ? null : method.UserGroupTypes[BaseType] as UserGroupType;
			AfterSerialization(method, baseGeometry);
		}
    }
}
