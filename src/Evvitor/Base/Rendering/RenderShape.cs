/*
 * Wraps a diagram shape in a transient render copy that belongs to a RenderDiagram and is never
 * persisted. The constructor copies geometry, styling, item and attribute displays from the
 * original shape, or fills in defaults when there is none. It then registers the copy in a shape
 * map shared with the other copies, under a newly built RenderPrimaryKey. Source and target links
 * are stored as given but are read back only through that map, so links whose key is missing from
 * the map are dropped. Attribute reads try the diagram's virtual storage before the original
 * shape, and display values are resolved through the diagram's context and method.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Method.ValueProviders;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Rendering;

namespace Evvitor.Base.Rendering
{
  /// <summary>
  /// Shows the type and the original shape's debugging name in the debugger, through the private
  /// DebuggerDisplay property.
  /// </summary>
  [System.Diagnostics.DebuggerDisplay("{" + nameof(DebuggerDisplay) + ",nq}")]
  public class RenderShape : IShape, IFixed, ICachedMethodInfoShape
  {
    #region Fields

    /// <summary>
    /// Displays keyed by their Type string; adding a display of an existing type replaces the
    /// earlier one.
    /// </summary>
    private readonly Dictionary<string, IAttributeDisplay> _attributeDisplays;

    /// <summary>
    /// Evaluated on first access to BaseEntity. It reads _renderDiagram at that moment, so a
    /// diagram assigned through Diagram beforehand is the one asked.
    /// </summary>
    private readonly Lazy<IEntity> _baseEntity;

    /// <summary>
    /// Map of primary keys to render copies, shared with the caller; each constructor adds its own
    /// copy, and the neighbour getters look up stored links in it.
    /// </summary>
    private readonly Dictionary<IPrimaryKey, RenderShape> _shapeMap;

    /// <summary>
    /// Copied from the original only when that shape lies on the render diagram's original diagram;
    /// otherwise it starts empty.
    /// </summary>
    private readonly HashSet<IShape> _sourceShapes;

    private readonly HashSet<IShape> _targetShapes;

    /// <summary>
    /// Key of this copy; its IsNewCreated flag decides whether Diagram and Item may still be
    /// assigned.
    /// </summary>
    private readonly RenderPrimaryKey _temporaryPrimaryKey;

    private IItem _item;

    /// <summary>
    /// Cache for OriginKey; cleared whenever Item is reassigned.
    /// </summary>
    private string _originKey;

    /// <summary>
    /// Never null: the Points setter turns null into an empty array.
    /// </summary>
    private PointF[] _points;

    private RenderDiagram _renderDiagram;

    #endregion Fields

    #region Constructors

    /// <summary>
    /// diagram must not be null when shape is given, since diagram.OriginalDiagram is read. Without
    /// isLayouted, the copy starts at PointF.Empty with no points. Registration uses
    /// Dictionary.Add, so a key already in the map throws.
    /// </summary>
    public RenderShape(IShape shape, RenderDiagram diagram, Dictionary<IPrimaryKey, RenderShape> shapeMap, bool isLayouted = false)
    {
      _renderDiagram = diagram;
      OriginalShape = shape;
      // A null map is replaced by a new map that holds only this copy.
      _shapeMap = shapeMap ?? new Dictionary<IPrimaryKey, RenderShape>();
      Position = PointF.Empty;
      _points = new PointF[0];
      _originKey = null;
      _attributeDisplays = new Dictionary<string, IAttributeDisplay>();

      if (shape != null)
      {
        _temporaryPrimaryKey = new RenderPrimaryKey(shape, diagram, shapeMap);
        this.Size = new SizeF(shape.Size);
        ZIndex = shape.ZIndex;
        Brush = shape.Brush;
        Pen = shape.Pen;
        _item = shape.Item;
        Type = shape.Type;

        // The == true turns a null result, meaning no original diagram or no key, into false, so
        // no links are copied.
        if (diagram.OriginalDiagram?.PrimaryKey?.Equals(shape.DiagramKey) == true)
        {
          _sourceShapes = new HashSet<IShape>(shape.GetSourceShapes());
          _targetShapes = new HashSet<IShape>(shape.GetTargetShapes());
        }
        else
        {
          _sourceShapes = new HashSet<IShape>();
          _targetShapes = new HashSet<IShape>();
        }

        HasShadow = shape.HasShadow;
        IsActive = shape.IsActive;
        IsVisible = shape.IsVisible;
        SourceArrow = shape.SourceArrow;
        TargetArrow = shape.TargetArrow;

        // Passing null requests every display. Each one is wrapped in a nested AttributeDisplay
        // that holds its own copies of the settings, so later edits change only this copy.
        foreach (IAttributeDisplay attributeDisplay in shape.GetAttributeDisplays(null))
        {
          _attributeDisplays[attributeDisplay.Type] = new AttributeDisplay(this, attributeDisplay);
        }

        // Only a layouted copy takes over the original's position and the points array it returns.
        if (isLayouted)
        {
          Position = shape.Position;
          _points = shape.Points;
        }
      }
      else
      {
        // Without an original, the copy is an active, visible, unstyled shape with ZIndex -1, an
        // empty Type and no links.
        _temporaryPrimaryKey = new RenderPrimaryKey(null, diagram, shapeMap);
        Size = SizeF.Empty;
        ZIndex = -1;
        Brush = default(BrushInfo);
        Pen = default(PenInfo);
        _item = null;
        Type = string.Empty;
        IsActive = true;
        _sourceShapes = new HashSet<IShape>();
        _targetShapes = new HashSet<IShape>();
        HasShadow = false;
        IsVisible = true;
        SourceArrow = ArrowheadInfo.Empty;
        TargetArrow = ArrowheadInfo.Empty;
      }

      // der erst hier zu set-haltende TemporaryPrimaryKey muss noch in Lookups aufgenommen werden
      _shapeMap.Add(_temporaryPrimaryKey, this);

      // The key is registered above, before the lazy entity lookup, so the lookup can already find
      // this copy in the map.
      _baseEntity = new Lazy<IEntity>(() => _renderDiagram.FindEntityShapeIsBasedOn(this));
    }

    #endregion Constructors

    #region Properties

    public IEntity BaseEntity => _baseEntity.Value;
    public BrushInfo Brush { get; set; }

    /// <summary>
    /// Gets or sets the Diagram that this Shape belongs to.
    /// </summary>
    public IDiagram Diagram
    {
      get { return _renderDiagram; }
      set
      {
        // Assignment is allowed only while the key reports IsNewCreated. A value that is not a
        // RenderDiagram becomes null through the as cast.
        if (_temporaryPrimaryKey.IsNewCreated)
        {
          _renderDiagram = value as RenderDiagram;
        }
        else
        {
          throw new InvalidOperationException();
        }
      }
    }

    public IPrimaryKey DiagramKey
    {
      get { return _renderDiagram.PrimaryKey; }
      // Read-only in practice: the key always follows the current render diagram.
      set { throw new InvalidOperationException(); }
    }

    public Fixation Fixation { get; set; }

    public string GroupedShapeItemOriginKeys
    {
      // Null when the attribute is missing or its value is not a string.
      get { return GetAttribute("application/x-attribute.shape-item-origin-keys", CultureInfo.InvariantCulture)?.Value as string; }
    }

    public bool HasShadow { get; set; }
    public bool IsActive { get; set; }

    /// <summary>
    /// The corona and structure checks all need ContextToken.Context of the render diagram to be
    /// set.
    /// </summary>
    public bool IsCoronaEdge => ShapeUtility.IsCoronaEdge(this, _renderDiagram.ContextToken.Context.Method, true);

    public bool IsCoronaObject => ShapeUtility.IsCoronaObject(this, out _, _renderDiagram.ContextToken.Context.Method, true);

    public bool IsCoronaShape => IsCoronaObject || IsCoronaEdge;

    public bool IsPersistent => false;

    public bool IsStructureBuildingShape => this.IsStructureBuilding(_renderDiagram.ContextToken.Context.Method, true);

    public bool IsTransient => true;

    public bool IsVisible { get; set; }

    public IItem Item
    {
      get
      {
        return _item;
      }

      // Only after a permitted assignment is the cached origin key cleared, so the next OriginKey
      // read rebuilds it from the new item.
      set
      {
        if (_temporaryPrimaryKey.IsNewCreated)
        {
          _item = value;
        }
        else
        {
          throw new InvalidOperationException();
        }

        _originKey = null;
      }
    }

    public IPrimaryKey ItemKey
    {
      get { return _item?.PrimaryKey; }
      set { throw new InvalidOperationException(); }
    }

    public string OriginApp
    {
      get { return "EvvitorInternal"; }
      set { throw new InvalidOperationException(); }
    }

    /// <summary>
    /// Built lazily and cached. The original shape's origin key comes first, then a key made from
    /// the item, then the temporary key's string. Example: an item with origin key K and a diagram
    /// ref count of 2 gives RenderInternKey_K_2. A blank value assigned through the setter counts
    /// as unset and is rebuilt on the next read.
    /// </summary>
    public string OriginKey
    {
      get
      {
        if (string.IsNullOrWhiteSpace(_originKey))
        {
          if (OriginalShape != null)
          {
            _originKey = OriginalShape.EnsureOriginKey().OriginKey;
          }
          else if (Item != null)
          {
            _originKey = $"RenderInternKey_{Item.EnsureOriginKey().OriginKey}_{_renderDiagram.GetItemRefCount(Item.OriginKey)}";
          }
          else
          {
            _originKey = _temporaryPrimaryKey.ToKeyString();
          }
        }

        return _originKey;
      }

      set
      {
        _originKey = value;
      }
    }

    public PenInfo Pen { get; set; }

    public PlaneTypes PlaneType { get; set; }

    public PointF[] Points
    {
      get { return _points; }
      set { _points = value ?? new PointF[0]; }
    }

    public PointF Position { get; set; }
    public IPrimaryKey PrimaryKey => _temporaryPrimaryKey;

    /// <summary>
    /// The setter ignores its value; the getter is always derived from BaseEntity, and is null when
    /// there is no base entity.
    /// </summary>
    public IEntity ReleaseVersionEntity
    {
      get
      {
        return BaseEntity?.ReleaseVersionEntity;
      }

      set
      {
      }
    }

    /// <summary>
    /// A null shape reference type falls back to the enum's default value.
    /// </summary>
    public ShapeRefType ShapeRefType => this.GetShapeRefType(_renderDiagram.ContextToken.Context.Method, true).GetValueOrDefault();
    public SizeF Size { get; set; }
    public ArrowheadInfo SourceArrow { get; set; }
    public ArrowheadInfo TargetArrow { get; set; }
    public string Type { get; set; }
    public int ZIndex { get; set; }

    IStorage IStorable.Storage
    {
      get
      {
        return _renderDiagram.Storage;
      }
    }

    internal IShape OriginalShape { get; }

    internal VirtualStorage Storage => _renderDiagram.Storage;

    private string DebuggerDisplay => $"RenderShape {Type} {OriginalShape?.GetDebuggingName(true) ?? ""}";

    #endregion Properties

    #region Methods

    /// <summary>
    /// Adds a display with default settings (left alignment, value shown as text), replacing any
    /// display of the same type.
    /// </summary>
    public IAttributeDisplay AddAttributeDisplay(string type)
    {
      IAttributeDisplay attributeDisplay = new AttributeDisplay(this, type);
      _attributeDisplays[type] = attributeDisplay;
      return attributeDisplay;
    }

    /// <summary>
    /// Custom data is unsupported here; every custom-data member throws NotSupportedException.
    /// </summary>
    public object AddOrUpdateCustomData(string key, Func<string, object> addValueFactory, Func<string, object, object> updateValueFactory) => throw new NotSupportedException();

    /// <summary>
    /// Keeps both ends in step: when the source is itself a RenderShape, this shape is also added
    /// to that shape's targets. Adding a shape that is already linked changes nothing, because the
    /// links are HashSets.
    /// </summary>
    public void AddSourceShape(IShape shape)
    {
      if (shape == null)
      {
        throw new ArgumentNullException("shape");
      }

      _sourceShapes.Add(shape);

      if (shape is RenderShape renderTargetShape)
      {
        renderTargetShape._targetShapes.Add(this);
      }
    }

    /// <summary>
    /// Mirror of AddSourceShape: a RenderShape target also gets this shape added to its sources.
    /// </summary>
    public void AddTargetShape(IShape shape)
    {
      if (shape == null)
      {
        throw new ArgumentNullException("shape");
      }

      _targetShapes.Add(shape);

      if (shape is RenderShape renderSourceShape)
      {
        renderSourceShape._sourceShapes.Add(this);
      }
    }

    /// <summary>
    /// Gets the attribute with the specified type in the specified culture.
    /// </summary>
    /// <param name="type">The type of the attribute.</param>
    /// <param name="culture">The culture info of the attribute.</param>
    /// <returns>A single attribute having the specified attribute type and culture.</returns>
    public IAttribute GetAttribute(string type, CultureInfo culture)
    {
      // A virtual attribute wins over the original's. An original that is not an IEntity
      // contributes nothing.
      return Storage?.GetVirtualAttribute(this, type, culture) ?? (OriginalShape as IEntity)?.GetAttribute(type, culture);
    }

    /// <summary>
    /// Unknown types yield null rather than throwing.
    /// </summary>
    public IAttributeDisplay GetAttributeDisplay(string type)
    {
      if (_attributeDisplays.ContainsKey(type) == false)
      {
        return null;
      }

      return _attributeDisplays[type];
    }

    /// <summary>
    /// A null type list returns every non-null display. An empty list returns nothing. Unknown
    /// types are skipped.
    /// </summary>
    public IEnumerable<IAttributeDisplay> GetAttributeDisplays(IEnumerable<string> types)
    {
      var displays = new Dictionary<string, IAttributeDisplay>();

      if (types != null)
      {
        foreach (string type in types)
        {
          if (_attributeDisplays.ContainsKey(type) && _attributeDisplays[type] != null)
          {
            displays[type] = _attributeDisplays[type];
          }
        }
      }
      else
      {
        foreach (var displayPair in _attributeDisplays)
        {
          if (displayPair.Value != null)
          {
            displays[displayPair.Key] = displayPair.Value;
          }
        }
      }

      return displays.Values;
    }

    /// <summary>
    /// Merges attributes by type and culture LCID. Virtual attributes are added second, so they
    /// replace original ones with the same pair. Example: the original has Name at 1031, and
    /// storage has Name at 1031 and 1033; the result is the two virtual entries.
    /// </summary>
    public IEnumerable<IAttribute> GetAttributes(IEnumerable<string> types, IEnumerable<CultureInfo> cultures)
    {
      var attributes = new Dictionary<string, Dictionary<int, IAttribute>>();

      if (OriginalShape != null)
      {
        foreach (var attr in OriginalShape.GetAttributes(types, cultures))
        {
          attributes.GetOrAdd(attr.Type, _ => new Dictionary<int, IAttribute>())[attr.Culture.LCID] = attr;
        }
      }

      VirtualStorage storage = Storage;

      if (storage != null)
      {
        // localeIds is null when no culture list is given.
        var localeIds = cultures?.Select(c => c.LCID).ToArray();

        foreach (var attr in storage.GetVirtualAttributes(this))
        {
          // An empty filter list lets every attribute through for that criterion.
          if ((types.IsEmpty() || attr.Type.In(types)) && (localeIds.IsEmpty() || attr.Culture.LCID.In(localeIds)))
          {
            attributes.GetOrAdd(attr.Type, _ => new Dictionary<int, IAttribute>())[attr.Culture.LCID] = attr;
          }
        }
      }

      return attributes.Values.SelectMany(d => d.Values);
    }

    public object GetCustomData(string key) => throw new NotSupportedException();

    public object GetDisplayAttributeValue(string type, CultureInfo culture, Role role)
    {
      return GetDisplayAttributeValue(type, culture, role, out _);
    }

    public object GetDisplayAttributeValue(string type, CultureInfo culture, Role role, out IEntity attributeEntity)
    {
      // Takes the item-based path when the storage reached through the chain of originals equals
      // the context storage. The == true sends a null on either side to the shape's own attributes
      // further down.
      bool isOriginKeyFromItem = this.GetOriginStorage()?.Equals(_renderDiagram.ContextToken?.Context?.Storage) == true;

      if (isOriginKeyFromItem)
      {
        var iconCreatedByShape = _renderDiagram.FindEntityShapeIsBasedOn(this);
        attributeEntity = iconCreatedByShape;

        // For attribute types the method does not know, the search uses the requested culture
        // directly.
        if (_renderDiagram.ContextToken.Context.Method.TryGetAttributeType(type, out IAttributeType attributeType) == false)
        {
          return this.FindAttributeValue(type, culture, role, _renderDiagram.ContextToken.Context, _renderDiagram.ContextToken.User, out attributeEntity);
        }

        // Invariant-culture types are read with InvariantCulture. For image types whose calculated
        // value provider is a ComparisonImageData, the value is computed against this render copy
        // instead.
        if (attributeType.IsInvariantCulture)
        {
          if (attributeType.DataType == AttributeDataType.Image)
          {
            IAttributeValueProvider provider = (iconCreatedByShape?.GetAttribute(type, attributeType.IsInvariantCulture ? CultureInfo.InvariantCulture : culture) as Framework.FrameworkServices.Storage.ApplicationLayer.CalculatedAttribute)?.GetValueProvider();
            if (provider is ComparisonImageData)
            {
              return provider.GetValue(_renderDiagram.ContextToken.Context, this, attributeType.IsInvariantCulture ? CultureInfo.InvariantCulture : culture, type);
            }
          }

          // Fallback chain: the based-on entity's display value, then a search in the requested
          // culture, then a search in the context's default data culture. Each search overwrites
          // attributeEntity. This branch returns without ParseModelAttribute.
          return iconCreatedByShape?.GetAttributeValueForDisplay(attributeType.Key, CultureInfo.InvariantCulture, _renderDiagram.ContextToken?.Context.DefaultDataCulture, false)

            // check if this is a aggregationAtt and not calculated acrosslevels
            ?? this.FindAttributeValue(type, culture, role, _renderDiagram.ContextToken.Context, _renderDiagram.ContextToken.User, out attributeEntity)

            // check if this is a aggregationAtt and is calculated acrosslevels, but has other culture settings as in the shape itself
            ?? this.FindAttributeValue(type, _renderDiagram.ContextToken.Context.DefaultDataCulture, role, _renderDiagram.ContextToken.Context, _renderDiagram.ContextToken.User, out attributeEntity);
        }

        // Culture-specific types use the same three-step chain, and the result then passes through
        // ParseModelAttribute.
        object value = iconCreatedByShape?.GetAttributeValueForDisplay(type, culture, _renderDiagram.ContextToken?.Context.DefaultDataCulture)

          // check if this is a aggregationAtt and not calculated acrosslevels
          ?? this.FindAttributeValue(type, culture, role, _renderDiagram.ContextToken.Context, _renderDiagram.ContextToken.User, out attributeEntity)

          // check if this is a aggregationAtt and is calculated acrosslevels, but has other culture settings as in the shape itself
          ?? this.FindAttributeValue(type, _renderDiagram.ContextToken.Context.DefaultDataCulture, role, _renderDiagram.ContextToken.Context, _renderDiagram.ContextToken.User, out attributeEntity);

        if (value != null)
        {
          // The value is formatted to text first, so any non-string value reaches the parser as a
          // string.
          return ParseModelAttribute(string.Format("{0}", value), type, culture, ref attributeEntity);
        }

        return null;
      }

      // For shapes that are not item-based, this shape's own attribute wins and the item's is the
      // fallback when there is an item.
      IAttribute attribute = GetAttribute(type, culture);
      // attributeEntity names whichever source answered: this shape first, then the item.
      attributeEntity = this;
      if (attribute != null)
      {
        return ParseModelAttribute(string.Format("{0}", attribute.Value), type, culture, ref attributeEntity);
      }

      attribute = Item?.GetAttribute(type, culture);
      attributeEntity = Item;
      // When neither this shape nor the item has the attribute, string.Format yields an empty
      // string, which the parser returns unchanged. This path therefore gives an empty string, not
      // null.
      return ParseModelAttribute(string.Format("{0}", attribute?.Value), type, culture, ref attributeEntity);
    }

    public object GetOrAddCustomData(string key, Func<string, object> valueFactory) => throw new NotSupportedException();

    /// <summary>
    /// Walks down nested render copies until it reaches a shape that is not a copy. Each step takes
    /// the original's storage or, when there is no original, the item's storage. Example: a copy of
    /// a copy of a stored shape returns that shape's storage; a copy without an original returns
    /// its item's storage, or null.
    /// </summary>
    public IStorage GetOriginStorage()
    {
      IStorage origin = Storage;
      IShape shape = this;

      while (shape is RenderShape renderShape)
      {
        origin = renderShape.OriginalShape?.Storage ?? renderShape.Item?.Storage;
        shape = renderShape.OriginalShape;
      }

      return origin;
    }

    public IEnumerable<IShape> GetSourceShapes()
    {
      // Stored links are translated through the shared map; links whose key is not in it are left
      // out.
      return _sourceShapes.Where(s => _shapeMap.ContainsKey(s.PrimaryKey)).Select(s => _shapeMap[s.PrimaryKey]);
    }

    public IEnumerable<IShape> GetSourceShapes(params string[] shapeTypes)
    {
      // A null or empty type list applies no filter.
      return GetSourceShapes().Where(s => shapeTypes == null || shapeTypes.Length == 0 || s.Type.In(shapeTypes)).AsReadOnly();
    }

    public IEnumerable<IShape> GetTargetShapes(params string[] shapeTypes)
    {
      return GetTargetShapes().Where(s => shapeTypes == null || shapeTypes.Length == 0 || s.Type.In(shapeTypes)).AsReadOnly();
    }

    public IEnumerable<IShape> GetTargetShapes()
    {
      return _targetShapes.Where(s => _shapeMap.ContainsKey(s.PrimaryKey)).Select(s => _shapeMap[s.PrimaryKey]);
    }

    public void RemoveCustomData(string key) => throw new NotSupportedException();

    /// <summary>
    /// Always returns true, even when the shape was not linked. The reverse entry is removed from a
    /// RenderShape neighbour as well.
    /// </summary>
    public bool RemoveSourceShape(IShape shape)
    {
      _sourceShapes.Remove(shape);

      if (shape is RenderShape renderTargetShape)
      {
        renderTargetShape._targetShapes.Remove(this);
      }

      return true;
    }

    public bool RemoveTargetShape(IShape shape)
    {
      _targetShapes.Remove(shape);

      if (shape is RenderShape renderSourceShape)
      {
        renderSourceShape._sourceShapes.Remove(this);
      }

      return true;
    }

    /// <summary>
    /// Clears only this copy's sets; entries that point back here from neighbours remain.
    /// </summary>
    internal void ClearSourcesAndTargets()
    {
      _sourceShapes.Clear();
      _targetShapes.Clear();
    }

    /// <summary>
    /// Order matters: an interface shape gets Released even when it is also structure building.
    /// Structure-building shapes get Exclude, and all others get DetectFromRole.
    /// </summary>
    internal static LastVersionStrategy VersionStrategy(IShape shape)
    {
      if (shape.IsInterfaceShape())
      {
        return LastVersionStrategy.Released;
      }

      return shape.IsStructureBuilding(null, false)
        ? LastVersionStrategy.Exclude
        : LastVersionStrategy.DetectFromRole;
    }

    /// <summary>
    /// Only AT_MODEL_AT is rewritten. Its value names another attribute type, whose value is read
    /// from the diagram. Example: the value X returns the diagram's X attribute. Blank values and
    /// all other types pass through unchanged.
    /// </summary>
    private string ParseModelAttribute(string attributeValue, string attributeType, CultureInfo culture, ref IEntity attributeEntity)
    {
      if (string.IsNullOrWhiteSpace(attributeValue) == false)
      {
        // Wenn ein ModelNameAT gefunden wurde, dann soll der Wert angezeigt werden,
        // der am Model unter diesem ModelNameAT hinterlegt ist - was man in diesem
        // Schritt von dem Parsen von dem AT_MODEL_AT im ModelNameAT ableiten kann
        if (attributeType == "AT_MODEL_AT")
        {
          // Without a diagram, the raw attribute-type name is returned.
          if (Diagram == null)
          {
            return attributeValue;
          }

          attributeType = attributeValue;
          attributeValue = Diagram.GetAttributeValue<string>(attributeType, culture);
          if (attributeValue == null)
          {
            CultureInfo dataCulture = ExternalServices.GetDataCulture();
            // The retry with the data culture happens only for invariant requests, and only when
            // the data culture differs. In any other case a missing diagram value stays null, and
            // attributeEntity is left unchanged.
            if (!culture.Equals(dataCulture) && culture.Equals(CultureInfo.InvariantCulture))
            {
              attributeValue = Diagram.GetAttributeValue<string>(attributeType, dataCulture);
              attributeEntity = Diagram;
            }
          }
        }
      }

      return attributeValue;
    }

    #endregion Methods

    #region Nested Types

    /// <summary>
    /// In-memory display that belongs to one render shape; its storage and shape key come from that
    /// owner, and its PrimaryKey throws.
    /// </summary>
    private class AttributeDisplay : IAttributeDisplay2
    {
      private readonly RenderShape _shape;

      public AttributeDisplay(RenderShape shape, string type)
      {
        _shape = shape;
        Type = type;
        Port = AttributeDisplayPort.None;
        OrderNum = 0;
        Alignment = AttributeDisplayAlignment.Left;
        DisplayFlags = AttributeDisplayFlags.ValueAsText;
        FontStyleKey = null;
        Offset = PointF.Empty;
        Rotation = 0f;
        Size = SizeF.Empty;
      }

      /// <summary>
      /// Copies every setting from ad. Rotation and Size are taken only from an IAttributeDisplay2;
      /// otherwise they stay zero and empty.
      /// </summary>
      public AttributeDisplay(RenderShape shape, IAttributeDisplay ad)
      {
        _shape = shape;
        Type = ad.Type;
        Port = ad.Port;
        OrderNum = ad.OrderNum;
        Alignment = ad.Alignment;
        DisplayFlags = ad.DisplayFlags;
        FontStyleKey = ad.FontStyleKey;
        Offset = ad.Offset;
        if (ad is IAttributeDisplay2 attributeDisplay2)
        {
          Rotation = attributeDisplay2.Rotation;
          Size = attributeDisplay2.Size;
        }
        else
        {
          Rotation = 0f;
          Size = SizeF.Empty;
        }
      }

      public AttributeDisplayAlignment Alignment { get; set; }

      public AttributeDisplayFlags DisplayFlags { get; set; }

      public IFontStyle FontStyle
      {
        // Only the key is stored, and the style is loaded again on each read. A loaded object that
        // is not an IFontStyle gives null.
        get { return FontStyleKey?.Load() as IFontStyle; }
        set { FontStyleKey = value?.PrimaryKey; }
      }

      public IPrimaryKey FontStyleKey { get; set; }

      public bool IsPersistent => false;

      public bool IsTransient => true;

      public PointF Offset { get; set; }

      public int OrderNum { get; set; }

      public AttributeDisplayPort Port { get; set; }

      public IPrimaryKey PrimaryKey => throw new NotSupportedException();

      public float Rotation { get; set; }

      public IShape Shape => _shape;

      public IPrimaryKey ShapeKey => _shape.PrimaryKey;

      public SizeF Size { get; set; }

      public IStorage Storage => _shape.Storage;

      public string Type { get; }
    }

    #endregion Nested Types
  }
}
