/*
 * Looks up a named property of an entity through its facet's detail view and reports either the
 * attribute key behind it or whether its value is empty. Both public methods share the same guards
 * and context lookup, and any missing input or failed lookup yields a neutral answer: null for the
 * key, true for emptiness. GetProperty builds an editor-role context token with extended filters,
 * then returns the first property whose key matches and that passes the token's tag filters.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;

namespace Evvitor.Base.Framework.BehaviourProviders
{
	public static class BehaviourHelpers
	{
		public static string GetAttributeKeyFromProperty(IEntity entity, IUser user, string propertyName)
		{
			if (entity is null)
			{
				return null;
			}

			if (user is null)
			{
				return null;
			}

			if (string.IsNullOrEmpty(propertyName))
			{
				return null;
			}

			var context = (entity.Storage as ApplicationLayerStorage)?.Context;
			// Falls back to the service locator's current context when the entity's storage is not
			// application-layer storage or has no context.
			context ??= Evvitor.Base.Framework.FrameworkServices.Services.ServiceLocator.Current.GetService<IContextService>()?.Current;
			if (context == null)
			{
				return null;
			}

			// Only the property is needed here, so the token and proxy outputs are discarded.
			var property = GetProperty(context, user, entity, propertyName, out var _, out var _);

			if (property is null)
			{
				return null;
			}

			// The relation check runs first, so a group item that is both kinds yields its
			// relation attribute rather than its own key.
			if (property.GroupItem is IRelationAttributeContext relationAttribute)
			{
				return relationAttribute.RelationAttribute;
			}

			if (property.GroupItem is FrameworkServices.Configuration.Attribute attribute)
			{
				return attribute.Key;
			}

			return null;
		}

		public static bool IsEmptyByProperty(IEntity entity, IUser user, string propertyName)
		{
			if (entity is null)
			{
				return true;
			}

			if (user is null)
			{
				return true;
			}

			if (string.IsNullOrEmpty(propertyName))
			{
				return true;
			}

			var context = (entity.Storage as ApplicationLayerStorage)?.Context;
			context ??= Evvitor.Base.Framework.FrameworkServices.Services.ServiceLocator.Current.GetService<IContextService>()?.Current;
			if (context == null)
			{
				return true;
			}

			// The token and proxy returned here must be the ones passed to IsEmpty, because the
			// property was resolved against them.
			var property = GetProperty(context, user, entity, propertyName, out var contextToken, out var proxy);

			if (property is null)
			{
				return true;
			}

			return property.IsEmpty(proxy, contextToken);
		}

		private static FacetViewProperty GetProperty(IContext context, IUser user, IEntity entity, string propertyName, out ContextToken contextToken, out ProxyBase proxy)
		{
			contextToken = null;
			// If no proxy exists, the token stays null and the caller receives no property.
			proxy = ProxyBase.Get(context, entity);
			if (proxy == null)
			{
				return null;
			}

			var facet = context.Rules.Facets[proxy.FacetType.Name];
			// Uses the view keyed "Detail" when the facet type defines one, otherwise the type's
			// default view.
			var targetFacetView = facet.Type.FacetViews.TryGetValue("Detail", out var facetView) ? facetView : facet.Type.DefaultView;
			contextToken = ContextToken.CreateContextTokenWithExtendedFilters(new ContextToken(context, Role.Editor, user, facet, targetFacetView, default(CancellationToken)), proxy);
			var filters = contextToken.Filters;
			// Groups are flattened in order, so when several properties share the key, the first
			// that passes the tag filters wins.
			var targetProperty = contextToken.FacetView.DataSource.GetGroups(contextToken).SelectMany(g => g.Properties)
				.FirstOrDefault(p => p.GroupItem.Key == propertyName
				&& UserUtility.IsValidByTags(p.GroupItem, filters));
			return targetProperty;
		}
	}
}
