/*
 * Bundles the context, role, user, facet and facet view that one request works under, together
 * with a filter set and a cancellation token, into a token whose parts are set once in the
 * constructor. The static factories derive new tokens from a source token by copying its parts and
 * changing one of them, such as the view, the role or the filters. Filter changes are built as new
 * Lazy sets over the source's Lazy, so nothing is evaluated until Filters is read. Data derived
 * from the token, such as API properties, possible attributes, personalizables, user scope filters
 * and non-personalizable types, is computed on first use and cached per token.
 * GetPersonalizedFilter builds the user's scope filter from these caches, TryValidate checks role
 * and permission rules in a fixed order, and the ReplaceHtmlImages methods rewrite storage image
 * links in HTML into one of four URL forms.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Configuration;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    /// <summary>
    /// Nothing in the class changes a token's parts after construction. Every variant with another
    /// view, role, filter set or cancellation is a new instance built by one of the static
    /// factories.
    /// </summary>
    public class ContextToken : IContextToken
    {
#region Events
        /// <summary>
        /// Raised by the callback that the constructor registers on the token. If the token is
        /// already canceled at that point, the callback runs at once inside the constructor, before
        /// any handler can subscribe, so no handler sees that cancellation.
        /// </summary>
        public event EventHandler RequestCanceled;
#endregion //Event

#region Fields
        /// <summary>
        /// Read once when the type is initialized. Trailing slashes are trimmed because
        /// ReplaceHtmlImagesForImageCache adds its own "/". The value is null when the setting is
        /// missing.
        /// </summary>
        private static readonly string _imageServiceUrl = WebConfigurationManager.AppSettings["ImageServiceUrl"]?.TrimEnd('/');

        /// <summary>
        /// Matches image links that point to the storage file endpoint, either as "../.." relative
        /// paths or as the site-relative placeholder path. Only OriginKey and Suffix are used by
        /// the replacements; the whole match, including the folder part, is swapped out.
        /// </summary>
        private static readonly Regex _imgRegex = new Regex(
            @"(?<CurrentValue>(?<FolderPart>(?<RelativeToCurrentPath>\.\./\.\.)|(?<RelativeToSite>~/{storagecollection}/{tenant}/{data}/{lcid}/BasePlugin))/File/GetFile/(?<OriginKey>[\w\d-]*)(?<Suffix>\.Storage\.html))",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Keyed by the keys the data source returns. ToDictionary throws ArgumentException if the
        /// data source returns the same key twice.
        /// </summary>
        private readonly Lazy<IDictionary<string, ApiProperty>> _lazyApiProperties;

        /// <summary>
        /// May be the same Lazy instance as another token's. CreateFacetContextToken,
        /// CreateFacetViewContextToken and WithCancellation pass the source's Lazy on, so those
        /// tokens share one HashSet.
        /// </summary>
        private readonly Lazy<HashSet<string>> _lazyFilters;

        /// <summary>
        /// Names of entity types that the scope filters do not apply to. GetNotPersonizableTypes
        /// adds to this cached set.
        /// </summary>
        private readonly Lazy<HashSet<string>> _lazyNotPersonalizableTypes;

        /// <summary>
        /// Personalizable properties keyed by name. They are read by both the user filters and the
        /// non-personalizable type set, so either of those forces this one first.
        /// </summary>
        private readonly Lazy<IDictionary<string, IPersonalizable>> _lazyPersonalizables;

        private readonly Lazy<HashSet<string>> _lazyPossibleAttributes;

        /// <summary>
        /// Evaluated on the first call to GetPersonalizedFilter.
        /// </summary>
        private readonly Lazy<IEnumerable<UserFilter>> _lazyUserFilters;

        private Role _role;
#endregion //Fields

#region *structors
        /// <summary>
        /// The filter set is context.GetFilters(filters) plus the facet type name, the view key and
        /// the role name, with null parts dropped, compared case-insensitively. For example, facet
        /// type "Processes", view "Table" and role Editor add "Processes", "Table" and "Editor".
        /// </summary>
        public ContextToken(IContext context, Role role, IUser user, Facet facet, FacetView facetView, IEnumerable<string> filters,
                      CancellationToken cancellationToken = default)
            : this(context, role, user, facet, facetView, new Lazy<HashSet<string>>(() =>
                       (context.GetFilters(filters).Union(new[] { facet?.Type?.Name, facetView?.Key, role.ToString() }.ExcludeNullValues()))
                       .Distinct().ToHashSet(StringComparer.OrdinalIgnoreCase)), cancellationToken)
        { }

        /// <summary>
        /// Passes a null filter list on, so the base filters come from context.GetFilters(null)
        /// plus the facet, view and role names.
        /// </summary>
        public ContextToken(IContext context, Role role, IUser user, Facet facet, FacetView facetView,
                      CancellationToken cancellationToken = default)
            : this(context, role, user, facet, facetView, null as IEnumerable<string>, cancellationToken) { }

        /// <summary>
        /// Takes an already built Lazy filter set, which lets the factories reuse or compose
        /// another token's filters without evaluating them. Only context and user are checked. A
        /// null facet or view is accepted here, but the lazy members that read them throw later
        /// when first used.
        /// </summary>
        private ContextToken(IContext context, Role role, IUser user, Facet facet, FacetView facetView, Lazy<HashSet<string>> lazyFilters,
                      CancellationToken cancellationToken)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            if (user == null)
                throw new ArgumentNullException(nameof(user));

            Context = context;
            Facet = facet;
            FacetView = facetView;
            Role = role;
            User = user;

            // Register throws ObjectDisposedException when the source behind the token has been
            // disposed. In that case the token is replaced by a non-cancelable default token, so
            // construction still succeeds but cancellation is lost.
            try
            {
                CancellationToken = cancellationToken;
                if (CancellationToken.CanBeCanceled)
                    CancellationToken.Register(() => { RequestCanceled
                                                           ?.Invoke(this, EventArgs.Empty); });
            }
            catch (ObjectDisposedException)
            {
                CancellationToken = default;
            }

            _lazyFilters = lazyFilters;

            // Runs on the first read of ApiProperties. It dereferences FacetView, so a token with
            // a null view fails there and not in the constructor.
            _lazyApiProperties = new Lazy<IDictionary<string, ApiProperty>>(() =>
                FacetView.DataSource.GetApiProperties(this).ToDictionary(p => p.Key, p => new ApiProperty(Context, p.Key, p.Value)));

            _lazyPossibleAttributes = new Lazy<HashSet<string>>(() =>
                {
                    // With no primary type filters, a search data source allows every attribute
                    // type of the method. Any other data source allows only the attributes of the
                    // facet's element types.
                    if (facetView.PrimaryTypeFilters.IsEmpty())
                        return FacetView.DataSource is SearchDataSourceBase
                                   ? context.Method.AttributeTypes.Keys.ToHashSet()
                                   : facet.Type.OrderedElementTypes
                                          .Select(x => x.GetPrimaryMappedEntityType(context))
                                          .SelectMany(y => y.AttributeTypes.Values.Select(x => x.Name))
                                          .Distinct().ToHashSet();
                    // With primary type filters, each filter key is looked up as an element type
                    // and the attribute names of its primary mapped entity type are collected.
                    // Here the names are compared case-sensitively, unlike Filters.
                    return facetView.PrimaryTypeFilters.Select(x =>
                               {
                                   // Element types that are not in the rule set are skipped, not
                                   // reported.
                                   var elementType = context.RuleSet.GetElementType(x.Key);
                                   if (elementType == null)
                                       return null;
                                   return elementType.GetPrimaryMappedEntityType(context);
                               })
                               .ExcludeNullValues()
                               .SelectMany(y => y.AttributeTypes.Values.Select(x => x.Name))
                               .Distinct().ToHashSet();
                });

            // Lazy created from a delegate uses the thread-safe ExecutionAndPublication mode,
            // which also caches exceptions. If GetUserFilters throws, for example because the
            // Users facet is missing, every later read rethrows the same exception.
            _lazyUserFilters = new Lazy<IEnumerable<UserFilter>>(GetUserFilters);

            _lazyPersonalizables = new Lazy<IDictionary<string, IPersonalizable>>(GetPersonalizables);

            // Reading this set forces _lazyPersonalizables, because
            // GetOverallNotPersonalizableTypes needs its attribute types.
            _lazyNotPersonalizableTypes = new Lazy<HashSet<string>>(GetOverallNotPersonalizableTypes);
        }
#endregion //*structors

#region Properties

        public IDictionary<string, ApiProperty> ApiProperties => _lazyApiProperties.Value;

        public CancellationToken CancellationToken { get; private set; }

        /// <summary>
        /// For roles other than Access and Viewer the answer comes from Facet.CanEdit(User), which
        /// throws when Facet is null.
        /// </summary>
        public bool CanEdit
        {
            get
            {
                // Access and Viewer roles can never edit, whatever the facet allows.
                if (Role.In(Role.Access, Role.Viewer))
                    return false;

                return Facet.CanEdit(User);
            }
        }

        public IContext Context { get; }

        public Facet Facet { get; }

        public FacetView FacetView { get; }

        public HashSet<string> Filters => _lazyFilters.Value;

        public string Id
        {
            get
            {
                // Returns null until context, facet, view and user are all set. The Id is built
                // from the joined filters, so it changes whenever the filters change.
                if (!IsValid)
                    return null;
                // With all parts set, this gives, for example,
                // "ctx1|Processes|Table|Editor|user1|A;B". The filter part follows the set's
                // enumeration order.
                return
                    $"{Context.Id}|{Facet.Type.Name}|{FacetView.Key}|{Role}|{User.Name}|{FiltersString}";
            }
        }

        /// <summary>
        /// Checks only that the parts are present. Whether the context itself is valid is checked
        /// by TryValidate.
        /// </summary>
        public bool IsValid =>
            Context != null && Facet != null && FacetView != null && User != null;

        public HashSet<string> PossibleAttributes => _lazyPossibleAttributes.Value;

        public Role Role
        {
            get => _role;

            private set => _role = value;
        }

        public IUser User { get; }

        /// <summary>
        /// Joins the filters with ";", so {"A", "B"} gives "A;B". Reading it forces the lazy filter
        /// set.
        /// </summary>
        private string FiltersString => string.Join(";", Filters);
#endregion //Properties

#region Public methods
        /// <summary>
        /// One Random instance, shared by every caller for the lifetime of the type.
        /// </summary>
        public static Random RandomNumberGenerator { get; } = new Random();

        /// <summary>
        /// Fills in missing parts: the context and role come from the context service, the user
        /// from the user service, and the view from facet.DefaultFacetView. If view is null, facet
        /// must not be null. A user or context that is still null after the lookup makes the
        /// constructor throw ArgumentNullException. The filters are rebuilt from
        /// context.GetFilters(null).
        /// </summary>
        public static ContextToken CreateContextToken(Facet facet, IContext context, Role? role = null, IUser user = null, FacetView view = null,
                                                      CancellationToken cancellationToken = default)
        {
            IContextService contextService = null;
            // The context service is looked up only when it is needed to fill in a missing context
            // or role.
            if (context == null || !role.HasValue)
                contextService = ServiceLocator.Current.GetService<IContextService>();

            if (context == null)
                context = contextService?.Current;

            // Runs after the context lookup, so one service instance supplies both the context and
            // the role.
            role ??= contextService?.CurrentRole;

            if (user == null)
                user = ServiceLocator.Current.GetService<IUserService>()?.CurrentUserEntity;

            if (view == null)
                view = facet.DefaultFacetView;

            // With no role given and no service role available, this falls back to the default
            // value of Role.
            return new ContextToken(context, role.GetValueOrDefault(), user, facet, view, cancellationToken);
        }

        /// <summary>
        /// The filters are built from the source token's filters, with the source role name
        /// replaced by the new role name.
        /// </summary>
        public static ContextToken CreateContextToken(ContextToken token, Role role) =>
            new ContextToken(token.Context, role, token.User, token.Facet, token.FacetView,
                             FiltersToLazy(token._lazyFilters, new[] { role.ToString() }, new[] { token.Role.ToString() }), token.CancellationToken);

        /// <summary>
        /// The new token gets its own Lazy set, built from the source's filters plus filtersToAdd,
        /// with null entries dropped. The source token's set is left unchanged.
        /// </summary>
        public static ContextToken CreateContextTokenWithExtendedFilters(ContextToken source, params string[] filtersToAdd) =>
            new ContextToken(source.Context, source.Role, source.User, source.Facet, source.FacetView,
                             FiltersToLazy(source._lazyFilters, filtersToAdd), source.CancellationToken);

        public static ContextToken CreateContextTokenWithExtendedFilters(ContextToken source, IEnumerable<string> filtersToAdd) =>
            new ContextToken(source.Context, source.Role, source.User, source.Facet, source.FacetView,
                             FiltersToLazy(source._lazyFilters, filtersToAdd), source.CancellationToken);

        /// <summary>
        /// Adds the proxy's inheritance, item kind, origin key and dialog filters to filtersToAdd.
        /// </summary>
        public static ContextToken CreateContextTokenWithExtendedFilters(ContextToken source, ProxyBase proxy, IEnumerable<string> filtersToAdd) =>
            CreateContextTokenWithExtendedFilters(source, filtersToAdd.Union(GetProxyFilters(proxy)));

        /// <summary>
        /// Adds the inheritance hierarchy of the entity's type, an "ItemKind.&lt;kind&gt;" filter
        /// for items, and "OriginKey:&lt;key&gt;". For example, an entity with origin key "abc"
        /// gives "OriginKey:abc". The null that a non-item appends is dropped by FiltersToLazy.
        /// </summary>
        public static ContextToken CreateContextTokenWithExtendedFilters(ContextToken source, IEntity entity, IEnumerable<string> filtersToAdd)
        {
            var entityType = source.Context.Method.FindEntityType(entity);
            return CreateContextTokenWithExtendedFilters(source,
                                                         filtersToAdd.CheckNull()
                                                                     .Union(entityType?.InheritanceHierarchy ?? Enumerable.Empty<string>())
                                                                     .Append(entity is IItem item
                                                                                 ? $"{nameof(ItemKind)}.{item.Kind}"
                                                                                 : null)
                                                                     .Append("OriginKey:" + entity?.OriginKey));
        }

        /// <summary>
        /// Unlike the entity overload, this uses the type's DefaultKind and adds no OriginKey
        /// filter, because there is no instance to take a key from.
        /// </summary>
        public static ContextToken CreateContextTokenWithExtendedFilters(ContextToken source, IEntityType entityType, IEnumerable<string> filtersToAdd) =>
            CreateContextTokenWithExtendedFilters(source,
                                                  filtersToAdd.CheckNull()
                                                              .Union(entityType?.InheritanceHierarchy ?? Enumerable.Empty<string>())
                                                              .Append(
                                                                  entityType is IItemType itemType
                                                                      ? $"{nameof(ItemKind)}.{itemType.DefaultKind}"
                                                                      : null));

        public static ContextToken CreateContextTokenWithExtendedFilters(ContextToken source, ProxyBase proxy, params string[] filtersToAdd) =>
            CreateContextTokenWithExtendedFilters(source, proxy, filtersToAdd.AsEnumerable());

        /// <summary>
        /// Returns the same instance when there is nothing to remove. Removal goes through
        /// Enumerable.Except without a comparer, so it is case-sensitive even though the resulting
        /// set compares case-insensitively.
        /// </summary>
        public static ContextToken CreateContextTokenWithRemovedFilters(ContextToken source, ProxyBase proxy)
        {
            if (proxy == null)
                return source;

            var filters = GetProxyFilters(proxy);

            if (filters.IsEmpty())
                return source;

            return new ContextToken(source.Context, source.Role, source.User, source.Facet, source.FacetView, FiltersToLazy(source._lazyFilters, null, filters), source.CancellationToken);
        }

        public static ContextToken CreateDefaultViewContextToken(ContextToken source)
        {
            if (source == null)
                throw new ParameterException(nameof(source), nameof(CreateDefaultViewContextToken));

            // FirstOrDefault with a default value returns the current view when the facet type has
            // no views.
            var facetView = source.Facet?.Type?.DefaultView ?? source.Facet?.Type?.FacetViews.Values.FirstOrDefault(source.FacetView);

            if (facetView is ICombinedFacetView combinedFacetView)
            {
                var view = source.Facet?.Type?.FacetViews;
                // A combined view resolves to its default referenced view, otherwise its first
                // one. It stays combined when the key is not a view of the facet type.
                var keyActualView = combinedFacetView.GetAllFacetViewRefs().FirstOrDefault(x => x.IsDefault)?.Key ?? combinedFacetView.GetAllFacetViewRefs().FirstOrDefault()?.Key ?? string.Empty;

                if (view != null && view.ContainsKey(keyActualView))
                {
                    facetView = view[keyActualView];
                }
            }

            // Built with the constructor that takes no filter list, so the filters are rebuilt
            // from context.GetFilters(null) and the new facet, view and role names. Filters added
            // to the source are not carried over.
            return new ContextToken(source.Context, source.Role, source.User, source.Facet, facetView, source.CancellationToken);
        }

        /// <summary>
        /// Returns null, instead of throwing, when the proxy lacks a context, the user service has
        /// no current user, or the context has no facet for the element's facet type. The role is
        /// the user's highest role, not a role taken from a source token.
        /// </summary>
        public static ContextToken CreateDefaultViewContextToken(ProxyBase proxy, IUserService userService, CancellationToken cancellationToken = default)
        {
            var context = proxy.Context;
            var user = userService.CurrentUserEntity;
            var elementType = proxy.ElementType;

            if (context == null || user == null || elementType == null)
                return null;

            if (!context.Facets.TryGetValue(elementType.FacetType.Name, out var facet))
                return null;

            var role = StorageUtility.GetHighestRole(user, out _);
            return new ContextToken(context, role, user, facet, facet.DefaultFacetView, cancellationToken);
        }

        public static ContextToken CreateDetailViewContextToken(ContextToken source, IEnumerable<string> typeStrings)
        {
            if (TryCreateDetailViewContextToken(source, typeStrings, out var detailToken))
                return detailToken;

            // Without a "Detail" view, the current view is kept and only the filters are replaced
            // by typeStrings.
            return new ContextToken(source.Context, source.Role, source.User, source.Facet, source.FacetView,
                                    typeStrings, source.CancellationToken);
        }

        /// <summary>
        /// Unlike the overload that takes a token, this returns null when the facet type has no
        /// "Detail" view instead of keeping another view.
        /// </summary>
        public static ContextToken CreateDetailViewContextToken(ProxyBase proxy, IUserService userService, IEnumerable<string> typeStrings,
                                                                CancellationToken cancellationToken = default)
        {
            var context = proxy.Context;
            var user = userService.CurrentUserEntity;
            var elementType = proxy.ElementType;

            if (context == null || user == null || elementType == null)
                return null;

            if (!context.Facets.TryGetValue(elementType.FacetType.Name, out var facet))
                return null;

            if (!elementType.FacetType.FacetViews.TryGetValue("Detail", out var view))
                return null;

            var role = StorageUtility.GetHighestRole(user, out _);

            return new ContextToken(context, role, user, facet, view, typeStrings, cancellationToken);
        }

        /// <summary>
        /// The out proxy is set to null first, so it is assigned on every early return. The role
        /// defaults to Editor.
        /// </summary>
        public static ContextToken CreateDeterminedContextTokenWithExtendedFilters
            (IContext context, IEntity entity, out ProxyBase proxy, Role role = Role.Editor, IUser user = null, string facetViewKey = null,
             CancellationToken cancellationToken = default)
        {
            proxy = null;
            if (context == null || entity == null)
                return null;

            var facet = context.Rules.DetermineFacet(entity);
            if (facet == null)
                return null;

            FacetView facetView;
            // An empty key or an unknown key both fall back to the default atomic view.
            if (string.IsNullOrWhiteSpace(facetViewKey) || !facet.Type.FacetViews.TryGetValue(facetViewKey, out facetView))
                facetView = facet.Type.DefaultAtomicFacetView;

            // Context and role are both passed, so CreateContextToken looks no service up except
            // the user service when user is null.
            var baseToken = CreateContextToken(facet, context, role, user, facetView, cancellationToken);
            // Returns null when the data source has no proxy for the entity. The out proxy is then
            // null too.
            proxy = baseToken.FacetView.DataSource.GetProxy(baseToken, entity.OriginKey);
            if (proxy == null)
                return null;

            // The token returned carries baseToken's filters plus the proxy's filters.
            return CreateContextTokenWithExtendedFilters(baseToken, proxy);
        }

        /// <summary>
        /// When the given view is missing or not a diagram view, the first diagram view of the
        /// facet type is taken, or the given view when the type has none. A null facet leaves the
        /// view null.
        /// </summary>
        public static ContextToken CreateDiagramViewContextToken(IContext context, Role role, IUser user, Facet facet, FacetView facetView,
                                                                 CancellationToken cancellationToken = default)
        {
            if (facetView == null || facetView.Type != FacetViewType.Diagram)
                facetView = facet?.Type?.GetFacetViews(FacetViewType.Diagram).FirstOrDefault(facetView);

            return new ContextToken(context, role, user, facet, facetView, cancellationToken);
        }

        public static ContextToken CreateDiagramViewContextToken(ContextToken source) =>
            CreateDiagramViewContextToken(source.Context, source.Role, source.User, source.Facet, source.FacetView, source.CancellationToken);

        /// <summary>
        /// Returns null when the source is null or its facet type has no expired view. The filters
        /// are rebuilt from the context and are not copied from the source.
        /// </summary>
        public static ContextToken CreateExpiredViewContextToken(ContextToken source)
        {
            if (source == null)
                return null;

            var facetView = source.Facet?.Type?.ExpiredView;
            if (facetView == null)
                return null;
            if (facetView is ICombinedFacetView combinedFacetView)
            {
                var view = source.Facet.Type.FacetViews;
                // Unlike the default view, there is no fallback to the first reference. The
                // combined view is kept when it has no default reference.
                var keyActualView = combinedFacetView.GetAllFacetViewRefs().FirstOrDefault(x => x.IsDefault)?.Key ?? string.Empty;

                if (view != null && view.ContainsKey(keyActualView))
                {
                    facetView = view[keyActualView];
                }

                // The dictionary entry for the default key may hold null. In that case no token is
                // built.
                if (facetView == null)
                    return null;
            }

            return new ContextToken(source.Context, source.Role, source.User, source.Facet, facetView,
                                    source.CancellationToken);
        }

        /// <summary>
        /// A null facet returns the source itself. Otherwise the source's Lazy filter set is
        /// shared, so the filters are kept even though the facet changes.
        /// </summary>
        public static ContextToken CreateFacetContextToken(ContextToken source, Facet facet, FacetView facetView = null)
        {
            if (facet == null)
                return source;

            return new ContextToken(source.Context, source.Role, source.User, facet,
                                    facetView ?? facet.DefaultFacetView, source._lazyFilters, source.CancellationToken);
        }

        /// <summary>
        /// An empty or unknown view key returns the same source instance, not a copy.
        /// </summary>
        public static ContextToken CreateFacetViewContextToken(ContextToken source, string facetView)
        {
            if (string.IsNullOrWhiteSpace(facetView))
                return source;

            if (!source.Facet.Type.FacetViews.TryGetValue(facetView, out var view))
                return source;
            return new ContextToken(source.Context, source.Role, source.User, source.Facet, view, source._lazyFilters, source.CancellationToken);
        }

        /// <summary>
        /// Follows the same rules as CreateExpiredViewContextToken, but uses the facet type's
        /// orphans view.
        /// </summary>
        public static ContextToken CreateOrphanedViewContextToken(ContextToken source)
        {
            if (source == null)
                return null;

            var facetView = source.Facet?.Type?.OrphansView;
            if (facetView == null)
                return null;
            if (facetView is ICombinedFacetView combinedFacetView)
            {
                var view = source.Facet.Type.FacetViews;
                var keyActualView = combinedFacetView.GetAllFacetViewRefs().FirstOrDefault(x => x.IsDefault)?.Key ?? string.Empty;

                if (view != null && view.ContainsKey(keyActualView))
                {
                    facetView = view[keyActualView];
                }

                if (facetView == null)
                    return null;
            }

            return new ContextToken(source.Context, source.Role, source.User, source.Facet, facetView, source.CancellationToken);
        }

        /// <summary>
        /// Reading source.Filters forces the source's lazy set. The result goes through
        /// context.GetFilters in the public constructor before the facet, view and Administrator
        /// names are added.
        /// </summary>
        public static ContextToken CreatePrivilegedContextToken(ContextToken source) =>
            new ContextToken(source.Context, Role.Administrator, source.User.AsPrivileged(), source.Facet, source.FacetView,
                             source.Filters, source.CancellationToken);

        /// <summary>
        /// Always uses the Administrator role and the privileged form of the given user. Filters
        /// come from context.GetFilters(null).
        /// </summary>
        public static ContextToken CreatePrivilegedContextToken(IContext context, IUser user, Facet facet, FacetView facetView,
                                                                CancellationToken cancellationToken = default) =>
            new ContextToken(context, Role.Administrator, user.AsPrivileged(), facet, facetView, cancellationToken);

        public static ContextToken CreatePrivilegedMasterContextToken(IContext context, string facetName, string facetViewKey,
                                                                      IEnumerable<string> filters = null,
                                                                      CancellationToken cancellationToken = default)
        {
            // The TryGetValue results are ignored. An unknown facet name makes the next line throw
            // NullReferenceException, and an unknown view key gives a null view.
            context.Rules.Facets.TryGetValue(facetName, out var facet);
            facet.Type.FacetViews.TryGetValue(facetViewKey, out var facetView);
            // Uses the storage's system user with the Editor role. The user is not turned into a
            // privileged user here, unlike the CreatePrivilegedContextToken methods.
            return new ContextToken(context, Role.Editor, context.Storage.GetSystemUser(), facet, facetView,
                                    filters, cancellationToken);
        }

        /// <summary>
        /// Same selection as CreateDiagramViewContextToken, but for table views.
        /// </summary>
        public static ContextToken CreateTableViewContextToken(IContext context, Role role, IUser user, Facet facet, FacetView facetView,
                                                               CancellationToken cancellationToken = default)
        {
            if (facetView == null || facetView.Type != FacetViewType.Table)
                facetView = facet?.Type?.GetFacetViews(FacetViewType.Table).FirstOrDefault(facetView);

            return new ContextToken(context, role, user, facet, facetView, cancellationToken);
        }

        /// <summary>
        /// A null context or user throws ParameterException instead of the ArgumentNullException
        /// that the constructor would throw.
        /// </summary>
        public static ContextToken CreateUserDetailViewContextToken(IContext context, Role role, IUser user, IEnumerable<string> typeStrings,
                                                                    CancellationToken cancellationToken = default)
        {
            if (context == null)
                throw new ParameterException(nameof(context), nameof(CreateUserDetailViewContextToken));

            if (user == null)
                throw new ParameterException(nameof(user), nameof(CreateUserDetailViewContextToken));

            // The indexers throw KeyNotFoundException when the "Users" facet or its "Detail" view
            // is missing.
            var facet = context.Facets["Users"];
            var facetView = facet.Type.FacetViews["Detail"];

            return new ContextToken(context, role, user, facet, facetView, typeStrings, cancellationToken);
        }

        /// <summary>
        /// A null source throws. A facet type without a "Detail" view returns false with a null out
        /// token. typeStrings go through the public constructor, so the context filters and the
        /// facet, view and role names are added to them.
        /// </summary>
        public static bool TryCreateDetailViewContextToken(ContextToken source, IEnumerable<string> typeStrings, out ContextToken detailToken)
        {
            if (source == null)
                throw new ParameterException(nameof(source), nameof(TryCreateDetailViewContextToken));

            detailToken = null;

            if (!source.Facet.Type.FacetViews.TryGetValue("Detail", out var view))
                return false;

            detailToken = new ContextToken(source.Context, source.Role, source.User, source.Facet, view, typeStrings, source.CancellationToken);
            return true;
        }

        /// <summary>
        ///     Contextual Filters were leading to a recursive, exponential growing GetFilters call.
        /// The only type of Filters that has to be added are:
        /// 1. Everything required by the context itself (e.g. Role)
        /// 2. Property 'Selection Keys':
        ///     This Property contains all elements which should be preselected by the DialogProxy's Base Model call.
        /// </summary>
        private static IEnumerable<string> GetAdditionalDialogFilters(ProxyBase proxy)
        {
            // Each early return yields an empty sequence, so only dialog proxies that resolve to a
            // base entity with a type add filters.
            var dialogItem = proxy.GetMappedItem();
            if (dialogItem == null)
                return Enumerable.Empty<string>();

            if (dialogItem.Kind != ItemKind.DialogProxy)
                return Enumerable.Empty<string>();

            if (!dialogItem.GetBaseEntityFromDialogEntity(out var entityProxy, out var itemProxy))
                return Enumerable.Empty<string>();

            if (entityProxy.Type == null)
                return Enumerable.Empty<string>();

            // Each selection key is loaded by origin key, and keys that do not load are dropped
            // without an error.
            var selectionKeys = RelatedEntitiesContext.GetOriginKeys(dialogItem, "application/x-attribute.base-selection-keys", CultureInfo.InvariantCulture)
                                          .Select(s => proxy.Storage.LoadByOriginKey<IEntity>(s))
                                          .ExcludeNullValues();

            var filters = new HashSet<string>();
            foreach (var entity in selectionKeys)
            {
                // For a shape, the filter uses the type of the item it shows, not the shape's own
                // type.
                if (entity is IShape shape)
                    filters.Add($"{nameof(ItemKind.DialogProxy)}.{shape.Item.Type}");
                else
                    filters.Add($"{nameof(ItemKind.DialogProxy)}.{entity.Type}");
            }

            var entityType = proxy.Context.Method.FindEntityType(entityProxy);

            // When no entity type is found, only the proxy's own type name is used. Every name
            // gets the "DialogProxy." prefix.
            return filters.Union((entityType?.InheritanceHierarchy ?? StorageUtility.YieldThis(entityProxy.Type)).Select(s => $"{nameof(ItemKind.DialogProxy)}.{s}")).ToHashSet();
        }

        /// <summary>
        /// The result is a case-sensitive HashSet. Entries that differ only in case are therefore
        /// kept as separate filters until FiltersToLazy merges them.
        /// </summary>
        private static HashSet<string> GetProxyFilters(ProxyBase proxy)
        {
            var filters = new List<string>();
            filters.AddRange(GetAdditionalDialogFilters(proxy));
            filters.AddRange(proxy?.PrimaryEntityType?.InheritanceHierarchy ?? Enumerable.Empty<string>());
            if (proxy?.PrimaryEntity is IItem item)
                filters.Add($"{nameof(ItemKind)}.{item.Kind}");
            // When proxy is null this adds the bare "OriginKey:" filter. The proxy is also passed
            // to GetAdditionalDialogFilters, which dereferences it.
            filters.Add("OriginKey:" + proxy?.OriginKey);

            return filters.ToHashSet();
        }

        /// <summary>
        /// The source set is read only when the new Lazy is read. For example, existing {"A",
        /// "Editor"} with additions {"Administrator"} and removals {"Editor"} gives {"A",
        /// "Administrator"}. The removal is case-sensitive, but the result compares
        /// case-insensitively.
        /// </summary>
        private static Lazy<HashSet<string>> FiltersToLazy(Lazy<HashSet<string>> existingLazyFilters, IEnumerable<string> additionalFilters,
                                                           IEnumerable<string> filtersToRemove = null) =>
            new Lazy<HashSet<string>>(() => existingLazyFilters.Value.Except(filtersToRemove.CheckNull().ExcludeNullValues())
                                                               .Union(additionalFilters.CheckNull().ExcludeNullValues())
                                                               .ToHashSet(StringComparer.OrdinalIgnoreCase));

        public ViewFilter GetPersonalizedFilter(ViewFilter viewFilter = null)
        {
            // Forces the user filters and the personalizables, so this throws when the context has
            // no "Users" facet.
            var personalizableFilters = _lazyUserFilters.Value;

            ViewFilter combinedFilter = null;
            // With the user attribute set, the result also requires at least one personalized
            // attribute to be filled, or the element to be of a type that cannot be personalized.
            // An empty type set is left out, not turned into an empty type filter.
            if (User.GetAttributeValue("ATX_EXCLUDE_EMPTY_SCOPEFILTER_VALUES", false, CultureInfo.InvariantCulture) && personalizableFilters.IsNotEmpty())
            {
                // Reading the set can add shape entity types to it. For example, user filters on
                // attributes X and Y with non-personalizable types {T} give Or(X not blank, Y not
                // blank, type in {T}), which is then ANDed with the filters on X and Y and with
                // viewFilter.
                var notPersonalizable = GetNotPersonizableTypes();
                combinedFilter = Or.Combine(personalizableFilters.Select(x => (ViewFilter)new ViewAttributeFilter(x.Personizable.AttributeType, null,
                                                                                                                   ViewAttributeFilter.ViewAttributeFilterOperator.IsNotNullOrWhitespace))
                                                                 .Append(notPersonalizable.IsEmpty() ? null : new ViewTypeFilter(notPersonalizable)));
            }
            // The user scope filters and the given view filter are ANDed. The combine methods
            // receive nulls for a null viewFilter or a missing combinedFilter.
            return And.Combine(personalizableFilters.Select(x => x.Filter).Append(viewFilter).Append(combinedFilter));
        }

        /// <summary>
        /// Any value not listed, including future enum members, falls to the default form. lcid is
        /// used only by that form.
        /// </summary>
        public string ReplaceHtmlImages(ImageFileHandling imageFileHandling, int lcid, string htmlText)
        {
            return imageFileHandling switch
            {
                ImageFileHandling.Embedded                => ReplaceHtmlImagesForEmbedded(htmlText),
                ImageFileHandling.Imagecache              => ReplaceHtmlImagesForImageCache(htmlText),
                ImageFileHandling.ImagecacheRelativeToApp => ReplaceHtmlImagesForImageCacheRelativeToApp(htmlText),
                _                                         => ReplaceHtmlImagesForDefault(lcid, htmlText)
            };
        }

        /// <summary>
        /// For example, "../../File/GetFile/abc-1.Storage.html" with lcid 1033 becomes
        /// EvvitorWebAppUrl + "editor/1033/BasePlugin/File/GetFile/abc-1.Storage.html". The folder
        /// part is replaced and the suffix is kept.
        /// </summary>
        public string ReplaceHtmlImagesForDefault(int lcid, string htmlText)
        {
            if (string.IsNullOrWhiteSpace(htmlText))
                return htmlText;

            var internalUrl = $"{Context.EvvitorWebAppUrl}editor/{lcid}/BasePlugin/File/GetFile/";

            return _imgRegex.Replace(htmlText, m => internalUrl + m.Groups["OriginKey"].Value + m.Groups["Suffix"].Value);
        }

        /// <summary>
        /// Each match is replaced by the whole file inlined as a base64 data URI. The file is read
        /// once per match, so an image linked twice is loaded twice.
        /// </summary>
        public string ReplaceHtmlImagesForEmbedded(string htmlText)
        {
            if (string.IsNullOrWhiteSpace(htmlText))
                return htmlText;

            return _imgRegex.Replace(htmlText,
                                     match =>
                                     {
                                         // Without a "Storage" protocol, the link is left
                                         // unchanged.
                                         if (!Context.FileProtocols.Settings.TryGetValue("Storage", out var protocol))
                                             return match.Value;

                                         // The protocol instance is created again for each match,
                                         // inside the Replace callback.
                                         var fileProtocol = protocol.GetInstance(Context);

                                         var file = fileProtocol.GetFile(match.Groups["OriginKey"].Value);
                                         // A missing file or missing bytes are not handled here.
                                         // Any exception from the file protocol escapes Replace.
                                         var fileBytes = fileProtocol.GetAsBytes(file.Key);
                                         // The MIME type is worked out from the file name, with
                                         // the stored content type passed in as well.
                                         var mimeType = MimeTypeUtility.GetMIMEType(file.Name, out _, file.ContentType);
                                         var base64 = Convert.ToBase64String(fileBytes);
                                         // Builds a data URI such as "data:image/png;base64,
                                         // iVBO...". Note the space after the comma.
                                         return $"data:{mimeType};base64, {base64}";
                                     });
        }

        /// <summary>
        /// For example, with ImageServiceUrl "X" and Context.Key "k1", the link to origin key
        /// "abc-1" becomes "X/k1/abc-1".
        /// </summary>
        public string ReplaceHtmlImagesForImageCache(string htmlText)
        {
            if (string.IsNullOrWhiteSpace(htmlText))
                return htmlText;

            // If the ImageServiceUrl setting is missing, this becomes "/{Context.Key}/...". The
            // ".Storage.html" suffix is dropped in both cache forms.
            var absoluteImageCacheUrl = _imageServiceUrl + "/" + Context.Key + "/";

            return _imgRegex.Replace(htmlText, m => absoluteImageCacheUrl + m.Groups["OriginKey"].Value);
        }

        /// <summary>
        /// The same link becomes "/api/imagecache/k1/abc-1", relative to the host instead of to a
        /// configured service.
        /// </summary>
        public string ReplaceHtmlImagesForImageCacheRelativeToApp(string htmlText)
        {
            if (string.IsNullOrWhiteSpace(htmlText))
                return htmlText;

            var relativeImageCacheUrl = "/" + "api/imagecache" + "/" + Context.Key + "/";

            return _imgRegex.Replace(htmlText, m => relativeImageCacheUrl + m.Groups["OriginKey"].Value);
        }

        /// <summary>
        /// Every part is read null-safely, so unlike Id this also works for a token with missing
        /// parts.
        /// </summary>
        public override string ToString() =>
            $"Role={Role};User={User?.OriginKey};FacetView={FacetView?.Key};Facet={Facet?.Type?.Name};Context={Context?.Id}";

        /// <summary>
        /// Discards the error message and returns only the result.
        /// </summary>
        public bool TryValidate(bool editPermissionsRequired = false, bool creationPermissionsRequired = false) =>
            TryValidate(out _, editPermissionsRequired, creationPermissionsRequired);

        /// <summary>
        /// The checks run in a fixed order, and the first one that fails sets errorMessage and
        /// returns false.
        /// </summary>
        public bool TryValidate(out string errorMessage,
                                bool editPermissionsRequired = false, bool creationPermissionsRequired = false)
        {
            // Stays empty when validation succeeds, including the early return for admins and
            // privileged users.
            errorMessage = string.Empty;

            // Context is never null here because the constructor rejects it. This checks the
            // context's own validity.
            if (!Context.IsValid)
            {
                errorMessage = "Context " + Context.Id + " is not valid";
                return false;
            }

            // Runs before the role and admin checks, so disabled creation is reported even for
            // admins.
            if (creationPermissionsRequired && FacetView.IsCreationDisabled)
            {
                errorMessage = "The creation of elements in facet view " + FacetView.Key + " of facet " +
                               Facet.Type.Name + " is disabled.";
                return false;
            }

            // The role check comes before the admin check, so even an admin cannot edit under the
            // Access or Viewer role.
            if ((editPermissionsRequired || creationPermissionsRequired) && Role.In(Role.Access, Role.Viewer))
            {
                errorMessage = $"Edit/creation permissions can not be granted for the current role {Role}.";
                return false;
            }

            // Admins and privileged users skip the user, facet type and view role checks.
            if (User.IsAdmin() || User.IsPrivileged)
                return true;

            // The Access and Viewer roles were already rejected above, so here the result comes
            // from Facet.CanEdit(User).
            if ((editPermissionsRequired || creationPermissionsRequired) && !CanEdit)
            {
                errorMessage = $"Edit/creation permissions can not be granted for the current user {User}.";
                return false;
            }

            // The facet type's role rules are checked first, then the view's rules.
            if (!UserUtility.IsValidByRoles(Facet.Type, this, editPermissionsRequired, creationPermissionsRequired))
            {
                errorMessage =
                    $"Edit/creation permissions can not be granted by the facet type).";
                return false;
            }

            if (!UserUtility.IsValidByRoles(FacetView, this, editPermissionsRequired, creationPermissionsRequired))
            {
                errorMessage =
                    $"Edit/creation permissions can not be granted by the facet view.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when no property that the view shows is missing. missingProperties is
        /// always assigned, and is empty on success.
        /// </summary>
        public bool ValidatePropertiesOfKindType(ProxyBase proxy, KindType kindType, out IEnumerable<ILocalizedDisplayName> missingProperties,
                                                 IEnumerable<CultureInfo> cultures = null)
        {
            var missingPropertiesList = new List<ILocalizedDisplayName>();

            // Only missing attributes and contexts that this view shows as properties are
            // reported.
            var properties = FacetView.DataSource.GetProperties(this).Select(x => x.GroupItem.Key).ToHashSet();
            // Only missing attribute types whose key is one of the view's property keys are kept.
            // Item1 of each tuple is the attribute type.
            if (!Context.Method.ValidateAttributesOfKindType(proxy.PrimaryEntity, kindType, out var missingAttributeTypes,
                                                             cultures: cultures))
                missingPropertiesList.AddRange(missingAttributeTypes.Where(x => properties.Contains(x.Item1.Key)).Select(x => x.Item1));

            if (!Context.Method.ValidateContextsOfKindType(proxy.PrimaryEntity, kindType, Context, out var missingRelatedContexts))
                missingPropertiesList.AddRange(missingRelatedContexts.Where(x => properties.Contains(x.Key)));

            missingProperties = missingPropertiesList;

            return missingPropertiesList.Count == 0;
        }

        /// <summary>
        /// The filter Lazy is shared with this token. Only the cancellation changes.
        /// </summary>
        public ContextToken WithCancellation(CancellationToken cancellationToken)
        {
            // The linked source is never disposed and its registrations are never removed. It
            // cancels as soon as either the current token or the given token cancels.
            var cts = new CancellationTokenSource();

            // A default token can never cancel, so it is skipped. If either token is already
            // canceled, Register runs cts.Cancel at once, and the new token starts out canceled.
            if (CancellationToken != default)
                CancellationToken.Register(cts.Cancel);

            if (cancellationToken != default)
                cancellationToken.Register(cts.Cancel);

            return new ContextToken(Context, Role, User, Facet, FacetView,
                                    _lazyFilters, cts.Token);
        }
#endregion //Public methods

#region Non-public methods
        private HashSet<string> GetNotPersonizableTypes()
        {
            var notApplicableTypes = _lazyNotPersonalizableTypes.Value;
            // This mutates the set cached in _lazyNotPersonalizableTypes, so shape entity types
            // added here stay in it for every later call on this token.
            notApplicableTypes.UnionWith(FacetView.FacetType.OrderedHierarchicalElementRelationTypes
                                                  .Where(x => notApplicableTypes.Contains(x.ChildPrimaryType))
                                                  .SelectMany(x => x.Mappings).Where(x => x.Type == RelationMappingType.Shape)
                                                  .Select(x => x.EntityTypeString).ToList());
            // Returns the cached set itself, so callers see and keep any later additions.
            return notApplicableTypes;
        }

        /// <summary>
        /// Collects the names of entity types, across all facet types of the rule set, that carry
        /// none of the personalized attribute types and are not release containers. With the
        /// feature off, "OT_FUNC" counts as not personalizable even when it has those attributes.
        /// </summary>
        private HashSet<string> GetOverallNotPersonalizableTypes()
        {
            var featureForScopeFiltersOnConnectionsActive = Context.ActivatedFeatures.Contains("ScopeFiltersForTasksAndProcessStepAppReqConnections");

            // This maps each connection key to the connection item types that use it as source or
            // target. It stays empty when the feature is off.
            var connectionTypes = featureForScopeFiltersOnConnectionsActive ? Context.Method.ItemTypes
                                    .Where(x => x.Value.DefaultKind == ItemKind.CXN)
                                    .SelectMany(x => x.Value.ConnectionsBySource.Select(y => (y.Key, x.Value)).Union(x.Value.ConnectionsByTarget.Select(y => (y.Key, x.Value))))
                                    .GroupBy(x => x.Key, x => x.Value)
                                    .ToDictionary(x => x.Key, x => x.ToList())
                                      : new ();

            // Forces _lazyPersonalizables, which builds a detail token and queries its data
            // source.
            var attributeTypes = _lazyPersonalizables.Value.Select(y => y.Value.AttributeType).ToHashSet();

            // With the feature on, an item type that is a source or target key of connection item
            // types brings those connection types into the check as well.
            return Context.RuleSet.OrderedFacetTypes.SelectMany(ft =>
                                                                    ft.OrderedElementTypes.SelectMany(x => x.Mappings.Keys).Distinct()
                                                                      .Select(x => Context.Method.FindEntityType(x))
                                                                      .ExcludeNullValues().SelectMany(x => x is IItemType itemType &&
                                                                                                           connectionTypes.TryGetValue(itemType.Key, out var types)
                                                                                                               ? StorageUtility.Yield(x, types)
                                                                                                               : StorageUtility.YieldThis(x))
                                                                      .Where(x => !Context.Behaviours.ReleaseBehaviour.IsContainer(x.Name) &&
                                                                                  (attributeTypes.All(y => !x.AttributeTypes.ContainsKey(y)) ||
                                                                                   !featureForScopeFiltersOnConnectionsActive && x.Name == "OT_FUNC"))
                                                                      .Select(x => x.Name)).ToHashSet();
        }

        /// <summary>
        /// Asks the "Detail" view's data source for the "Filters" personalizable properties,
        /// filtered to this view's element types, their version types and the context filters.
        /// Returns an empty dictionary when the facet type has no "Detail" view.
        /// </summary>
        private IDictionary<string, IPersonalizable> GetPersonalizables()
        {
            // Throws when FacetView is null, because it is dereferenced when the query is first
            // enumerated.
            var possibleTypes = FacetView.GetElementTypes()
                                         .Select(et => et.GetPrimaryMappedEntityType(Context).Name);

            var containers = possibleTypes.Select(t =>
                {
                    // Only types whose release cycle names that same type as its element container
                    // add their version type.
                    if (!Context.Behaviours.ReleaseBehaviour.TryGetReleaseCycleElementType(t, out var releaseCycleType) ||
                        !releaseCycleType.HasElementContainerType || !StringComparer.OrdinalIgnoreCase.Equals(releaseCycleType.ElementContainerType, t))
                        return null;
                    return releaseCycleType;
                }).ExcludeNullValues();

            // possibleTypes is lazy, so it is enumerated once here and once again by the
            // containers query.
            var typeStrings = new HashSet<string>(possibleTypes);
            typeStrings.UnionWith(containers.Select(r => r.VersionType));
            typeStrings.UnionWith(Context.GetFilters(null));
            // The detail token is built from this token, so it keeps the context, role, user and
            // facet but uses the filters in typeStrings.
            if (!TryCreateDetailViewContextToken(this, typeStrings, out var filterContext))
                return new Dictionary<string, IPersonalizable>();

            return filterContext.FacetView.DataSource.GetPersonizableProperties(filterContext, "Filters");
        }

        private IEnumerable<UserFilter> GetUserFilters()
        {
            // This throws for any context without a "Users" facet, even for a privileged user,
            // because it is checked before the privilege test.
            if (!Context.Facets.TryGetValue("Users", out var userFacet))
                throw new InvalidOperationException("Users facet is missing!");

            // Privileged users get no scope filters.
            if (User.IsPrivileged)
                return Enumerable.Empty<UserFilter>();

            var personalizableFilters = new List<UserFilter>();

            if (!userFacet.Type.FacetViews.TryGetValue("UserFilters", out var facetView))
                return personalizableFilters;

            // Builds a token on the Users facet's "UserFilters" view, extended with the filters of
            // the current user's own proxy, so that the data source returns this user's stored
            // filter values.
            var filterToken = CreateContextTokenWithExtendedFilters(CreateContextToken(userFacet, Context, Role, User, facetView),
                                                                    ProxyBase.Get(Context, User));

            var userProperties = filterToken.FacetView.DataSource.GetPersonizableProperties(filterToken, "UserFilters");

            // Keeps one entry per personalizable whose GetViewFilter returns a filter for this
            // token. Personalizables with no value set by the user are left out.
            foreach (var personalizable in _lazyPersonalizables.Value)
            {
                var filter = personalizable.Value.GetViewFilter(this, userProperties);
                if (filter != null)
                {
                    personalizableFilters.Add(new UserFilter(personalizable.Value, filter));
                }
            }

            return personalizableFilters;
        }
#endregion //Non-public methods

        /// <summary>
        /// Pairs a personalizable property with the filter built from the user's value. Its only
        /// instances are held in _lazyUserFilters.
        /// </summary>
        private struct UserFilter
        {
            public UserFilter(IPersonalizable personizable, ViewFilter filter)
            {
                Personizable = personizable;
                Filter = filter;
            }

            /// <summary>
            /// Public mutable fields. The struct is copied whenever it is enumerated, so changing a
            /// field on a copy does not change the cached entry.
            /// </summary>
            public ViewFilter Filter;
            public IPersonalizable Personizable;
        }
    }
}
