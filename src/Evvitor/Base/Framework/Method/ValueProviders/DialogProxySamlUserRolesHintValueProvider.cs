/*
 * Returns the localized description of the ATX_SAML_USER_ROLES_HINT attribute type when the base
 * entity behind a dialog proxy has type UTX_SAML_USER. In every other case it returns null. The
 * base entity is searched through three base-key attributes in order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
	/// <summary>
	/// Supplies the localized roles hint text when the base entity of a dialog proxy is a SAML user.
	/// This value provider is read-only.
	/// </summary>
	public class DialogProxySamlUserRolesHintValueProvider : IAttributeValueProvider
	{
		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return false;
		}

		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			var proxy = entity as ItemProxy;

			// The first non-null lookup wins. If none of them finds a base entity, the entity
			// itself is used when it is an ItemProxy; otherwise baseEntity is null.
			var baseEntity = entity.GetBaseEntity("application/x-attribute.base-key")
				?? entity.GetBaseEntity("application/x-attribute.base-version-key")
				?? entity.GetBaseEntity("application/x-attribute.base-context-key")
				?? proxy;

			// A null base entity, or one that is not an EntityProxy, gives a null type name, and
			// the check below rejects it.
			var baseEntityTypeName = (baseEntity as EntityProxy)?.Type;

			if ("UTX_SAML_USER".Equals(baseEntityTypeName) && context.Method.AttributeTypes.TryGetValue("ATX_SAML_USER_ROLES_HINT", out var samlUserRolesHintAttributeType))
			{
				var hintText = samlUserRolesHintAttributeType.GetLocalizedDescription(context.Storage, culture);

				return hintText;
			}

			return null;
		}

		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			// Always reports non-empty, even when GetValue will return null.
			return false;
		}

		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			throw new NotSupportedException();
		}
	}
}
