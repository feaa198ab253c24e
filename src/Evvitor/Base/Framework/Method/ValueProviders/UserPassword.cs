namespace Evvitor.Base.Framework.Method.ValueProviders
{
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using Evvitor.Base.Framework;
	using Evvitor.Base.Framework.Exceptions;
	using Evvitor.Base.Framework.FrameworkServices.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services;
	using Evvitor.Base.Framework.Services.ContextService;

	/// <summary>
	/// Represents a user password value provider.
	/// </summary>
	/// <remarks>
	/// A user always has no value except the set password has changed.
	/// Then user provides the value "******" when a password exists.
	/// To set a new password, provide a text.
	/// When a user attribute is stored, assign always a text to avoid to remove critical parts of a password.
	/// </remarks>
	public class UserPassword : IAttributeValueProvider
	{
		/// <inheritdoc />
		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
			=> context != null && entity != null && entity is IUser && culture.LCID == CultureInfo.InvariantCulture.LCID;

		/// <inheritdoc />
		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			if (context == null)
			{
				throw new ParameterException(nameof(context), nameof(this.GetValue));
			}

			// Only the invariant culture is accepted, because a password has one value regardless
			// of language; null culture is rejected here too.
			if (culture == null || culture.LCID != CultureInfo.InvariantCulture.LCID)
			{
				throw new ParameterException(nameof(culture), "The password can only be set for neutral culture", nameof(this.GetValue));
			}

			// The real password is never returned; any non-blank password reads back as a fixed
			// six-asterisk mask, and a non-user entity or blank password yields null.
			return !string.IsNullOrWhiteSpace((entity as IUser)?.Password) ? "******" : null;
		}

		/// <inheritdoc />
		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
			=> this.GetValue(context, entity, culture, type) == null;

		/// <inheritdoc/>
		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			if (context == null)
			{
				throw new ParameterException(nameof(context), nameof(this.SetValue));
			}

			// Reading tolerates non-user entities, but writing requires an IUser.
			if (!(entity is IUser user))
			{
				throw new ParameterException(nameof(entity), "The entity has to be an instance of IUser.", nameof(this.SetValue));
			}

			if (culture == null || culture.LCID != CultureInfo.InvariantCulture.LCID)
			{
				throw new ParameterException(nameof(culture), "The password can only be set for neutral culture", nameof(this.SetValue));
			}

			// A non-string value becomes null and clears the password. Writing the "******" mask
			// back stores it literally, so callers must always pass the real text.
			string data = value as string;
			user.Password = data;

			// Nothing extra needs storing; the change lives on the user entity itself.
			return Enumerable.Empty<IStorable>();
		}
	}
}
