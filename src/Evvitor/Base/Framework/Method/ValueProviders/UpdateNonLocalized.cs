/*
 * Reading a dialog proxy item's value runs the release behaviour's variant update on the entity it
 * refers to and returns a message describing the outcome. The target is the first base entity
 * found through the base, base-version and base-context key attributes, else the item itself. It
 * must be an EntityProxy with a business object from ProxyBase.Get. The update runs under a
 * context token for the "Processes" facet.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
	/// <summary>
	/// Represents a value provider that updates the referenced entity, including changes in non localized attributes.
	/// </summary>
	public class UpdateNonLocalized : IAttributeValueProvider
	{
		/// <inheritdoc />
		/// <returns>Always false, no writing operation supported.</returns>
		public bool CanWrite(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
		{
			return false;
		}

		/// <inheritdoc />
		/// <returns>The message describing the result of the update.</returns>
		public object GetValue(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
		{
			var dialogProxy = entity as ItemProxy;
			// Anything not an ItemProxy of kind DialogProxy, including null, throws
			// InvalidOperationException.
			if (dialogProxy?.Kind != ItemKind.DialogProxy)
			{
				throw new System.InvalidOperationException($"{nameof(DialogProxyValueProvider)} can only be used this items of kind {ItemKind.DialogProxy}.");
			}

			var linkedEntity =
				entity.GetBaseEntity(new[] { "application/x-attribute.base-key" }) ?? // for versions
				entity.GetBaseEntity(new[] { "application/x-attribute.base-version-key" }) ?? // for variants
				entity.GetBaseEntity(new[] { "application/x-attribute.base-context-key" }); // for master/only element
			if (linkedEntity == null)
			{
				linkedEntity = entity;
			}

			// A base entity that is not a proxy yields the not-available message and no update is
			// attempted.
			var linkedProxy = linkedEntity as EntityProxy;
			if (linkedProxy == null)
			{
				return Resources.ItemNotAvailable;
			}

			var linkedBo = ProxyBase.Get(context, linkedProxy);
			if (linkedBo == null)
			{
				return Resources.ItemNotAvailable;
			}

			// UpdateVariant fills this result; a false Data flag means nothing changed, otherwise
			// its Message is returned.
			var operationResult = new OperationDataResult<bool>();
			if (!context.Facets.TryGetValue("Processes", out Facet processFacet))
			{
				return Resources.OperationFailed;
			}

			// The token comes from the "Processes" facet, whatever facet the caller is working in.
			var cToken = ContextToken.CreateContextToken(processFacet, context);
			var releaseBehaviour = context.Behaviours?.ReleaseBehaviour;
			releaseBehaviour.UpdateVariant(cToken, linkedBo, operationResult);

			if (!operationResult.Data)
			{
				return Resources.OpResult_UpdateNoChanges;
			}

			return operationResult.Message;
		}

		/// <inheritdoc />
		public bool IsEmpty(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
		{
			// IsEmpty never calls GetValue, so emptiness checks never run the update.
			return false;
		}

		/// <inheritdoc />
		/// <exception cref="System.NotSupportedException">This operation can't be performed</exception>
		public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type, object value)
		{
			throw new System.NotSupportedException();
		}
	}
}
