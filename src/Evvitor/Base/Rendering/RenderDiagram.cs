/*
 * Wraps a source diagram, or an item when there is none, as a transient in-memory diagram whose
 * shapes are RenderShape wrappers kept in one map keyed by the source shapes' primary keys. The
 * constructor resolves a context token and then fills that map by passing each source shape
 * through GetOrCreateRenderShape. That method filters shapes with IgnoreInRendering and, for
 * structure-building shapes on an unlayouted diagram, builds the corona connections of the
 * entity's association diagram. Attributes come from the source, with VirtualStorage's virtual
 * attributes merged over them. Once the diagram is layouted, UpdateIsActiveStatus deactivates
 * shapes whose root path the token cannot access.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Rendering
{
	/// <summary>
	/// Represents a fully connected diagram model for 3rd party applications or layout engines.
	/// </summary>
	public class RenderDiagram : IDiagramLayoutControlling, IDiagram, IEntity, IStorable
	{
		/// <summary>
		/// A shape whose invariant-culture value for this attribute is true is dropped in
		/// IgnoreInRendering before the predicate or filter is consulted.
		/// </summary>
		private const string IGNORE_RENDERING_ATTRIBUTE = "ATX_IGNORE_IN_RENDERING";
		/// <summary>
		/// Fixed origin keys given to the transient note item and note shape in AddDiagramNote.
		/// </summary>
		private const string NOTE_ITEM_ORIGIN_KEY = "CBFAD1E7-30E4-4C48-90FD-677F15C71AFA";
		private const string NOTE_SHAPE_ORIGIN_KEY = "004DAC97-5B6C-4FCE-8A76-0CB65FB404B8";

		// Fields for the filter-based, back-wards compatible "rendering candidate predicate" :
		private readonly Func<IShape, bool> _filter;

		/// <summary>
		/// When true, FillShapeMap skips AddDiagramNote.
		/// </summary>
		private readonly bool _ignoreDiagramNote;

		/// <summary>
		/// Per-origin-key counters served by GetItemRefCount.
		/// </summary>
		private readonly ConcurrentDictionary<string, int> _itemRefCounts = new ConcurrentDictionary<string, int>();

		/// <summary>
		/// While false, IgnoreInRendering checks corona shapes and GetOrCreateRenderShape expands
		/// association diagrams. While true, those steps are skipped and UpdateIsActiveStatus runs.
		/// </summary>
		private bool _isLayouted;

		private readonly IMethod _method;

		/// <summary>
		/// Consulted first by IgnoreInRendering: Hide or Show decides outright, and any other value
		/// falls through to _filter and the corona checks.
		/// </summary>
		private readonly Func<IShape, LayoutingHelper.RenderShapePredicate> _renderShapePredicate;

		private Color _backColor;

		private SizeF _curvatureSize;

		/// <summary>
		/// Keyed by the original shape's primary key. The same instance is handed to every
		/// RenderShape, to VirtualStorage and to the fallback primary key, so all of them share it.
		/// GetUpdatedShapes clears and refills it.
		/// </summary>
		private Dictionary<IPrimaryKey, RenderShape> _shapeMap;

		/// <summary>
		/// Accepts a diagram or an item as entity. The predicate, the filter and ContextToken must
		/// all be set before FillShapeMap, because IgnoreInRendering and FindEntityShapeIsBasedOn
		/// read them.
		/// </summary>
		public RenderDiagram(IEntity entity, IMethod method, string diagramType, ContextToken contextToken, Func<IShape, LayoutingHelper.RenderShapePredicate> renderShapePredicate = null, Func<IShape, bool> filter = null, bool isLayouted = false, bool ignoreDiagramNote = false)
		{
			OriginalDiagram = entity as IDiagram;
			BaseItem = entity as IItem;
			Type = diagramType;
			_isLayouted = isLayouted;
			_method = method;
			_ignoreDiagramNote = ignoreDiagramNote;

			if (OriginalDiagram != null)
			{
				// Wrapping another RenderDiagram takes over its base item, since "entity as IItem"
				// is null for a diagram.
				if (OriginalDiagram is RenderDiagram renderDiagram)
				{
					BaseItem = renderDiagram.BaseItem;
				}
				_curvatureSize = OriginalDiagram.CurvatureSize;
				DisplayFlags = OriginalDiagram.DisplayFlags;
				
			}
			else
			{
				_curvatureSize = SizeF.Empty;
				DisplayFlags = DiagramDisplayFlags.None;
			}
			_backColor = Color.Empty;

			_shapeMap = new Dictionary<IPrimaryKey, RenderShape>();

			// The RenderPrimaryKey over the shared map is only the fallback used when the original
			// diagram's key cannot be taken.
			PrimaryKey = CommonUtility.TryGet(OriginalDiagram, d => d.PrimaryKey, new RenderPrimaryKey(null, this, _shapeMap));

			Storage = new VirtualStorage(this, _shapeMap);

			if (contextToken != null)
			{
				ContextToken = ContextToken.CreateDiagramViewContextToken(contextToken);
			}
			else
			{
				// Without a given token, one is built from the current context: the role defaults
				// to Editor, the facet comes from the context rules for the entity, and the first
				// facet view is used.
				var contextService = ServiceLocator.Current.GetService<IContextService>();
				var context = contextService?.Current;
				var facet = context?.Rules.DetermineFacet(entity);
				ContextToken = ContextToken.CreateDiagramViewContextToken(context, contextService?.CurrentRole ?? Role.Editor, context.Storage.CurrentUserEntity, facet, facet?.Type?.FacetViews.Values.FirstOrDefault());
			}

			_renderShapePredicate = renderShapePredicate;
			_filter = filter;

			// Runs after all fields above are assigned; the active-status pass below needs the
			// filled map.
			FillShapeMap();

			if (_isLayouted)
			{
				UpdateIsActiveStatus();
			}
		}

		/// <summary>
		/// Gets or sets the background colour of the diagram.
		/// </summary>
		public Color BackColor
		{
			get { return _backColor; }
			set { _backColor = value; }
		}

		/// <summary>
		/// Gets the item the diagram is based upon. May be <c>null</c> in case the diagram is based on an item and this method is decoupled from an actual paper diagram renderer.
		/// </summary>
		public IItem BaseItem { get; private set; }

		public ContextToken ContextToken { get; }

		/// <summary>
		/// Gets or sets the size used to calculate the corners of this diagram.
		/// </summary>
		public SizeF CurvatureSize
		{
			get { return _curvatureSize; }
			set { _curvatureSize = value; }
		}

		public DiagramDisplayFlags DisplayFlags { get; set; }

		public bool IsLayouted
		{
			get { return _isLayouted; }
			// Setting true re-runs the access check; setting false does not reactivate shapes that
			// were turned off.
			set
			{
				_isLayouted = value;
				if (_isLayouted)
				{
					UpdateIsActiveStatus();
				}
			}
		}

		public bool IsPersistent
		{
			get { return false; }
		}

		public bool IsTransient
		{
			get { return true; }
		}

		public IDiagram OriginalDiagram
		{
			get; private set;
		}

		public string OriginApp
		{
			get { return "EvvitorInternal"; }
			set { throw new InvalidOperationException(); }
		}

		public string OriginKey
		{
			get
			{
				// The key is derived: the original diagram's key, otherwise the base item's key
				// with a prefix (item key "A1" gives "VirtualDiagram_of_A1"), otherwise an empty
				// string.
				if (OriginalDiagram != null)
				{
					return OriginalDiagram.EnsureOriginKey().OriginKey;
				}
				if (BaseItem != null)
				{
					return "VirtualDiagram_of_" + BaseItem.OriginKey;
				}
				return "";
			}
			set { throw new InvalidOperationException(); }
		}

		public IFolder Parent
		{
			get { throw new InvalidOperationException(); }
			set { throw new InvalidOperationException(); }
		}

		public IPrimaryKey ParentKey
		{
			get { throw new InvalidOperationException(); }
			set { throw new InvalidOperationException(); }
		}

		public IPrimaryKey PrimaryKey { get; }

		public IEntity ReleaseVersionEntity
		{
			get { return OriginalDiagram?.ReleaseVersionEntity; }
			set { }
		}

		public string Type { get; set; }

		IStorage IStorable.Storage
		{
			get { return Storage; }
		}

		internal VirtualStorage Storage { get; }

		public void AddLinkedItem(IItem item)
		{
			throw new InvalidOperationException();
		}

		public object AddOrUpdateCustomData(string key, Func<string, object> addValueFactory, Func<string, object, object> updateValueFactory)
		{
			throw new NotSupportedException();
		}

		public IAttribute GetAttribute(string type, CultureInfo culture)
		{
			// Virtual attributes take precedence, then the original diagram, then the base item.
			var virtualAttri = Storage.GetVirtualAttribute(this, type, culture);
			if (virtualAttri != null)
				return virtualAttri;

			if (OriginalDiagram != null)
			{
				return OriginalDiagram.GetAttribute(type, culture);
			}
			if (BaseItem != null)
			{
				return BaseItem.GetAttribute(type, culture);
			}
			return null;
		}

		/// <summary>
		/// Source attributes are collected first and virtual attributes afterwards, keyed by type
		/// and culture LCID. A virtual attribute with the same type and culture therefore replaces
		/// the source value.
		/// </summary>
		public IEnumerable<IAttribute> GetAttributes(IEnumerable<string> types, IEnumerable<CultureInfo> cultures)
		{
			var attributes = new Dictionary<string, Dictionary<int, IAttribute>>();
			Action<IAttribute> addAttribute = attr =>
			{
				if (!attributes.ContainsKey(attr.Type))
				{
					attributes.Add(attr.Type, new Dictionary<int, IAttribute>());
				}
				if (!attributes[attr.Type].ContainsKey(attr.Culture.LCID))
				{
					attributes[attr.Type].Add(attr.Culture.LCID, attr);
				}
				else
				{
					attributes[attr.Type][attr.Culture.LCID] = attr;
				}
			};

			if (OriginalDiagram != null)
			{
				foreach (var attr in OriginalDiagram.GetAttributes(types, cultures))
				{
					addAttribute(attr);
				}
			}
			else if (BaseItem != null)
			{
				foreach (var attr in BaseItem.GetAttributes(types, cultures))
				{
					addAttribute(attr);
				}
			}

			// Virtual attributes come back unfiltered, so the requested types and cultures are
			// applied here. A null or empty list means no restriction; for example, types {"A"}
			// with cultures null keeps only virtual attributes of type "A".
			var lcids = cultures?.Select(c => c.LCID).ToArray();

			Predicate<IAttribute> filter = _ => true;

			if (types?.IsNotEmpty() == true && lcids?.Length > 0)
			{
				filter = a => types.Contains(a.Type) && lcids.Contains(a.Culture.LCID);
			}
			else if (lcids?.Length > 0 && (types == null || !types.IsNotEmpty()))
			{
				filter = a => lcids.Contains(a.Culture.LCID);
			}
			else if (types?.IsNotEmpty() == true && (lcids == null || lcids.Length == 0))
			{
				filter = a => types.Contains(a.Type);
			}

			foreach (var attr in Storage.GetVirtualAttributes(this))
			{
				if (filter(attr))
				{
					addAttribute(attr);
				}
			}

			return attributes.Values.SelectMany(d => d.Values);
		}

		public object GetCustomData(string key)
		{
			throw new NotSupportedException();
		}

		public IEnumerable<ILane> GetLanes()
		{
			if (OriginalDiagram != null)
			{
				return OriginalDiagram.GetLanes();
			}
			return Enumerable.Empty<ILane>();
		}

		public IEnumerable<IItem> GetLinkedItems(params string[] itemTypes)
		{
			// A null or empty type list returns every linked item.
			return GetLinkedItems().Where(i => itemTypes == null || itemTypes.Length == 0 || i.Type.In(itemTypes));
		}

		public IEnumerable<IItem> GetLinkedItems()
		{
			if (OriginalDiagram != null)
			{
				return OriginalDiagram.GetLinkedItems();
			}
			// Without an original diagram the base item stands in as the only linked item.
			return BaseItem.YieldThis();
		}

		public object GetOrAddCustomData(string key, Func<string, object> valueFactory)
		{
			throw new NotSupportedException();
		}

		public IEnumerable<RenderShape> GetRenderShapes()
		{
			return _shapeMap.Values;
		}

		public IEnumerable<RenderShape> GetShapes()
		{
			return _shapeMap.Values;
		}

		/// <summary>
		/// Shapes follow the original diagram's order, sorted with DiagramShapesSorter using the
		/// method's persistent-layout flag. Map entries with no counterpart among the original
		/// shapes are appended afterwards in map order. Without an original diagram the list is
		/// empty.
		/// </summary>
		public List<IShape> GetSortedShapes()
		{
			var shapes = new List<IShape>();

			if (OriginalDiagram != null)
			{
				var processedShapes = new HashSet<IPrimaryKey>();
				var sorter = new DiagramShapesSorter(OriginalDiagram, true, _method.HasPersistentLayout(OriginalDiagram));

				var originalShapes = new List<IShape>(OriginalDiagram.GetShapes());
				originalShapes.Sort(sorter);

				foreach (var originalShape in originalShapes)
				{
					if (_shapeMap.ContainsKey(originalShape.PrimaryKey))
					{
						var renderShape = _shapeMap[originalShape.PrimaryKey];
						shapes.Add(renderShape);
						processedShapes.Add(renderShape.PrimaryKey);
					}
				}

				foreach (var pair in _shapeMap)
				{
					if (!processedShapes.Contains(pair.Key))
					{
						shapes.Add(pair.Value);
					}
				}
			}

			return shapes;
		}

		/// <summary>
		/// Discards all current render shapes and rebuilds the map with the given filter; the
		/// diagram note is re-added unless it is ignored.
		/// </summary>
		public IEnumerable<RenderShape> GetUpdatedShapes(Func<IShape, bool> filter)
		{
			_shapeMap.Clear();
			FillShapeMap(filter);

			return _shapeMap.Values;
		}

		IEnumerable<IShape> IDiagram.GetShapes(params string[] shapeTypes)
		{
			return GetShapes().Where(s => shapeTypes == null || shapeTypes.Length == 0 || s.Type.In(shapeTypes));
		}

		IEnumerable<IShape> IDiagram.GetShapes()
		{
			return _shapeMap.Values;
		}

		public void RemoveCustomData(string key)
		{
			throw new NotSupportedException();
		}

		public bool RemoveLinkedItem(IItem item)
		{
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Resolves the entity behind a shape for this context. It returns null when the shape's
		/// origin storage differs from the context storage. It then unwraps RenderItem layers, maps
		/// the result to the primary mapped entity of its element type, and for version-supporting
		/// release cycle types swaps a non-version entity for the last version visible to the
		/// token's role and user.
		/// </summary>
		internal IEntity FindEntityShapeIsBasedOn(IShape shape)
		{
			if (shape == null)
			{
				return null;
			}

			// Avoid interaction between virtual or render shapes and entities of other apps, often ApplicationLayerStorage
			var storage = (shape as IStorable)?.Storage ?? shape.Item?.Storage;
			var shapeOriginStorage = storage;
			if (shape is RenderShape renderShape)
			{
				shapeOriginStorage = renderShape.GetOriginStorage();
			}

			IEntity entity = shape.Item;

			// Without a context the shape's item is returned as is, without the storage
			// comparison.
			if (ContextToken == null || ContextToken.Context == null)
			{
				return entity;
			}

			if (shapeOriginStorage == null || !shapeOriginStorage.Equals(ContextToken.Context.Storage))
			{
				return null;
			}

			// Follows BaseEntity through nested RenderItems until a non-render entity is reached.
			while (entity is RenderItem && entity != shape)
			{
				entity = ((RenderItem)entity).BaseEntity;
			}

			// When the context has no rule set, the one from the entity storage's application
			// layer storage is used.
			var ruleSet = ContextToken.Context.RuleSet ?? entity?.Storage.GetFromApplicationLayerStorage<RuleSet>(als => als.Context.RuleSet);
			var elementType = ruleSet?.GetElementType(entity);

			if (elementType == null)
			{
				return entity;
			}

			entity = elementType.GetPrimaryMappedEntity(entity);

			var behaviour = ContextToken.Context.Behaviours.ReleaseBehaviour;
			if (behaviour != null)
			{
				var rcet = behaviour.GetReleaseCycleElementType(entity);
				if(rcet?.SupportsVersions == true)
				{
					if (!rcet.IsVersionEntity(entity))
					{
						entity = behaviour.GetLastVersionEntity(entity, ContextToken.Role, ContextToken.User, RenderShape.VersionStrategy(shape), true);
					}
				}
			}
			return entity;
		}

		internal int GetItemRefCount(string originKey)
		{
			// The first call for a key stores and returns 0; each later call for that key returns
			// one more (0, 1, 2, …).
			return _itemRefCounts.AddOrUpdate(originKey, 0, (k, v) => v + 1);
		}

		/// <summary>
		/// Returns the cached render shape when the key is already mapped. It returns null for
		/// ignored shapes and for connections touching an ignored shape. For structure-building
		/// shapes on an unlayouted diagram it also builds render shapes for the corona of the
		/// entity's association diagram.
		/// </summary>
		internal RenderShape GetOrCreateRenderShape(IShape shape)
		{
			if (shape == null)
			{
				return null;
			}
			if (_shapeMap.ContainsKey(shape.PrimaryKey))
			{
				return _shapeMap[shape.PrimaryKey];
			}

			if (IgnoreInRendering(shape, false))
			{
				return null;
			}

			// Check if association is in collapsed corona -> no rendering needed
			if (shape.Item?.Kind.Equals(ItemKind.CXN) == true)
			{
				var connectedShapes = shape.GetSourceShapes().Union(shape.GetTargetShapes());
				// DistinctBy on origin key checks each connected shape once, even when it is both
				// source and target.
				if (connectedShapes.DistinctBy(s => s.OriginKey).Any(s => IgnoreInRendering(s, false)))
				{
					return null;
				}
			}

			var renderShape = new RenderShape(shape, this, _shapeMap, _isLayouted);

			// Layouted diagrams and non-structure-building shapes get no association expansion.
			if (_isLayouted || !shape.IsStructureBuilding())
			{
				return renderShape;
			}

			var entity = renderShape.BaseEntity;
			if (entity == null)
			{
				return renderShape;
			}
			if (shape.IsInterfaceShape())
			{
				//in case that we don't need interfaces that are not released (try to avoid this!)
				//it's normal that we might try to render a enterface that in not released
				if (ContextToken?.Context?.Behaviours?.ReleaseBehaviour?.IsInStateCategoryReleased(entity) == false)
				{
					if (ContextToken?.Role == Role.Viewer)
					{
						//we need just plain Interfaces in that case - 526834 - Primary Mapping
						entity = ContextToken?.Context?.Behaviours?.ReleaseBehaviour?.GetLatestReleasedVersionEntity(entity, ContextToken?.Role ?? Role.Viewer, ContextToken?.User);
						if (entity == null)
							return renderShape;
					}
				}
			}

			entity.TryGetOrCreateAssociationDiagram(out var associationDiagram);
			// Skips expansion when there is no association diagram or when it is the diagram being
			// rendered, which would otherwise be expanded into itself.
			if (associationDiagram == null || associationDiagram.PrimaryKey.Equals(OriginalDiagram.PrimaryKey))
			{
				return renderShape;
			}

			// The association diagram's center maps to the render shape being built, so corona
			// edges attach to it. Every other endpoint is created once and reused across edges.
			var adShapeMap = new Dictionary<IPrimaryKey, RenderShape>();

			// Set dependency shape
			var center = associationDiagram.GetCenterShape();
			if (center != null)
			{
				adShapeMap.Add(center.PrimaryKey, renderShape);
			}

			// Retrieve corona
			foreach (var corona in
				associationDiagram.GetShapes().Where(s => s.Item?.Kind.Equals(ItemKind.CXN) == true))
			{
				// Passing true skips the corona-center lookup in IgnoreInRendering, which would
				// call back into GetOrCreateRenderShape.
				if (IgnoreInRendering(corona, true))
				{
					continue;
				}
				var connectedShapes = corona.GetSourceShapes().Union(corona.GetTargetShapes());
				if (connectedShapes.DistinctBy(s => s.OriginKey).Any(s => IgnoreInRendering(s, true)))
				{
					continue;
				}

				var renderCorona = new RenderShape(corona, this, _shapeMap, _isLayouted);

				var sourceShapes = corona.GetSourceShapes();
				var targetShapes = corona.GetTargetShapes();

				foreach (var shape2 in sourceShapes)
				{
					RenderShape shape2Rs;
					if (!adShapeMap.ContainsKey(shape2.PrimaryKey))
					{
						shape2Rs = new RenderShape(shape2, this, _shapeMap, _isLayouted);
						adShapeMap.Add(shape2.PrimaryKey, shape2Rs);
					}
					else
					{
						shape2Rs = adShapeMap[shape2.PrimaryKey];
					}
					renderCorona.AddSourceShape(shape2Rs);
				}

				foreach (var shape2 in targetShapes)
				{
					RenderShape shape2Rs;
					if (!adShapeMap.ContainsKey(shape2.PrimaryKey))
					{
						shape2Rs = new RenderShape(shape2, this, _shapeMap, _isLayouted);
						adShapeMap.Add(shape2.PrimaryKey, shape2Rs);
					}
					else
					{
						shape2Rs = adShapeMap[shape2.PrimaryKey];
					}
					renderCorona.AddTargetShape(shape2Rs);
				}
			}

			return renderShape;
		}

		internal IEnumerable<RenderShape> GetShapes(string shapeType)
		{
			return GetShapes().Where(s => s.Type == shapeType);
		}

		/// <summary>
		/// Reads the note attribute per culture. A note shape is created only when some culture
		/// holds non-blank text and the map has no STX_DIAGRAM_NOTE shape. Its size falls back to
		/// 100×100 when the method defines no such shape type. ZIndex is Int32.MaxValue &gt;&gt; 2
		/// = 536870911, and the note item's AT_DESC is null for cultures without a note.
		/// </summary>
		private void AddDiagramNote()
		{
			var entity = (IEntity) OriginalDiagram ?? BaseItem;

			var notes = entity
				.GetAttributes("ATX_DIAGRAM_NOTE".YieldThis())
				.ToDictionary(a => a.Culture, a => (object) a.Value);
			if (notes.Any(a => !string.IsNullOrWhiteSpace(a.Value as string)) && !GetShapes().Any(s => s.Type == "STX_DIAGRAM_NOTE"))
			{
				var noteShape = (RenderShape) Storage.CreateTransientShape();
				noteShape.Type = "STX_DIAGRAM_NOTE";
				if (!_method.ShapeTypes.ContainsKey("STX_DIAGRAM_NOTE"))
				{
					noteShape.Size = new SizeF(100, 100);
				}
				else
				{
					noteShape.Size = new SizeF(_method.ShapeTypes["STX_DIAGRAM_NOTE"].DefaultSize);
				}
				noteShape.ZIndex = Int32.MaxValue >> 2;
				noteShape.OriginKey = NOTE_SHAPE_ORIGIN_KEY;
				noteShape.Diagram = this;
				noteShape.IsActive = false;

				var item = Storage.CreateTransientItem(ItemKind.TXT);
				noteShape.Item = item;
				item.Type = "OTX_DIAGRAM_NOTE";
				item.OriginKey = NOTE_ITEM_ORIGIN_KEY;
				item.SetAttributeValue("AT_DESC", c => notes.ContainsKey(c) ? notes[c] : null);
			}
		}

		private void FillShapeMap(Func<IShape, bool> filter = null)
		{
			// With no original diagram the map stays empty and no note is added, even for
			// item-based diagrams.
			if (OriginalDiagram == null)
				return;

			var shapes = OriginalDiagram.GetShapes();
			if (filter != null)
				shapes = shapes.Where(filter);

			foreach (var s in shapes)
			{
				GetOrCreateRenderShape(s);
			}

			if (!_ignoreDiagramNote)
			{
				// Add note if needed
				AddDiagramNote();
			}
		}

		/// <summary>
		/// The checks run in order: null, then the ignore attribute, then the predicate. A set
		/// filter then decides alone. Otherwise, on an unlayouted diagram, a corona shape is kept
		/// only when its corona object resolves to an entity in this context. Unless the call comes
		/// from an association diagram, its corona center must also yield a render shape with a
		/// base entity.
		/// </summary>
		private bool IgnoreInRendering(IShape shape, bool fromAssociationDiagram)
		{
			if (shape == null)
			{
				return true;
			}

			if (shape.GetAttributeValue(IGNORE_RENDERING_ATTRIBUTE, false, CultureInfo.InvariantCulture))
			{
				return true;
			}

			if (_renderShapePredicate != null)
			{
				var retVal = _renderShapePredicate(shape);
				if (retVal == LayoutingHelper.RenderShapePredicate.Hide)
				{
					return true;
				}

				if (retVal == LayoutingHelper.RenderShapePredicate.Show)
				{
					return false;
				}
			}

			if (_filter != null)
			{
				return !_filter(shape);
			}
			else if (!_isLayouted && shape.IsCoronaShape())
			{
				var coronaShape = shape;
				if (shape.IsCoronaEdge())
				{
					// For a corona edge, the first connected shape that is a corona object is
					// checked instead.
					coronaShape = shape.GetSourceShapes().Union(shape.GetTargetShapes()).FirstOrDefault(s => s.IsCoronaObject());
				}

				if (coronaShape == null)
				{
					return true;
				}

				// Try to find connected item of the corona shape
				var entityShapeIsBasedOn = FindEntityShapeIsBasedOn(coronaShape);
				if (entityShapeIsBasedOn == null)
				{
					return true;
				}

				if (!fromAssociationDiagram)
				{
					var acs = shape.GetCenterOfCorona();
					if (acs == null)
					{
						return true;
					}
					// This call may build the center's render shape, and with it its association
					// expansion.
					var renderShape = GetOrCreateRenderShape(acs);
					if (renderShape?.BaseEntity == null)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Only active, visible, non-connection shapes are checked. A shape without a data-source
		/// proxy stays active. Otherwise any inaccessible path in its root path deactivates it.
		/// Nothing here reactivates a shape.
		/// </summary>
		private void UpdateIsActiveStatus()
		{
			foreach (var renderShape in _shapeMap.Values.Where(s => s.Item?.Kind != ItemKind.CXN))
			{
				if (renderShape.IsActive && renderShape.IsVisible)
				{
					var proxy = ContextToken?.FacetView?.DataSource?.GetProxy(ContextToken, renderShape.Item?.OriginKey);
					if (proxy == null)
					{
						renderShape.IsActive = true;
					}
					else
					{
						var rootPath = ContextToken.FacetView.DataSource.GetRootPath(ContextToken, proxy);
						foreach (var path in rootPath)
						{
							if (!path.CanAccess(ContextToken))
							{
								renderShape.IsActive = false;
								break;
							}
						}
					}
				}
			}
		}
	}
}
