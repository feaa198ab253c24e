/*
 * Provides a read-only Web API that starts from a user's email and walks an organization chain.
 * Org units are found whose leader attribute holds that user's key. Positions are then taken from
 * the children of those org units, and employees are taken from the users linked to those
 * positions. Each step feeds the next and builds its own context token. An endpoint serializes its
 * result with the token of the last step it ran, turning each proxy into an Element with
 * attributes, relations, children and content resolved.
 */
namespace Evvitor.Web.Controllers
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net;
	using System.Net.Http.Formatting;
	using System.Web.Http;
	using System.Web.Http.ModelBinding;
	using Base.Framework;
	using Base.Framework.BusinessObjects;
	using Base.Framework.FrameworkServices.BusinessObjects;
	using Base.Framework.FrameworkServices.Configuration;
	using Base.Framework.FrameworkServices.Configuration.Navigation;
	using Base.Framework.FrameworkServices.Configuration.Rules;
	using Base.Framework.FrameworkServices.Utilities;
	using Base.Framework.Method;
	using Base.Framework.Serialization;
	using Base.Framework.Serialization.ProxyBaseSerialization;
	using Base.Framework.Serialization.ProxyBaseSerialization.Models;
	using Base.Framework.Services.ContextService;
	using Base.Framework.Storage;
	using Base.Framework.Utilities;
	using Binders.Api;
	using Helpers;
	using NSwag.Annotations;
	using Evvitor.Base.Framework.Services;

	/// <summary>
	/// Routes take the form {storagecollection}/{tenant}/_api/v1/leaders/{email}/..., so the email
	/// arrives as a path segment.
	/// </summary>
	[RoutePrefix("{storagecollection}/{tenant}/_api/v1/leaders")]
	[JsonConfiguration]
	[OpenApiTag("Leaders Api (Version 1)", Description = "By using this API you can get orgUnits, positions and employees related to a particular leader role", AddToDocument = true)]
	[OpenApiTag("MinofenInternalApi", AddToDocument = false)]
	public class LeadersV1Controller : ApiController
	{
		/// <summary>
		/// Attribute compared for exact equality with the email route value to find the leader
		/// user.
		/// </summary>
		private const string ATTRIBUTE_TYPE_EMAIL = "ATX_PROFILE_EMAIL";
		/// <summary>
		/// Attribute read on each position to get the origin key of the user linked to it.
		/// </summary>
		private const string ATTRIBUTE_TYPE_EMPLOYEE = "AT_EMPL";
		private const string ATTRIBUTE_TYPE_ID = "AT_ID";
		/// <summary>
		/// Attribute searched for the leader's origin key wrapped in "||" delimiters.
		/// </summary>
		private const string ATTRIBUTE_TYPE_LEADER = "ATX_LEADER";

		private const string FACET_TYPE_ORGANIZATION = "Organization";
		private const string FACET_TYPE_USERS = "Users";

		private const string ITEM_TYPE_ORGUNIT = "OTX_ORG_UNIT_CONTAINER";
		private const string ITEM_TYPE_POSITION = "OT_POS";

		private const string VIEW_TYPE_GRID = "Grid";
		private const string VIEW_TYPE_TREELIST = "TreeList";

		/// <summary>
		/// User item types searched when finding the leader; they also serve as extended filters
		/// when loading employees.
		/// </summary>
		private readonly string[] ITEM_TYPES_USERS = new[] { "UTX_WebUser", "UTX_SAML_USER", "UTX_OAUTH_USER", "UTX_AUTH_USER" };

		[Route("{email}/employees")]
		[HttpGet]
		[SwaggerResponse(HttpStatusCode.OK, typeof(ModelCollection<Element>), Description = "OK.")]
		public IHttpActionResult GetEmployees([OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IContext context, string email)
		{
			//// employees = users related by the given positions
			//// wich are retrieved by the given orgunits

			var correlationId = this.Request.GetCorrelationId();

			// Only the token from GetUserProxies is kept, because the employees are loaded through
			// the users facet and must be serialized with that token.
			var orgUnits = this.GetOrgUnitProxies(context, email, out _);
			var positions = this.GetPositionProxies(context, orgUnits, out var _);
			var employees = this.GetUserProxies(context, positions, out var contextToken);

			// An empty result is only logged with the correlation id; the response is still 200
			// with an empty collection.
			if (employees.IsEmpty())
			{
				LoggingUtility.LogInformation(global::Evvitor.Base.Framework.FrameworkServices.ExternalServices.SystemEventLog, 0, "LeadersV1Controller.GetEmployees. Correlation id: " + correlationId + ": No employees found for " + email);
			}

			var elementSettings = new ElementSettings()
			{
				ResolveAttributes = true,
				ResolveRelated = true,
				ResolveChildren = true,
				ResolveContent = true
			};

			var serializationModel = employees.CheckNull().Select(p => Element.FromProxy(contextToken, p, elementSettings));
			var model = new ModelCollection<Element>(serializationModel);
			return this.Ok(model);
		}

		[Route("{email}/orgunits")]
		[HttpGet]
		[SwaggerResponse(HttpStatusCode.OK, typeof(ModelCollection<Element>), Description = "OK.")]
		public IHttpActionResult GetOrgUnits([OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IContext context, string email)
		{
			//// orgunits = orgunits with a leader role

			var orgUnits = this.GetOrgUnitProxies(context, email, out var token);

			var elementSettings = new ElementSettings()
			{
				ResolveAttributes = true,
				ResolveRelated = true,
				ResolveChildren = true,
				ResolveContent = true
			};

			var serializationModel = orgUnits.CheckNull().Select(p => Element.FromProxy(token, p, elementSettings));
			var model = new ModelCollection<Element>(serializationModel);
			return this.Ok(model);
		}

		[Route("{email}/positions")]
		[HttpGet]
		[SwaggerResponse(HttpStatusCode.OK, typeof(ModelCollection<Element>), Description = "OK.")]
		public IHttpActionResult GetPositions([OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IContext context, string email)
		{
			//// positions = positions related to the given orgunits

			var orgUnits = this.GetOrgUnitProxies(context, email, out _);
			var positions = this.GetPositionProxies(context, orgUnits, out var token);

			var elementSettings = new ElementSettings()
			{
				ResolveAttributes = true,
				ResolveRelated = true,
				ResolveChildren = true,
				ResolveContent = true
			};

			var serializationModel = positions.CheckNull().Select(p => Element.FromProxy(token, p, elementSettings));
			var model = new ModelCollection<Element>(serializationModel);
			return this.Ok(model);
		}

		private IReadOnlyCollection<ProxyBase> GetOrgUnitProxies(IContext context, string id, out ContextToken token)
		{
			var user = context.Storage.CurrentUserEntity;
			// Only administrators get the Administrator role; every other user is treated as
			// Viewer. The same rule is repeated in the two helpers below.
			var role = context.Storage.CurrentUserEntity.IsInRole(Role.Administrator) ? Role.Administrator : Role.Viewer;
			var facet = context.Facets[FACET_TYPE_ORGANIZATION];
			var facetView = facet.Type.FacetViews[VIEW_TYPE_GRID];

			// The org unit type is added as an extended filter on the grid token, and that token
			// is passed to the item query below.
			token = ContextToken.CreateContextTokenWithExtendedFilters(ContextToken.CreateContextToken(facet, context, role, user, facetView),
				ITEM_TYPE_ORGUNIT); //// needed in the next query to retrieve orgunits via xyzrel
			// The search finds users of the listed types whose email attribute equals id. They are
			// ordered by the ID attribute, which decides which user counts as first when several
			// match.
			var users = context.Storage.FindEntities(
				new[] { new OrderByAttribute(ATTRIBUTE_TYPE_ID) },
				entityTypeFilter: new[] { typeof(IUser) },
				typeStringFilter: ITEM_TYPES_USERS,
				attributeFilter: new ViewAttributeFilter(ATTRIBUTE_TYPE_EMAIL, id, ViewAttributeFilter.ViewAttributeFilterOperator.Equals));
			var leader = users.FirstOrDefault();

			// An unknown email yields an empty array, so every endpoint returns an empty
			// collection rather than an error.
			if (leader == null)
			{
				return Array.Empty<ProxyBase>();
			}

			// Duplicate emails are not rejected: a warning is logged and the first user in ID
			// order is used.
			if (users.Count() > 1)
			{
				LoggingUtility.LogWarning(global::Evvitor.Base.Framework.FrameworkServices.ExternalServices.SystemEventLog, 0, "Multiple users found. Using first user.");
			}

			// The search uses a Contains match on "||key||". For example, a leader key K42 matches
			// the value "||K7||K42||" but not "||K421||", because the delimiters bound the key.
			var items = context.Storage.FindEntities(
				Enumerable.Empty<OrderByAttribute>(),
				entityTypeFilter: new[] { typeof(IItem) },
				typeStringFilter: new[] { ITEM_TYPE_ORGUNIT },
				attributeFilter: new ViewAttributeFilter(ATTRIBUTE_TYPE_LEADER, "||" + leader.OriginKey + "||", ViewAttributeFilter.ViewAttributeFilterOperator.Contains),
				itemKindFilter: new[] { ItemKind.OBJ },
				contextToken: token).OfType<IItem>(); // the token is important for facet preferences

			// Each org unit is replaced by the version that the release behaviour gives for this
			// role and user; units with no such version come back null and are dropped.
			var entities = items.Select(entity => context.Behaviours.ReleaseBehaviour.GetVersionEntity(entity, role, user)).ExcludeNullValues();
			return entities.Select(entity => ProxyBase.Get(context, entity, null)).ToArray();
		}

		private IReadOnlyCollection<ProxyBase> GetPositionProxies(IContext context, IEnumerable<ProxyBase> orgUnits, out ContextToken token)
		{
			token = default;
			var facet = context.Facets[FACET_TYPE_ORGANIZATION];
			// The TreeList view's data source returns the children of a given proxy, which is how
			// positions are reached from org units.
			var facetView = facet.Type.FacetViews[VIEW_TYPE_TREELIST];
			var user = context.Storage.CurrentUserEntity;
			var role = context.Storage.CurrentUserEntity.IsInRole(Role.Administrator) ? Role.Administrator : Role.Viewer;
			// The position type is added as an extended filter so that the child query can return
			// positions.
			var contextToken = ContextToken.CreateContextTokenWithExtendedFilters(ContextToken.CreateContextToken(facet, context, role, user, facetView),
				ITEM_TYPE_POSITION); //// needed in the next query to retrieve positions via xyzrel

			token = contextToken;
			// Every org unit's children are fetched, and only those whose primary entity type key
			// is the position type are kept.
			return orgUnits
				.SelectMany(orgUnit => facetView.DataSource.GetProxies(contextToken, orgUnit))
				.Where(child => child.PrimaryEntityType.Key == ITEM_TYPE_POSITION)
				.ToArray();
		}

		private IReadOnlyCollection<ProxyBase> GetUserProxies(IContext context, IReadOnlyCollection<ProxyBase> positions, out ContextToken token)
		{
			token = default;
			var facet = context.Facets[FACET_TYPE_USERS];
			var facetView = facet.Type.FacetViews[VIEW_TYPE_GRID];
			var user = context.Storage.CurrentUserEntity;
			var role = context.Storage.CurrentUserEntity.IsInRole(Role.Administrator) ? Role.Administrator : Role.Viewer;
			// All four user types are added as extended filters so that users can be loaded by key
			// through the users grid.
			var contextToken = ContextToken.CreateContextTokenWithExtendedFilters(ContextToken.CreateContextToken(facet, context, role, user, facetView),
				this.ITEM_TYPES_USERS); //// needed in the next query to retrieve users via xyzrel

			token = contextToken;

			// Each position's employee attribute yields an origin key. Positions without one are
			// skipped, and each remaining key is loaded as one proxy from the users grid data
			// source.
			return positions
				.Select(position => position.PrimaryEntity.GetOriginKey(ATTRIBUTE_TYPE_EMPLOYEE))
				.ExcludeNullValues()
				.Select(originKey => facetView.DataSource.GetProxy(contextToken, originKey))
				.ToArray();
		}
	}
}
