/*
 * Collects favorite links, favorite and subscription groups, active users, user groups, element
 * types and stereotypes from application-layer storage and POSTs each record as JSON to a
 * configured service. Records are grouped by category name into one dictionary, which is cached in
 * storage under a fixed key and reused on later runs unless the tenant stored in its element type
 * data differs from the current one. The Get*Data helpers each add exactly one category, and
 * Dictionary.Add throws on a repeated key, so each helper runs once per freshly built dictionary.
 * Categories are sent one after another, with up to four records of a category in flight at once.
 */
#region Using Directives

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations;
using Evvitor.Base.Framework.FrameworkServices;
using System.Collections.ObjectModel;

#endregion Using Directives

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	internal class TransmitFavoritesToService : CustomStorageOperationBase
	{
		public TransmitFavoritesToService(IContext context, OperationSetting settings)
		{
			// The context argument is not read; only the service URL is taken from the settings,
			// and it becomes an empty string when the "ServiceUrl" entry is absent.
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));

			_favoriteServiceUrl = settings.TryGetValue("ServiceUrl", out var temp) ? temp.Value : string.Empty;
		}

		public override bool Run(IStorage storage, ConverterOptions options)
		{
			// Only application-layer storage can hold the cache object, so any other storage makes
			// the step report failure without sending anything.
			if(storage is not ApplicationLayerStorage als)
				return false;

			var favoriteData = als.GetObject<string>("TransmitFavoritesToService").FromJson<Dictionary<string, IEnumerable<string>>>();
			// The tenant is read from the first serialized ElementType record, which is why
			// GetElementTypeData must keep writing TenantId into each record.
			var tenant = favoriteData?["ElementType"]?.FirstOrDefault() is string elementTypeData
				? ((JObject)JsonConvert.DeserializeObject(elementTypeData)!).Value<string>("TenantId")
				: null;
			// reload if tenant changed
			if (tenant != null && als.Context.GetContextTenant() != tenant)
			{
				// The stale cache is removed from storage and the local copy cleared so that the
				// block below rebuilds everything for the current tenant.
				als.DropObject<string>("TransmitFavoritesToService");
				favoriteData = null;
			}

			if (favoriteData == null)
			{
				options.EventLog?.LogInformation(0, "Starting calculation for favorite data in converter {Converter}", nameof(TransmitFavoritesToService));
				favoriteData = [];
				// A group needs an owner. Favorite-type groups are kept even when empty, but
				// subscription groups are kept only if they contain shapes.
				var favoriteGroups = storage
					.FindEntities<IDiagram>(typeStringFilter: StorageUtility.Yield(FavoriteLinkGroup.GroupDiagramType, SubscriptionLinkGroup.DiagramType), permissionType: PermissionType.OpenElement)
					.Where(g => GetOwner(g) != null && (g.Type == FavoriteLinkGroup.GroupDiagramType || g.GetShapes().IsNotEmpty())).ToList();
				var favoritesSummary = favoriteGroups
					.ConvertAll(fg =>
					{
						// Shapes are ordered by ZIndex and paired with their permalink and the
						// entity loaded by its context key. Shapes without a permalink become a
						// default tuple and are filtered out, as are links whose facet is not a
						// Business facet or whose entity is neither a diagram nor an item.
						var favorites = fg.GetShapes().OrderBy(x => x.ZIndex).Select(s =>
						{
							var link = s.GetPermaLink();
							return link == null ? default : (link, als.LoadByOriginKey<IEntity>(link.Properties.ContextKey));
						}).Where(p =>
							p.link != null && als.Context.Facets.TryGetValue(p.link.Properties.FacetTypeName, out var facet)
								&& facet.Type.Kind == FacetTypeKind.Business && p.Item2.GetEntityType().In(typeof(IDiagram), typeof(IItem))).ToList();
						return (fg, favorites);
					})
					.Where(x => x.favorites.IsNotEmpty()).ToList();
				// A favorite shared by several groups is sent once in the Favorite category, yet
				// it stays listed in every group's AssociatedContextKeys.
				var favorites = favoritesSummary.SelectMany(f => f.favorites).DistinctBy(f => f.link.Properties.ContextKey);
				
				// Valid users are those of every configured user type except "UTX_AUTH_TOKEN" that
				// have an email and are not flagged inactive. Their origin keys later limit group
				// members, owners and permitted users.
				var users = storage.FindEntities<IUser>(typeStringFilter: als.Context.Method.UserTypes.Keys.Except(StorageUtility.YieldThis("UTX_AUTH_TOKEN")), permissionType: PermissionType.OpenElement)
					.Where(u => !u.GetAttribute("ATX_PROFILE_EMAIL", CultureInfo.InvariantCulture).IsEmpty()
						&& !u.GetAttributeValue<bool>("ATX_ROLE_INACTIVE", CultureInfo.InvariantCulture)).ToList();
				var userGroups = storage.GetAllUserGroups().ToList();
				var elementTypesDict = als.Context.RuleSet.ElementTypes.Values.GetDictionaryByCultureVariant(storage, null, CultureVariant.ApiName);
				als.Context.Facets.TryGetValue("StereoTypes", out var stereotypeFacet);
				// A privileged administrator token for the system user is needed to read the
				// stereotype facet's root proxies. The same token is then passed to every Get*Data
				// helper.
				var stereotypeToken = new ContextToken(als.Context, Role.Administrator, als.Context.Storage.GetSystemUser(), stereotypeFacet, stereotypeFacet.Type.DefaultView);
				stereotypeToken = ContextToken.CreatePrivilegedContextToken(stereotypeToken);
				// Stereotypes without a non-blank AT_ID are dropped. The remaining AT_ID becomes
				// the apiName that favorites refer to.
				var stereotypes = stereotypeFacet.Type.DefaultView.DataSource.GetRootProxies(stereotypeToken)
					.Select(x => (id: x.PrimaryEntity.GetAttributeValue<string>("AT_ID",CultureInfo.InvariantCulture), proxy: x)).Where(x=> !string.IsNullOrWhiteSpace(x.id)).ToList();
				options.EventLog?.LogInformation(0, "Retrieved all data for converter {Converter}", nameof(TransmitFavoritesToService));

				GetElementTypeData(als, favoriteData, elementTypesDict);
				GetStereotypeData(stereotypeToken, favoriteData, stereotypes);
				GetFavoriteData(stereotypeToken, favoriteData, favorites, stereotypes);
				GetUserData(stereotypeToken, favoriteData, users);
				GetUserGroupData(stereotypeToken, favoriteData, userGroups, users.Select(u => u.OriginKey));
				GetFavoriteGroupData(stereotypeToken, favoriteData, favoritesSummary, users.Select(u => u.OriginKey));

				options.EventLog?.LogInformation(0, "Calculated data for converter {Converter} and store to storage", nameof(TransmitFavoritesToService));
				// The whole dictionary is stored as one JSON string, so the next run can skip the
				// storage queries.
				als.SetObject("TransmitFavoritesToService", favoriteData.ToJson());
			}
			else
				options.EventLog?.LogInformation(0, "Use data stored in storage in converter {Converter}", nameof(TransmitFavoritesToService));


			// Both the retry loop and the parallel workers write here, so every Add is done under
			// a lock. Because it is a set, an item that fails identically on several attempts is
			// logged once.
			HashSet<(string apiName, string data)> errorData = [];
			var validStatusCodes = new HttpStatusCode[] { HttpStatusCode.OK, HttpStatusCode.Accepted };
			try
			{
				foreach (var (header, dateTimes) in favoriteData)
					Parallel.ForEach(dateTimes, new ParallelOptions { MaxDegreeOfParallelism = 4 }, date =>
				{
						// The post-decrement check yields three attempts: the loop runs with i
						// becoming 2, 1 and then 0, and stops when the test sees 0.
						var i = 3;
						while (i-- > 0)
						{
							try
							{
								var jsonData = date;
								var webClient = WebRequest.Create(_favoriteServiceUrl);
								webClient.Headers.Add("requestType", header);
								webClient.ContentType = "application/json";
								webClient.Method = "POST";
								webClient.Timeout = 1000 * 60; // after 1 min timeout

								using var streamWriter = new StreamWriter(webClient.GetRequestStream());
								streamWriter.Write(jsonData);
								streamWriter.Close();

								// Dynamic dispatch reads StatusCode from whatever response object
								// is returned.
								dynamic res = webClient.GetResponse();
								if (res == null)
									return;

								var statusCode = (HttpStatusCode)res.StatusCode;
								(res as IDisposable)?.Dispose();
								// Any status other than 200 or 202 records the item and falls
								// through to another attempt. A valid status returns at once,
								// ending the retries for that item.
								if (!validStatusCodes.Contains(statusCode))
								{
									lock (errorData)
										errorData.Add(new(header, date));
								}
								else
									return; // successfully send
							}
							catch (WebException ex) when (ex.Status == WebExceptionStatus.Timeout)
							{
								// A timeout is only logged and then retried, and it is not added
								// to errorData.
								ex.LogException(0, null, TraceEventType.Error, false);
							}
							catch (WebException ex) when (((HttpWebResponse)ex.Response!).StatusCode == HttpStatusCode.Conflict)
							{
								// A 409 Conflict response is also only logged and retried without
								// being recorded as an error.
								ex.LogException(0, null, TraceEventType.Error, false);
							}
							catch (WebException ex) when (ex.Response is HttpWebResponse)
							{
								// For other HTTP error responses, the response is disposed before
								// the item is recorded and retried.
								ex.Response.Dispose();
								lock (errorData)
									errorData.Add(new(header, date));
							}
						}
					});

				if (errorData.IsNotEmpty())
					foreach (var (apiName, data) in errorData)
						options.EventLog?.LogError(0, "Failed to send information to favorite service for {header} with data {data}", apiName, data);

				return true;
			}
			catch (Exception ex)
			{
				// Other exceptions from a worker arrive here wrapped by Parallel.ForEach in an
				// AggregateException. That stops the remaining categories from being sent and
				// makes the step report failure.
				ex.LogException(0, null);
				return false;
			}
		}

		/// <summary>
		/// Produces one record for each element type, with its colour and one localized name for
		/// each data culture.
		/// </summary>
		private void GetElementTypeData(ApplicationLayerStorage storage, Dictionary<string, IEnumerable<string>> separatedData, ReadOnlyDictionary<string, ElementType>? elementTypes)
		{
			List<string>? dataTable = [];

			foreach (var (apiName, elementType) in elementTypes)
			{
				dataTable.Add(JsonConvert.SerializeObject(new
				{
					TenantId = storage.Context.GetContextTenant(),
					ApiName = apiName,
					HexCode = elementType.TypeColor,
					Names = storage.Context.DataCultures.Select(y => new
					{
						LCID = y.LCID,
						Name = elementType.GetLocalizedDisplayName(storage, y)
					})
				}));
			}

			separatedData.Add("ElementType", dataTable);
		}

		private void GetFavoriteData(ContextToken token, Dictionary<string, IEnumerable<string>> separatedData, IEnumerable<(PermaLink link, IEntity entity)> favorites, List<(string apiName, ProxyBase proxy)> stereotypes)
		{
			var dataTable = new List<string>();
			var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
			foreach (var (link, entity) in favorites)
			{
				var versionEntity = entity;
				// For container entities, the released, in-process or expired version supplies the
				// names, stereotype and element type instead of the container itself.
				if (releaseBehaviour.IsContainer(entity))
					versionEntity = releaseBehaviour.GetReleasedOrInProcessOrExpiredVersionEntity(token, versionEntity);
				var names = GetNames(versionEntity, token);
				// When no stereotype proxy matches the entity's ATX_STEREO_TYPE key,
				// FirstOrDefault returns a default tuple, so StereotypeOriginKey is serialized as
				// null.
				dataTable.Add(JsonConvert.SerializeObject(new
				{
					TenantId = token.Context.GetContextTenant(),
					ContextKey = link.Properties.ContextKey,
					Url = PermaLinkProperties.GetPermaLinkUrlString(token.Context, link.Id),
					StereotypeOriginKey = stereotypes.FirstOrDefault(x => x.proxy.OriginKey == versionEntity.GetOriginKey("ATX_STEREO_TYPE")).apiName,
					FacetTypeApiName = token.Context.RuleSet.GetElementType(versionEntity).GetApiName(token.Context.Storage),
					Names = names
				}));
			}
			separatedData.Add("Favorite", dataTable);
		}

		private void GetFavoriteGroupData(ContextToken token, Dictionary<string, IEnumerable<string>> separatedData, List<(IDiagram group, List<(PermaLink link, IEntity entity)> favorites)> favoriteGroups, IEnumerable<string> validUserKeys)
		{
			var dataTable = new List<string>();
			foreach (var (fg, allFavorites) in favoriteGroups)
			{
				var owner = GetOwner(fg);
				// Groups whose owner is not a valid user are skipped. Permitted users are narrowed
				// to valid users, but permitted groups are not filtered.
				if (validUserKeys.Contains(owner))
					dataTable.Add(JsonConvert.SerializeObject(new
					{
						TenantId = token.Context.GetContextTenant(),
						OriginKey = fg.OriginKey,
						OwnerOriginKey = GetOwner(fg),
						PermittedUsers = GetPermittedOriginKeys(token.Context, fg, "ATX_PERMISSION_USERS").Intersect(validUserKeys),
						PermittedUserGroups = GetPermittedOriginKeys(token.Context, fg, "ATX_PERMISSION_GROUPS"),
						AssociatedContextKeys = allFavorites.Select(p => p.Item1.Properties.ContextKey).ExcludeNullValues(),
						Names = GetNames(fg, token)
					}));
			}
			separatedData.Add("FavoriteGroup", dataTable);
		}

		private IEnumerable<object> GetNames(IEntity entity, ContextToken token)
		{
			// Subscription groups get one fixed localized label per data culture, with that
			// culture's AT_NAME value passed into the lookup. Other entities yield one entry per
			// stored AT_NAME value and its culture.
			return entity.Type == SubscriptionLinkGroup.DiagramType
				? token.Context.DataCultures.Select(x => new
				{
					x.LCID,
					Name = "FacetType.Users.RelatedUserSubscriptionsTable".AsLocalizable()
					.GetLocalizedDisplayName(token.Context.Storage, x, CultureVariant.Standard, entity.GetAttributeValue<string>("AT_NAME", x))
				})
				: (IEnumerable<object>)entity.GetAttributes(StorageUtility.YieldThis("AT_NAME"), null).Select(x => new
				{
					x.Culture.LCID,
					Name = x.Value
				});
		}

		private string? GetOwner(IDiagram x)
		{
			// The creator is used first. Subscription groups without one fall back to their
			// related-user attribute.
			return x.GetOriginKey("AT_CRT_BY")
				?? x.GetOriginKey(SubscriptionLinkGroup.DiagramRelatedUserAttributeType);
		}

		private IEnumerable<string> GetPermittedOriginKeys(IContext context, IEntity entity, string permissionAttribute)
		{
			// Sharing data is sent only when the FavoriteGroupManagementSharing feature is active;
			// otherwise the result is empty.
			if (!context.ActivatedFeatures.Contains("FavoriteGroupManagementSharing"))
				return Enumerable.Empty<string>();

			var controls = entity.GetOriginKeys("ATX_PERMISSION_CONTROLS", null).ToList();
			if (controls == null)
				return Enumerable.Empty<string>();

			var permittedValues = new HashSet<string>();
			foreach (var controlKey in controls)
			{
				var control = entity.Storage.LoadByOriginKey<IEntity>(controlKey);
				// Controls that cannot be loaded, or whose permission set is the fixed key shown
				// here, add nothing. The HashSet merges keys that several controls share.
				if (control != null && control.GetOriginKey("ATX_PERMISSION_SETS") != "3CE0EE75-7CE7-4D07-8749-9EC35397A386")
					permittedValues.UnionWith(control.GetOriginKeys(permissionAttribute, null));
			}
			return permittedValues;
		}

		private void GetStereotypeData(ContextToken token, Dictionary<string, IEnumerable<string>> separatedData, IEnumerable<(string apiName, ProxyBase proxy)> stereotypes)
		{
			var dataTable = new List<string>();

			foreach (var (apiName, proxy) in stereotypes)
			{
				dataTable.Add(JsonConvert.SerializeObject(new
				{
					TenantId = token.Context.GetContextTenant(),
					ApiName = apiName,
					Names = GetNames(proxy.PrimaryEntity, token)
				}));
			}

			separatedData.Add("Stereotype", dataTable);
		}

		private void GetUserData(ContextToken token, Dictionary<string, IEnumerable<string>> separatedData, List<IUser> users)
		{
			var dataTable = new List<string>();

			foreach (var user in users)
			{
				// All three user attributes are read with the invariant culture, matching the
				// email check used when selecting users.
				dataTable.Add(JsonConvert.SerializeObject(new
				{
					TenantId = token.Context.GetContextTenant(),
					OriginKey = user.OriginKey,
					Email = user.GetAttributeValue("ATX_PROFILE_EMAIL", CultureInfo.InvariantCulture),
					Firstname = user.GetAttributeValue("ATX_FIRST_NAME", CultureInfo.InvariantCulture),
					Lastname = user.GetAttributeValue("ATX_LAST_NAME", CultureInfo.InvariantCulture)
				}));
			}

			separatedData.Add("User", dataTable);
		}

		private void GetUserGroupData(ContextToken token, Dictionary<string, IEnumerable<string>> separatedData, List<IUserGroup> userGroups, IEnumerable<string> validUserKeys)
		{
			var dataTable = new List<string>();

			foreach (var userGroup in userGroups)
			{
				dataTable.Add(JsonConvert.SerializeObject(new
				{
					TenantId = token.Context.GetContextTenant(),
					OriginKey = userGroup.OriginKey,
					ContainingUsers = userGroup.GetUsers().Select(u => u.OriginKey).Intersect(validUserKeys),
					Names = GetNames(userGroup, token)
				}));
			}

			separatedData.Add("UserGroup", dataTable);
		}

		/// <summary>
		/// This is the POST target for every record. It is set once in the constructor and can be
		/// an empty string.
		/// </summary>
		private readonly string _favoriteServiceUrl;
	}
}
