/*
 * Serves the admin API of a storage collection: it creates a new storage and lists the valid
 * existing ones. Create runs a fixed sequence. It inserts a Storage record through the Storages
 * facet, checks the id is unique, connects a template, assigns a pool, sets the name and
 * description, and then runs CreateStorageAction on that record. After that it configures
 * metadata, cultures, feature flags and users in the new storage's own context. Failures from the
 * uniqueness check through culture setup go through DeleteStorageAndReturnActionResult, so the
 * inserted record is removed before the error is returned. GetId derives the storage id, and
 * SetCultures brings the new storage's culture configuration items in line with the requested
 * cultures.
 */
#nullable enable
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.WebUtilities;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Framework.Storage.StorageCreation;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Web.Binders.Api;
using Evvitor.Web.Helpers;
using Evvitor.Web.Models;
using NSwag.Annotations;
using ContextToken = Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.ContextToken;
using Role = Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.Role;
using Evvitor.Web.Filters;

namespace Evvitor.Web.Controllers
{
    /// <summary>
    /// By using this Api controller, storages can be created and retrieved.
    /// </summary>
    [RoutePrefix("{storagecollection}/_admin/_api/v1/storages")]
    [JsonConfiguration]
    [OpenApiTag("Storages Api (Version 1)", Description = "By using this API you can create storages in Evvitor.", AddToDocument = true)]
    [OpenApiTag("SymbioworldInternalApi", AddToDocument = false)]
    public class StoragesV1Controller : ApiController
    {
        /// <summary>
        /// Create a new storage
        /// </summary>
        /// <param name="context">Required. Context for the storage collection</param>
        /// <param name="model">Required. Create storage model that contains information about the new storage</param>
        /// <returns></returns>
        [Route("")]
        [HttpPost]
        [SwaggerResponse(HttpStatusCode.Created, typeof(CreateStorageModel), Description = "Storage created.")]
        [SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Unable to create storage.")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Unauthorized to create a new storage.")]
        public IHttpActionResult Create(
            [OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IStorageCollectionContext? context,
            [FromBody] CreateStorageModel? model)
        {
            // If the binder produced no context or the body failed to bind, nothing has been
            // inserted yet, so a plain 400 is returned.
            if (context == null || model == null)
            {
                return BadRequest("Unable to create storage.");
            }

            if (!context.Rules.Facets.TryGetValue("Storages", out var facet))
            {
                return BadRequest("Unable to create storage.");
            }

            // The token carries Administrator only when the current user has that role, otherwise
            // Viewer; a null from Insert is then answered with 401.
            var role = context.Storage.CurrentUserEntity.IsInRole(Role.Administrator) ? Role.Administrator : Role.Viewer;
            var token = ContextToken.CreateContextToken(facet, context, role);
            // The id is fixed before insertion because it names the new record and later locates
            // the new storage's context.
            var id = GetId(model);
            var storage = token.FacetView.DataSource.Insert(token, null, "Storage", id);
            if (storage == null)
            {
                return Unauthorized();
            }
            // Uniqueness is checked after the insert, so a duplicate id deletes the record just
            // created before returning 400.
            if (storage.PrimaryEntity.IsUnique(context.Method) == false)
            {
                return DeleteStorageAndReturnActionResult(context, storage, BadRequest($"Unable to create storage. There was already a storage with id {id}."));
            }

            // Connect template
            var template = context.Storage.LoadByOriginKey<IItem>(model.TemplateId ?? "77595E4F-D265-4BFB-B27C-6C8667C7E6C6");
            // A template that cannot be loaded or connected triggers removal of the inserted
            // record.
            if (template == null || storage.GetMappedItem().Connect(template) == false)
            {
                return DeleteStorageAndReturnActionResult(context, storage, BadRequest($"Unable to create storage. The template could not be connected."));
            }

            // Place storage in pool
            var pool = context.BaseContext.Storage.LoadByOriginKey<IItem>(model.Pool);
            if (pool == null)
            {
                pool = context.GetStoragePools().FirstOrDefault()?.GetMappedItem();
            }
            if (pool == null)
            {
                return DeleteStorageAndReturnActionResult(context, storage, BadRequest($"Unable to create storage. The pool was not found."));
            }
            // Stores the pool's origin key in ATX_POOL under the invariant culture.
            storage.SetAttributeValue("ATX_POOL", CultureInfo.InvariantCulture, pool.OriginKey);

            // Set name and description
            storage.PrimaryEntity.SetAttributeValue("AT_NAME", _ => model.Title);
            storage.PrimaryEntity.SetAttributeValue("AT_DESC", _ => model.Description);
            // The selection wrapping the inserted record is what CreateStorageAction executes on.
            var selection = token.FacetView.DataSource.GetSelection(token, storage);

            var result = new CreateStorageAction().Execute(selection, null);
            // Error or Critical gives 400 with the action's message, and UnAuthorized gives 401;
            // any other result type continues.
            if (result.Type.In(OperationResultType.Error, OperationResultType.Critical))
            {
                return DeleteStorageAndReturnActionResult(context, storage, BadRequest($"Unable to create storage. ({result.Message})"));
            }
            if (result.Type == OperationResultType.UnAuthorized)
            {
                return DeleteStorageAndReturnActionResult(context, storage, Unauthorized());
            }

            // From here on, settings are written into the newly created storage's own context,
            // found by the same id.
            var newStorageContext = context.GetStorageContext(id);
            newStorageContext.StorageMetaData.ValidUntil = model.ValidUntil;
            newStorageContext.StorageMetaData.UsersLimit = model.UsersLimit;
            // The limit is stored before this check; e.g. a limit of 5 with 6 users in the request
            // deletes the record and returns 400.
            if (newStorageContext.StorageMetaData.UsersLimit < model.Users.Count)
            {
                return DeleteStorageAndReturnActionResult(context, storage, BadRequest($"Unable to create storage. The users limit is reached."));
            }

            bool culturesSet;
            // CultureInfo.GetCultureInfo throws CultureNotFoundException for an unknown culture
            // name, which becomes a 400 carrying the exception message.
            try
            {
                culturesSet = SetCultures(model, newStorageContext, role);
            }
            catch (CultureNotFoundException e)
            {
                return DeleteStorageAndReturnActionResult(context, storage, BadRequest($"Unable to create storage. ({e.Message})"));
            }

            // SetCultures returns false only when the new storage has no Cultures facet.
            if (!culturesSet)
            {
                return DeleteStorageAndReturnActionResult(context, storage, BadRequest($"Unable to create storage. Cultures facet is missing."));
            }
            FeatureFlagHelper.ChangeFeatureState(newStorageContext, model.FeatureFlags);

            // Create users
            foreach (var userModel in model.Users)
            {
                // When no EmailSettings value is given, "InviteUserToEvvitorForFreeMail" is passed
                // to each user's creation.
                userModel.CreateUser(newStorageContext, model.EmailSettings ?? "InviteUserToEvvitorForFreeMail");
            }

            return Ok(new StorageCreatedModel(newStorageContext));
        }

        /// <summary>
        /// Get the storages for the selected tenant.
        /// </summary>
        /// <param name="context">Required. Context for the storage collection</param>
        /// <returns></returns>
        [Route("")]
        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, typeof(ModelCollection<StorageModel>), Description = "OK.")]
        [SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Unable to get all storages.")]
        public IHttpActionResult Get([OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IStorageCollectionContext? context)
        {
            // Only a context reporting IsValid false is rejected; a null context makes this
            // expression null and passes on.
            if (context?.IsValid == false)
            {
                return BadRequest("Unable to get all storages.");
            }

            // Invalid metadata entries are skipped, each remaining one is resolved to its web
            // application's storage context by collection id and storage id, and contexts that are
            // not valid are dropped.
            var storages = StorageMetaData.Get(context)
                                          .Where(x => x.IsValid)
                                          .Select(x => WebApplication.GetWebApplication(context!.StorageCollectionId, x.Id).StorageContext)
                                          .Where(x => x.IsValid)
                                          .Select(x => new StorageModel((IStorageContext)x));

            var model = new ModelCollection<StorageModel>(storages);
            return Ok(model);
        }

        private static string GetId(CreateStorageModel model)
        {
            var id = model.Id;
            if (string.IsNullOrWhiteSpace(id) && model.Users.Count > 0)
            {
                var firstUser = model.Users.FirstOrDefault(u => string.IsNullOrWhiteSpace(u.Email) == false);
                if (firstUser != null)
                {
                    // Example: user.name@example.com => usernameexamplecom
                    id = string.Concat(Regex.Matches(firstUser.Email!, @"\w").AsEnumerable<Match>().Select(x => x.Value)).ToLower();
                }
            }
            if (string.IsNullOrWhiteSpace(id))
            {
                id = Guid.NewGuid().ToShortGuidString();
            }
            return id;
        }

        /// <summary>
        /// Deletes the storage's primary entity through the collection context's storage and passes
        /// the given result through, so each failure path is a single return.
        /// </summary>
        private TActionResult DeleteStorageAndReturnActionResult<TActionResult>(IStorageCollectionContext context, ProxyBase storage, TActionResult result)
            where TActionResult : IHttpActionResult
        {
            ((IContext)context).Storage.Delete(storage.PrimaryEntity.YieldThis());
            return result;
        }

        /// <summary>
        /// Returns false only when the Cultures facet is missing; otherwise it returns true, even
        /// when no cultures were requested, in which case existing configuration items are left
        /// untouched.
        /// </summary>
        private static bool SetCultures(CreateStorageModel model, IStorageContext storageContext, Role role)
        {
            if (!((IContext)storageContext).Rules.Facets.TryGetValue("Cultures", out var facet))
            {
                return false;
            }

            var cultureConfigItems = ((IContext)storageContext).Storage.GetCultureConfigItems();
            // Optional and mandatory culture names are merged into one set, so a culture listed in
            // both appears once and counts as mandatory below.
            var cultures = model.OptionalCultures.CheckNull().Select(x => CultureInfo.GetCultureInfo(x)).ToHashSet();
            var mandatoryCultures = model.MandatoryCultures.CheckNull().Select(x => CultureInfo.GetCultureInfo(x)).ToHashSet();
            cultures.UnionWith(mandatoryCultures);
            var token = ContextToken.CreateContextToken(facet, storageContext, role);

            if (cultures.IsEmpty())
            {
                return true;
            }

            var list = cultures.ToList();
            // The comparer moves the culture whose LCID equals DefaultDataCulture to the front and
            // treats all other pairs as equal.
            list.Sort((c1, c2) =>
            {
                if (c1.LCID.Equals(model.DefaultDataCulture))
                {
                    return -1;
                }
                if (c2.LCID.Equals(model.DefaultDataCulture))
                {
                    return 1;
                }
                return 0;
            });

            foreach (var culture in list)
            {
                if (!cultureConfigItems.TryGetValue(culture, out var cultureConfigItem))
                {
                    // A culture with no configuration item gets a new one inserted through the
                    // Cultures facet, named by its English name; if Insert returns null, that
                    // culture is skipped.
                    cultureConfigItem = token.FacetView.DataSource.Insert(token, null, "Culture", culture.EnglishName)?.GetMappedItem();
                }

                if (cultureConfigItem != null)
                {
                    // The name is written twice: the English name under the default data culture
                    // and the native name under the culture itself, e.g. "German (Germany)" and
                    // "Deutsch (Deutschland)" for de-DE.
                    cultureConfigItem.SetAttributeValue("AT_NAME", CultureInfo.GetCultureInfo(model.DefaultDataCulture), culture.EnglishName);
                    cultureConfigItem.SetAttributeValue("AT_NAME", culture, culture.NativeName);
                    cultureConfigItem.SetAttributeValue("ATX_CULTURE_IS_DEFAULT", CultureInfo.InvariantCulture, culture.LCID == model.DefaultDataCulture);
                    cultureConfigItem.SetAttributeValue("ATX_IS_OPTIONAL", CultureInfo.InvariantCulture, !mandatoryCultures.Contains(culture));
                    cultureConfigItem.SetAttributeValue("ATX_LCID", CultureInfo.InvariantCulture, culture.LCID);
                    // Removing handled cultures leaves only items for cultures that were not
                    // requested in the dictionary.
                    cultureConfigItems.TryRemove(culture);
                }
            }
            foreach (var item in cultureConfigItems.Values)
            {
                // Those leftover configuration items are deleted, so only the requested cultures
                // keep their items.
                item.Storage.Delete(item.PrimaryKey);
            }
            ((IContext)storageContext).InitializeCultures();
            return true;
        }
    } // class
} // namespace
