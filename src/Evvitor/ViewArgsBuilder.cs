/*
 * Gathers the criteria for a view query through chained setters, each returning the same builder.
 * It then shows them to consumers through an explicit implementation of the view-args interface.
 * Storage runs the query by receiving this builder and reading the settings back through that
 * interface. The same criteria can also filter an in-memory sequence of entities without touching
 * storage.
 */
namespace Evvitor;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Base.Framework;
using Base.Framework.Storage;

public class ViewArgsBuilder : QueryArgsBuilder, IViewArgs
{
    private readonly IStorage _storage;
    /// <summary>
    /// This is a set, so a type added twice is kept once. Unlike the other settings, it grows with
    /// each append or FromViewArgs call and is never replaced.
    /// </summary>
    private readonly HashSet<Type> _entityTypeFilter = new();

    private ViewFilter _attributeFilter;
    private Base.Framework.FrameworkServices.Configuration.Rules.IContextToken _contextToken;
    private CultureInfo _culture;
    private Hierarchy _hierarchy;
    private IEnumerable<ItemKind> _itemKindFilter;
    private LastVersionStrategy _lastVersionStrategy;
    private IEnumerable<OrderByAttribute> _orderByTypes;
    private Paging _paging;
    private PermissionType _permissionType;
    private IEnumerable<string> _typeStringFilter;

    public ViewArgsBuilder(IStorage storage)
        : base(typeof(IViewArgs))
    {
        this._storage = storage;
    }

    ViewFilter IViewFindArgsBase.AttributeFilter => this._attributeFilter;

    Base.Framework.FrameworkServices.Configuration.Rules.IContextToken IViewFindArgsBase.ContextToken => this._contextToken;

    /// <summary>
    /// The data culture is looked up on every read while no culture has been set, so this getter
    /// never returns null through this path.
    /// </summary>
    CultureInfo IViewFindArgsBase.Culture => this._culture ?? Base.Framework.FrameworkServices.ExternalServices.GetDataCulture();

    IEnumerable<Type> IViewFindArgsBase.EntityTypeFilter => (IEnumerable<Type>)this._entityTypeFilter ?? Enumerable.Empty<Type>();

    Hierarchy IViewFindArgsBase.Hierarchy => this._hierarchy;

    /// <summary>
    /// Unset collections read as empty, so consumers can enumerate them without checking for null.
    /// </summary>
    IEnumerable<ItemKind> IViewFindArgsBase.ItemKindFilter => this._itemKindFilter ?? Enumerable.Empty<ItemKind>();

    LastVersionStrategy IViewFindArgsBase.LastVersionStrategy => this._lastVersionStrategy;

    IEnumerable<OrderByAttribute> IViewFindArgsBase.OrderByTypes => this._orderByTypes ?? Enumerable.Empty<OrderByAttribute>();

    Paging IViewFindArgsBase.Paging => this._paging;

    PermissionType IViewFindArgsBase.PermissionType => this._permissionType;

    IEnumerable<string> IViewFindArgsBase.TypeStringFilter => this._typeStringFilter ?? Enumerable.Empty<string>();

    public ViewArgsBuilder AppendEntityType<TEntity>()
        where TEntity : IEntity
    {
        // Asking for the IEntity interface itself adds nothing. For example,
        // AppendEntityType<IEntity>() leaves the set unchanged.
        if (typeof(IEntity).Equals(typeof(TEntity)))
            return this;

        this._entityTypeFilter.Add(typeof(TEntity));
        return this;
    }

    public ViewArgsBuilder AppendEntityTypes(IEnumerable<Type> entityTypes)
    {
        // This merges into the existing set, so types added earlier stay in place.
        this._entityTypeFilter.UnionWith(entityTypes.CheckNull());
        return this;
    }

    public override IEnumerable<IEntity> Execute()
    {
        // Storage fills SearchResult when it reports success. A failed run gives an empty
        // sequence, which looks the same as a query with no matches; the out overload keeps the
        // two cases apart.
        return this._storage.Execute(this) ? ((IQueryArgs)this).SearchResult : Enumerable.Empty<IEntity>();
    }

    public override IEnumerable<IEntity> Execute(IEnumerable<IEntity> source)
    {
        // This applies the same criteria to the given entities in memory and does not call
        // storage.
        return StorageFindEntitiesUtility.FindEntities(source, (IViewFindArgsBase)this);
    }

    public override IEnumerable<IEntity> Execute(out bool success)
    {
        success = this._storage.Execute(this);
        return success ? ((IQueryArgs)this).SearchResult : Enumerable.Empty<IEntity>();
    }

    public ViewArgsBuilder Filter(ViewFilter filter)
    {
        // The check runs before the filter is stored, so a rejected filter leaves the previous one
        // in place. Passing null clears the filter.
        filter?.ThrowIfContainsKeywordFilter();
        this._attributeFilter = filter;
        return this;
    }

    public ViewArgsBuilder FromViewArgs(IViewArgs viewArgs)
    {
        // Every setting except Hierarchy is taken from viewArgs. Entity types are merged rather
        // than replaced, and Paging refers to the same object afterwards, so a later WithLimit
        // changes PageSize on it.
        this._attributeFilter = viewArgs.AttributeFilter;
        this._contextToken = viewArgs.ContextToken;
        this._culture = viewArgs.Culture;
        this._entityTypeFilter.UnionWith(viewArgs.EntityTypeFilter);
        this._itemKindFilter = viewArgs.ItemKindFilter;
        this._lastVersionStrategy = viewArgs.LastVersionStrategy;
        this._orderByTypes = viewArgs.OrderByTypes;
        this._paging = viewArgs.Paging;
        this._permissionType = viewArgs.PermissionType;
        this._typeStringFilter = viewArgs.TypeStringFilter;
        return this;
    }

    public ViewArgsBuilder OrderBy(params OrderByAttribute[] attributes)
    {
        // This replaces any earlier ordering instead of appending to it.
        this._orderByTypes = attributes.CheckNull();
        return this;
    }

    public ViewArgsBuilder OrderBy(IEnumerable<OrderByAttribute> attributes)
    {
        this._orderByTypes = attributes.CheckNull();
        return this;
    }

    public ViewArgsBuilder WithContextToken(Base.Framework.FrameworkServices.Configuration.Rules.IContextToken contextToken)
    {
        this._contextToken = contextToken;
        return this;
    }

    public ViewArgsBuilder WithCulture(CultureInfo culture)
    {
        this._culture = culture;
        return this;
    }

    public ViewArgsBuilder WithHierarchy(Hierarchy hierarchy)
    {
        this._hierarchy = hierarchy;
        return this;
    }

    public ViewArgsBuilder WithItemKinds(IEnumerable<ItemKind> itemKinds)
    {
        this._itemKindFilter = itemKinds.CheckNull();
        return this;
    }

    public ViewArgsBuilder WithItemKinds(params ItemKind[] itemKinds)
    {
        this._itemKindFilter = itemKinds.CheckNull();
        return this;
    }

    public ViewArgsBuilder WithLastVersionStrategy(LastVersionStrategy lastVersionStrategy)
    {
        this._lastVersionStrategy = lastVersionStrategy;
        return this;
    }

    public ViewArgsBuilder WithLimit(int limit)
    {
        // A limit of zero or less is ignored. WithLimit(20) creates Paging if none exists and sets
        // PageSize to 20, keeping the other values of an existing Paging.
        if (limit > 0)
        {
            if (this._paging == null) this._paging = new Paging();
            this._paging.PageSize = limit;
        }

        return this;
    }

    public ViewArgsBuilder WithPaging(Paging paging)
    {
        // This replaces the whole Paging, so a limit set earlier is lost, and null clears paging.
        this._paging = paging;
        return this;
    }

    public ViewArgsBuilder WithPermissionType(PermissionType permissionType)
    {
        this._permissionType = permissionType;
        return this;
    }

    public ViewArgsBuilder WithTypeStrings(IEnumerable<string> typeStrings)
    {
        // Type strings replace any set earlier, and the same holds for the params overload below.
        this._typeStringFilter = typeStrings.CheckNull();
        return this;
    }

    public ViewArgsBuilder WithTypeStrings(params string[] typeStrings)
    {
        this._typeStringFilter = typeStrings.CheckNull();
        return this;
    }
}
