/*
 * Finds an item connected to the entity through the configured connection type and returns the
 * AT_PERS_RESP string of that item's released, in-process or expired version. With an association
 * diagram, the search starts at its center item and keeps only a connected item that has a shape
 * on a diagram with the same OriginKey; otherwise it starts at the entity itself when it is an
 * item, or at the linked object item when it is a diagram. Versions are looked up with a
 * Viewer-role token, so the result does not depend on the caller's role. The provider is
 * read-only.
 */
using System;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
	/// <summary>
	/// Represents a value provider, that will return person in charge entered on other role's mask.
	/// </summary>
	public class ResolveUserFromRole : IAttributeValueProvider
	{
		/// <summary>
		/// Space-separated list of item types that may be matched; GetValue returns null while it
		/// is blank.
		/// </summary>
		private readonly string _connectedItemType;
		/// <summary>
		/// The single connection item type the connected item must be reached through.
		/// </summary>
		private readonly string _connectionItemType;

		/// <summary>
		/// Initializes a new instance of the <see cref="ResolveUserFromRole"/> class.
		/// </summary>
		public ResolveUserFromRole(ProviderSetting<IAttributeValueProvider> settings)
		{
			if (settings != null)
			{
				// A missing key leaves its field null, which makes GetValue return null for every
				// entity.
				_connectionItemType = settings.TryGetValue("ConnectionItemType", out KeyValueSetting connectionItemType) ? connectionItemType.Value : null;
				_connectedItemType = settings.TryGetValue("ConnectedItemType", out KeyValueSetting connectedItemType) ? connectedItemType.Value : null;
			}
		}

		/// <inheritdoc />
		/// <returns>Always false, no writing operation supported.</returns>
		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return false;
		}

		/// <inheritdoc />
		/// <returns>Name of person, that is stored as PIC in another role.</returns>
		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			if (string.IsNullOrWhiteSpace(_connectedItemType))
			{
				return null;
			}

			if (string.IsNullOrWhiteSpace(_connectionItemType))
			{
				return null;
			}

			var releaseBehaviour = context?.Behaviours?.ReleaseBehaviour;
			if (releaseBehaviour == null)
			{
				return null;
			}

			// detect a role-independent/no view context token that will be returned
			ContextToken ctx = new ContextToken(context, Role.Viewer, context.Storage.CurrentUserEntity, null, null);

			// RemoveEmptyEntries means "A  B" yields the two types "A" and "B" despite the double
			// space.
			var connectedItemTypes = _connectedItemType.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);

			var associationDiagram = entity.GetAssociationDiagram();

			IEntity variant;
			if (associationDiagram != null)
			{
				var centerItem = associationDiagram.GetCenterShape().Item;
				// Example: if the center item is connected to two items of a listed type and only
				// the second has a shape on a diagram sharing the association diagram's OriginKey,
				// the second is chosen.
				variant = centerItem.GetConnectedItems(new System.Collections.Generic.HashSet<string>(connectedItemTypes), new System.Collections.Generic.HashSet<string>() { _connectionItemType }).FirstOrDefault(i => i.GetShapes().Any(s => s.Diagram.OriginKey == associationDiagram.OriginKey));
			}
			else
			{
				IItem source;
				if (entity is IDiagram diagram)
				{
					source = diagram.GetLinkedObjectItem();
				}
				else if (entity is IItem item)
				{
					source = item;
				}
				else
				{
					source = null;
				}

				// Without an association diagram, the first connected item in the returned order
				// is taken, with no diagram filter.
				variant = source != null ? source.GetConnectedItems(new System.Collections.Generic.HashSet<string>(connectedItemTypes), new System.Collections.Generic.HashSet<string>() { _connectionItemType }).FirstOrDefault() : null;
			}

			if (variant == null)
			{
				return null;
			}

			// The version is looked up through the Viewer token built above, independent of the
			// caller's current role.
			var lastVersion = releaseBehaviour.GetReleasedOrInProcessOrExpiredVersionEntity(ctx, variant);
			if (lastVersion == null)
			{
				return null;
			}

			// The returned attribute is fixed; the requested type and culture do not affect which
			// value is read.
			return lastVersion.GetAttributeValue<string>("AT_PERS_RESP");
		}

		/// <inheritdoc />
		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			// Emptiness is judged by the AT_PERS_RESP attribute type, matching what GetValue
			// returns, not by the requested type.
			if (!context.Method.TryGetAttributeType("AT_PERS_RESP", out IAttributeType attributeType))
			{
				return GetValue(context, entity, culture, type) == null;
			}

			return attributeType.IsEmpty(GetValue(context, entity, culture, type));
		}

		/// <inheritdoc />
		/// <exception cref="NotSupportedException">This operation can't be performed</exception>
		public System.Collections.Generic.IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			throw new System.NotSupportedException();
		}
	}
}
