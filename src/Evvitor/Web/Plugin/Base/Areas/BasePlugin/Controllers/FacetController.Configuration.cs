/*
 * Builds the JSON configuration that a facet's client needs, and creates transient dialog
 * entities. Configuration first checks the user's roles against the facet type's role filters and
 * answers UnAuthorized when none match. Otherwise it projects each role-valid facet view into a
 * compact anonymous object, using a per-view context token for the view-level checks, and adds
 * facet-wide data such as scopes, element types, renderers and searchable keys.
 * CreateTransientEntity turns a posted selection into a dialog entity and returns its origin key.
 * Copy answers 404 whatever its arguments.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Web.Interfaces.Filters;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models;
using System;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
    public partial class FacetController:Controller
    {
        /// <summary>
        /// Cached for a day on the client only, keyed only by id, render and compilationId, so
        /// the role checks and localized names below are computed once per key and reused for later
        /// requests from the same client with the same parameters.
        /// </summary>
        [OutputCache(Duration = 86400, VaryByParam = "id;render;compilationId", Location=System.Web.UI.OutputCacheLocation.Client)]
        [Compression]
        public ActionResult Configuration(ContextToken token)
        {
            // The token is needed for the facet, user and context below, so a null token throws
            // before any result is built.
            if(token is null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            var result=new OperationResult();
            // The helper is built from the current request so that the fragment URLs made in the
            // view projection resolve against this controller's routes.
            var urlHelper=new UrlHelper(base.ControllerContext.RequestContext);

            var facetType=token.Facet.Type;

            // Being static, the local function captures nothing, so the token is passed in; this
            // lets the same check run against the outer token and against each view's own token.
            static bool inRoleFilterInternal(RoleFilter r, ContextToken t)
            {
                return UserUtility.IsInRole(t.User, r.Role);
            };

            // An empty filter list leaves the facet open to all; otherwise the user must hold at
            // least one filter's role, read-only or not. For example, with filters [A read-only,
            // B] and a user only in A, access is granted.
            if(!(facetType.RoleFilters.IsEmpty()||facetType.RoleFilters.Any(r=>inRoleFilterInternal(r, token))))
            {
                var x=new OperationResult().SetType(OperationResultType.UnAuthorized);

                // The denial is serialized with the token's role; no view data has been computed
                // at this point.
                return WebTypeDescriptorHelpers.SerializeToJson(x, token.Role, token);
            }

            var canWrite=facetType.RoleFilters.Any(r=>!r.IsReadOnly&&inRoleFilterInternal(r, token));

            // The views come from GetValidByRoles, so views the user's roles exclude never appear.
            // Select is deferred, so the per-view lambda runs only when the sequence is
            // enumerated.
            var model=new
            {
                FacetViews=facetType

                    .OrderedFacetViews
                    .GetValidByRoles(token)

                    .Select(v=>

                        {
                            // The view type's text is used twice, as the MVC action name for the
                            // fragment URL and, lower-cased, as the fragment source key.
                            var selectionMode=v.Type.ToString();
                            var localizedName=v.GetLocalizedDisplayName(token.Context.Storage, null, CultureVariant.Standard);
                            // This stays null when the view has no data source; the later
                            // null-conditional reads then fall back to null or false.
                            var externalDataSources=v.DataSource?.GetInsertableStaticTypes(token);
                            // The view-scoped token carries the view key, so the role checks and
                            // lookups that follow are made in the view's context.
                            var viewToken=ContextToken.CreateFacetViewContextToken(token, v.Key);

                            var facet=viewToken.Facet.Type.Name;
                            var key=v.Key;
                            // A view key "Board" gives the path "/board".
                            var path="/"+v.Key.ToLowerInvariant();
                            var type=v.Type;
                            var pluginKey=v.Key;
                            var htmlFragmentSourceKey="pz.sy.base.facetview."+selectionMode.ToLowerInvariant();
                            // The route values include the compilation id, which is also one of
                            // the output cache's vary keys.
                            var htmlFragmentUrl=urlHelper.Action(selectionMode, new { commandId=viewToken.Facet.Type.Name, format="html", id=v.Key, compilationId=viewToken.Context.Configuration.CompilationId });
                            var name=localizedName;
                            var title=localizedName;
                            var isServerSideFilteringSupported=v.DataSource?.IsServerSideFilteringSupported??false;
                            var isServerSideSortingSupported=v.DataSource?.IsServerSideSortingSupported??false;
                            var mapToEditorMode=v.DataSource?.MapToEditorMode??false;
                            var mode=v.FacetViewSelectionMode;
                            // Creation is disabled if any of these holds: no user, no write role
                            // on the facet, view filters that grant the user no write role, the
                            // view's own flag, or no insertable types. Example: a writer on the
                            // facet whose view has only read-only filters gets true.
                            var isCreationDisabled=viewToken.User is null||!canWrite||(v.RoleFilters.IsNotEmpty()&&!v.RoleFilters.Any(r=>!r.IsReadOnly&&inRoleFilterInternal(r, viewToken)))||v.IsCreationDisabled||externalDataSources.IsEmpty();
                            var settings=v.Settings;
                            // Each primary-type filter key is mapped to its element type's name.
                            // Keys the facet type does not know become null and are dropped by
                            // ExcludeNullValues.
                            var primaryTypeFilters=v.PrimaryTypeFilters.Select(p=>{
                                
                                if(!viewToken.Facet.Type.ElementTypesByPrimaryType.ContainsKey(p.Key))
                                {
                                    return null;
                                }

                                return viewToken.Facet.Type.ElementTypesByPrimaryType[p.Key]?.Name;
                            }).ExcludeNullValues();

                            var externalDataSourceTypes=externalDataSources;
                            // A fresh token that copies the view token but names the view object
                            // itself is passed in; only the type keys are kept.
                            var selectableTypes=v.DataSource?.GetSelectableTypes(new ContextToken(viewToken.Context, viewToken.Role, viewToken.User, viewToken.Facet, v, viewToken.Filters, viewToken.CancellationToken)).Select(t=>t.Key);
                            // As in the filter above, a primary type absent from the area maps to
                            // null. Distinct removes repeated parent/child key pairs.
                            var hierarchicalElementRelationTypes=v.DataSource?.GetHierarchicalElementRelationTypes().Select(h=>new { Parent=viewToken.Facet.Type.ElementTypesByPrimaryType.ContainsKey(h.ParentPrimaryType) ? viewToken.Facet.Type.ElementTypesByPrimaryType[h.ParentPrimaryType]?.Key : null, Child=viewToken.Facet.Type.ElementTypesByPrimaryType.ContainsKey(h.ChildPrimaryType) ? viewToken.Facet.Type.ElementTypesByPrimaryType[h.ChildPrimaryType]?.Key : null }).Distinct();

                            // Each filter yields three label widths, Standard, Wide and
                            // WideSummary. The placeholder falls back to the
                            // "FilterSearchPlaceholder" key when the filter has none.
                            var filters=v.GetFacetViewFilters(viewToken).Select(t=>new
                            {
                                Key=t.Key,
                                FilterType=t.GetInstance(null).FilterType,
                                NarrowLabel=t.GetLocalizedDisplayName(viewToken.Context.Storage, null, CultureVariant.Standard),
                                Label=t.GetLocalizedDisplayName(viewToken.Context.Storage, null, CultureVariant.Wide),
                                SummaryLabel=t.GetLocalizedDisplayName(viewToken.Context.Storage, null, CultureVariant.WideSummary),
                                SearchPlaceholder=(t.PlaceholderTextKey??"FilterSearchPlaceholder").AsLocalizable().GetLocalizedDisplayName(viewToken.Context.Storage, null, CultureVariant.Standard),
                                Settings=t.Settings
                            });

                             
                            // The short member names become the JSON property names, so renaming
                            // any of them changes the serialized output.
                            var result=new 
                            {
                                f=facet, 
                                k=key,
                                p=path,
                                t=new 
                                {
                                    dm=type, 
                                    fvk=pluginKey,
                                    hfs=htmlFragmentSourceKey, 
                                    hfu=htmlFragmentUrl, 
                                    name=name, 
                                    title=title, 
                                    isdsf=isServerSideFilteringSupported,
                                    isdss=isServerSideSortingSupported,
                                    mtem=mapToEditorMode, 
                                    mode, 
                                    nc=isCreationDisabled,
                                    sets=settings, 
                                    primaryTypeFilters=primaryTypeFilters,
                                    externalDataSourceTypes=externalDataSourceTypes,
                                    selectableTypes=selectableTypes,
                                    hierarchicalElementRelationTypes=hierarchicalElementRelationTypes,
                                    filters=filters
                                }
                               
                            };

                            return result;
                            }),

                f=new {defaultView=$"/{facetType.DefaultView.Key.ToLowerInvariant()}"},
                defaultScopeKey=facetType.DefaultScope?.Key,
                scopes=facetType.Scopes,

                entityTypes=token.Facet.UserCanEdit ? facetType.OrderedElementTypes.Where(t=>!t.IsCreationDisabled).GetValid(token)
               
                       : Enumerable.Empty<ElementType>(),

                htmlFragmentTypes=GetAvailableRenderers(token, facetType),
                externalLayoutsResourceBaseUrl=WebConfigurationManager.AppSettings.Get("ExternalLayoutsResourceBaseUrl"),
                macros=token.Context.TextEditorSettings.GetMacros(),
                mentions=token.Context.TextEditorSettings.GetMentions(),
                digitalDocumentCompatibleEntityTypes=facetType.OrderedElementTypes.Where(t=>t.DigitalDocumentEnabled).Select(t=>t.GetLocalizedDisplayName(token.Context.Storage, CultureInfo.InvariantCulture, CultureVariant.Standard)),
                facetTypeLabel=facetType.GetLocalizedDisplayName(token.Context.Storage, CultureInfo.InvariantCulture, CultureVariant.Standard),
                searchableKeys=token.Context.Configuration.Search.OrderedIndexAttributes.Select(i=>new
                {
                    k=i.Key,
                    sh=i.ShortKey,
                    l=token.Context.Method.AttributeTypes[i.Key].GetLocalizedDisplayName(token.Context.Storage, null, CultureVariant.Standard)
                }),

                filters = token.Filters
            };
            
            // In the model, entityTypes is empty unless the facet says the user can edit. Labels
            // for digital-document types and the facet type use the invariant culture, and each
            // searchable key's label is looked up in AttributeTypes by its index key.
            return WebTypeDescriptorHelpers.SerializeToJson(result.SetType(OperationResultType.Success), model, token);
        }

        [HttpGet]
        [OutputCache(CacheProfile ="NoCache")]
        [CheckCurrentFacet("id")]
        public ActionResult Copy(string id, string render, string contextKey, string data, Facet validatedFacet, IContext validatedContext)
        {
            // All parameters are ignored; only the attributes above run before the 404.
            return this.HttpNotFound();
        }

        [HttpPost]
        [ValidateInput(true)]
        [OutputCache(CacheProfile ="NoCache")]
        public ActionResult CreateTransientEntity(FacetViewSelection selection, FacetView baseFacetView)
        {
            var result=new OperationDataResult<string>();

            if(selection is null)
            {
                // A null selection has no token to read, so the error is serialized with Role.None
                // and no context.
                return WebTypeDescriptorHelpers.SerializeToJson(result.SetType(OperationResultType.Error), Role.None);
            }

            var entity=EntityHelper.CreateDialogEntity(selection, baseFacetView);

            if(entity is null)
            {
                // From here on the selection's token supplies the context and role used for
                // serialization.
                return WebTypeDescriptorHelpers.SerializeToJson(result.SetType(OperationResultType.Error), selection.Token.Context, Role.None);
            }

            // The data is the entity's origin key, made sure to exist by EnsureOriginKey before it
            // is read.
            return WebTypeDescriptorHelpers.SerializeToJson(result.SetData(entity.EnsureOriginKey().OriginKey).SetType(OperationResultType.Success), selection.Token.Role);
        }
    }
}
