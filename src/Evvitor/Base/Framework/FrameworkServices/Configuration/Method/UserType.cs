/*
 * Entity type for users. Its default text key is "UserType." plus Name, and its storable type name
 * is IUser. AfterSerialization resolves BaseType in method.UserTypes and passes the result to the
 * shared EntityType step.
 */
using System.Xml.Serialization;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method
{
	public class UserType : EntityType, IUserType
	{
        public override string DefaultTextKey
        {
            get
            {
                return string.Format("UserType.{0}", Name);
            }
        }

		public override string StorableTypeName
		{
			get
			{
				return "IUser";
			}
		}

		public override void AfterSerialization(Method method)
		{
			// A blank BaseType, a name missing from UserTypes, or an entry that is not a UserType
			// all give null, which means no base.
			var baseGeometry = string.IsNullOrWhiteSpace(BaseType) || !method.UserTypes.ContainsKey(BaseType) ? null : method.UserTypes[BaseType] as UserType;
			AfterSerialization(method, baseGeometry);
		}
    }
}
