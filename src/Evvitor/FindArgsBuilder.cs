/*
 * Fluent builder that gathers find criteria and hands itself to storage as the query arguments.
 * Each setter stores one criterion and returns the same instance for chaining; calling a setter
 * again replaces the earlier value, except for entity types, which accumulate in a set. The
 * storage reads the criteria through the explicit IViewFindArgsBase members, where unset
 * collections read as empty and an unset culture falls back to ExternalServices.GetDataCulture().
 * Execute passes the builder to storage.Execute and then returns the SearchResult held in the base
 * class. The overload taking a source filters that in-memory sequence instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Storage;

namespace Evvitor
{
  public class FindArgsBuilder : QueryArgsBuilder, IFindArgs
  {
    /// <summary>
    /// A set, so a type added twice through AppendEntityType, AppendEntityTypes or FromFindArgs is
    /// stored once.
    /// </summary>
    private readonly HashSet<Type> _entityTypeFilter = new HashSet<Type>();
    private readonly IStorage _storage;
    private ViewFilter _attributeFilter;
    private IContextToken _contextToken;
    private CultureInfo _culture;
    private Hierarchy _hierarchy;
    private IEnumerable<ItemKind> _itemKindFilter;
    private LastVersionStrategy _lastVersionStrategy;
    private IEnumerable<OrderByAttribute> _orderByTypes;
    private Paging _paging;
    private PermissionType _permissionType;
    private IEnumerable<string> _typeStringFilter;

    /// <summary>
    /// The base records typeof(IFindArgs) as the command type the storage dispatches on.
    /// </summary>
    public FindArgsBuilder(IStorage storage) : base(typeof(IFindArgs))
    {
      this._storage = storage;
    }

    ViewFilter IViewFindArgsBase.AttributeFilter => this._attributeFilter;

    IContextToken IViewFindArgsBase.ContextToken => this._contextToken;

    CultureInfo IViewFindArgsBase.Culture => this._culture ?? ExternalServices.GetDataCulture();

    IEnumerable<Type> IViewFindArgsBase.EntityTypeFilter => this._entityTypeFilter ?? Enumerable.Empty<Type>();

    Hierarchy IViewFindArgsBase.Hierarchy => this._hierarchy;

    IEnumerable<ItemKind> IViewFindArgsBase.ItemKindFilter => this._itemKindFilter ?? Enumerable.Empty<ItemKind>();

    LastVersionStrategy IViewFindArgsBase.LastVersionStrategy => this._lastVersionStrategy;

    IEnumerable<OrderByAttribute> IViewFindArgsBase.OrderByTypes => this._orderByTypes ?? Enumerable.Empty<OrderByAttribute>();

    Paging IViewFindArgsBase.Paging => this._paging;

    PermissionType IViewFindArgsBase.PermissionType => this._permissionType;

    IEnumerable<string> IViewFindArgsBase.TypeStringFilter => this._typeStringFilter ?? Enumerable.Empty<string>();

    /// <summary>
    /// Asking for IEntity itself adds nothing, so an otherwise empty filter stays empty rather than
    /// holding the base type.
    /// </summary>
    public FindArgsBuilder AppendEntityType<TEntity>() where TEntity : IEntity
    {
      if (typeof(IEntity).Equals(typeof(TEntity)))
      {
        return this;
      }

      this._entityTypeFilter.Add(typeof(TEntity));

      return this;
    }

    public FindArgsBuilder AppendEntityTypes(IEnumerable<Type> entityTypes)
    {
      // Adds to the types already collected rather than replacing them.
      this._entityTypeFilter.UnionWith(entityTypes.CheckNull());
      return this;
    }

    public override IEnumerable<IEntity> Execute()
    {
      return this.Execute(out _);
    }

    /// <summary>
    /// On failure the result is an empty sequence. On success it is whatever the storage wrote into
    /// SearchResult.
    /// </summary>
    public override IEnumerable<IEntity> Execute(out bool success)
    {
      success = this._storage.Execute(this);

      if (!success)
      {
        return Enumerable.Empty<IEntity>();
      }

      return ((IQueryArgs)this).SearchResult;
    }

    /// <summary>
    /// Does not touch storage; the criteria are applied directly to the given entities.
    /// </summary>
    public override IEnumerable<IEntity> Execute(IEnumerable<IEntity> source)
    {
      return StorageFindEntitiesUtility.FindEntities(source, (IViewFindArgsBase)this);
    }

    public FindArgsBuilder Filter(ViewFilter filter)
    {
      filter?.GetKeywordFilter();
      this._attributeFilter = filter;
      return this;
    }

    /// <summary>
    /// Copies every criterion from the other arguments. Entity types are merged into the existing
    /// set, while every other field is overwritten.
    /// </summary>
    public FindArgsBuilder FromFindArgs(IFindArgs findArgs)
    {
      this._attributeFilter = findArgs.AttributeFilter;
      this._contextToken = findArgs.ContextToken;
      this._culture = findArgs.Culture;
      this._entityTypeFilter.UnionWith(findArgs.EntityTypeFilter);
      this._itemKindFilter = findArgs.ItemKindFilter;
      this._lastVersionStrategy = findArgs.LastVersionStrategy;
      this._orderByTypes = findArgs.OrderByTypes;
      this._paging = findArgs.Paging;
      this._permissionType = findArgs.PermissionType;
      this._typeStringFilter = findArgs.TypeStringFilter;
      this._hierarchy = findArgs.Hierarchy;

      return this;
    }

    /// <summary>
    /// Replaces any earlier ordering rather than appending to it.
    /// </summary>
    public FindArgsBuilder OrderBy(params OrderByAttribute[] attributes)
    {
      this._orderByTypes = attributes.CheckNull();
      return this;
    }

    public FindArgsBuilder OrderBy(IEnumerable<OrderByAttribute> attributes)
    {
      this._orderByTypes = attributes.CheckNull();
      return this;
    }

    public FindArgsBuilder WithContextToken(IContextToken contextToken)
    {
      this._contextToken = contextToken;
      return this;
    }

    public FindArgsBuilder WithCulture(CultureInfo culture)
    {
      this._culture = culture;
      return this;
    }

    public FindArgsBuilder WithHierarchy(Hierarchy hierarchy)
    {
      this._hierarchy = hierarchy;
      return this;
    }

    public FindArgsBuilder WithItemKinds(IEnumerable<ItemKind> itemKinds)
    {
      this._itemKindFilter = itemKinds.CheckNull();
      return this;
    }

    public FindArgsBuilder WithItemKinds(params ItemKind[] itemKinds)
    {
      this._itemKindFilter = itemKinds.CheckNull();
      return this;
    }

    public FindArgsBuilder WithLastVersionStrategy(LastVersionStrategy lastVersionStrategy)
    {
      this._lastVersionStrategy = lastVersionStrategy;
      return this;
    }

    /// <summary>
    /// Only a positive limit has an effect, and zero or negative leaves paging unchanged. For
    /// example, WithLimit(50) on a fresh builder creates a Paging with PageSize 50. After
    /// WithPaging(p), it sets p.PageSize on that same object.
    /// </summary>
    public FindArgsBuilder WithLimit(int limit)
    {
      if (limit > 0)
      {
        if (this._paging == null)
        {
          this._paging = new Paging();
        }

        this._paging.PageSize = limit;
      }

      return this;
    }

    /// <summary>
    /// Replaces the paging object outright, including one created earlier by WithLimit.
    /// </summary>
    public FindArgsBuilder WithPaging(Paging paging)
    {
      this._paging = paging;
      return this;
    }

    public FindArgsBuilder WithPermissionType(PermissionType permissionType)
    {
      this._permissionType = permissionType;
      return this;
    }

    public FindArgsBuilder WithTypeStrings(IEnumerable<string> typeStrings)
    {
      this._typeStringFilter = typeStrings.CheckNull();
      return this;
    }

    public FindArgsBuilder WithTypeStrings(params string[] typeStrings)
    {
      this._typeStringFilter = typeStrings.CheckNull();
      return this;
    }
  }
}
