using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Rendering.LayoutConfigProviders
{
    //Lane详细信息
    public class BpmnLaneInfo : ILaneInfo
    {
        //基本详细信息
        private readonly ILaneInfo _baseInfo;

        /// <summary>
        /// Initializes a new instance of the <see cref="BpmnLaneInfo"/> class.
        /// </summary>
        /// <param name="baseInfo">The <see cref="ILaneInfo"/> to base the schema information of this instance on.</param>
        //构造器
        public BpmnLaneInfo(ILaneInfo baseInfo)
        {
            _baseInfo = baseInfo;
        }

        /// <inheritdoc />
        //给出实体列表
        public IEnumerable<IEntity> Entities => _baseInfo.Entities;

        /// <inheritdoc />
        //是否为默认Lane
        public bool IsDefault => _baseInfo.IsDefault;

        /// <inheritdoc />
        //IsSupplementalLane属性
        public bool IsSupplementalLane => _baseInfo.IsSupplementalLane;

        /// <inheritdoc />
        //属性Name
        public string Name => _baseInfo.Name;

        //根据类型和实体，构造整个实体的属性图画显示
        public void CreateAttributeDisplays(IShape shape)
        {
            //在图中获取第一个条目的图形
            var lanedShape = shape.Diagram.GetShapesOf(Entities.OfType<IItem>().FirstOrDefault()).FirstOrDefault();
            // No item among the entities, or the item has no shape in this diagram: the lane gets
            // no attribute displays at all.
            if (lanedShape == null) return;

            //store type for shape

            var originType = shape.Type;
            // The lane shape borrows the type of the first item's shape so the attribute displays
            // are built as for that item; the original type is put back afterwards, so a throw in
            // between would leave the borrowed type on the shape.
            shape.Type = lanedShape.Type;
            //在图中获取整套Method，不为空时构造显示
            var method = shape.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);
            if (method != null)
            {
                //构造整个实体的图画显示
                RenderingHelper.CreateAttributeDisplays(method, shape.Storage, shape);
            }

            //restore type information for shape
            shape.Type = originType;
        }

        /// <inheritdoc />
        public bool RepresentativeFor(IEnumerable<IEntity> entities) => _baseInfo.RepresentativeFor(entities);
    }

    //不生成任何Lane
    public class VoidLaneProvider : ILaneDetectionProvider, IDiagramHash
    {
        //在settings的基础上构造VoidLaneProvider
        public VoidLaneProvider(SettingsBase settings)
        {
        }

        //是否允许Lane排序
        public bool AllowLaneSorting => false;

        //是否按名称排序Lane
        public bool SortLanesByName => false;

        //返回空的Hash码
        public string GetHash(IDiagram diagram, ContextToken token)
        {
            // Always the same hash, since this provider never produces lanes and so the layout
            // never changes through it.
            return string.Empty;
        }

        //获得Lane的详细配置
        public IDiagramLaneInfo GetLaneInfo(IDiagram diagram, ContextToken token)
        {
            // An empty lane configuration: every shape stays outside any lane.
            return new DiagramLaneInfo();
        }
    }

    //Lane 监测
    public class BpmnLaneProvider : ILaneDetectionProvider, IDiagramHash
    {
        //底层Lane核实
        private readonly ILaneDetectionProvider _baseProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="BpmnLaneProvider"/> class.
        /// </summary>
        /// <param name="settings">The current instance of the <see cref="SettingsBase"/> class.</param>
        //构造函数，生成通过已连接的实体的Lane
        public BpmnLaneProvider(SettingsBase settings)
        {
            // Lane detection itself is delegated; this class only wraps each resulting lane so its
            // attribute displays come from the item shape.
            _baseProvider = new ConnectedEntityLaneProvider(settings);
        }

        //允许排序
        public bool AllowLaneSorting => _baseProvider.AllowLaneSorting;

        /// <inheritdoc />
        public bool SortLanesByName => _baseProvider.SortLanesByName;

        /// <inheritdoc />
        public string GetHash(IDiagram diagram, ContextToken token) => (_baseProvider as IDiagramHash).GetHash(diagram, token);

        /// <inheritdoc />
        //构造LaneInfo的所有信息
        public IDiagramLaneInfo GetLaneInfo(IDiagram diagram, ContextToken token) => new DiagramLaneInfo(_baseProvider.GetLaneInfo(diagram, token).LaneInfos.ToDictionary(
            kvp => (ILaneInfo)new BpmnLaneInfo(kvp.Key), kvp => kvp.Value, true));
    }

    /// <summary>
    /// Formats the lane name based on the entities it represents.
    /// </summary>
    //Lane中的实体配置
    public class ConnectedEntityLaneInfo : ILaneInfo
    {
        //实体HashSet
        private readonly HashSet<IEntity> _laneDefiningEntities;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectedEntityLaneInfo"/> class.
        /// </summary>
        /// <param name="laneDefiningEntities">Entities that define the lane.</param>
        //构造器，给出实体列表
        public ConnectedEntityLaneInfo(IEnumerable<IEntity> laneDefiningEntities)
        {
            _laneDefiningEntities = new HashSet<IEntity>();//实体的HashSet
            // A null argument leaves an empty set, which makes the lane the default one unless it
            // is marked supplemental.
            if (laneDefiningEntities == null) return;
            _laneDefiningEntities.UnionWith(laneDefiningEntities);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectedEntityLaneInfo"/> class.
        /// </summary>
        /// <param name="isSupplementalLane">A value indicating whether the instance is supplemental information.</param>
        //构造器，生成一个null的实体列表，并设置为补充状态
        public ConnectedEntityLaneInfo(bool isSupplementalLane)
          : this(null)
        {
            // Supplemental lanes have no entities but must not count as the default lane, see
            // IsDefault.
            IsSupplementalLane = isSupplementalLane;
        }

        //实体列表
        public IEnumerable<IEntity> Entities => _laneDefiningEntities;

        /// <inheritdoc />
        //判断实体列表是不是空的
        public bool IsDefault => _laneDefiningEntities.IsEmpty() && !IsSupplementalLane;

        /// <summary>
        /// Gets a value indicating whether gets a flag if this instance refers to a "supplemental" attribute (default is false).
        /// </summary>
        //实体是否是补充过的
        public bool IsSupplementalLane { get; private set; }

        /// <inheritdoc />
        //获得Lane名称
        public string Name
        {
            get
            {
                // The default lane has no defining entities, so it has no name.
                if (IsDefault) return string.Empty;

                IMethod method = null;//所有的逻辑信息
                var dataCulture = ExternalServices.GetDataCulture();

                // Joins the naming attribute values in set order, e.g. two entities named "Sales"
                // and "Billing" give "Sales, Billing"; entities without a usable name are dropped,
                // so the result can be empty even for a non-default lane.
                return string.Join(", ", Entities.Select(e =>
                {
                    // The method is looked up once, from the first entity, and reused for the
                    // rest; if that lookup yields null, later entities try again.
                    if (method == null)
                        method = e.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);

                    if (method == null)
                        return null;

                    //获得某实体的类型
                    if (method.ItemTypes.TryGetValue(e.Type, out var itemType)
                        //根据类型获得NameAttribute
                        && itemType.GetNamingAttribute() is var namedAttribute && namedAttribute != null
                        //根据NameAttribute获得Name
                        && e.GetAttributeValue<string>(namedAttribute.Item2.Name, dataCulture) is var val
                        //Name检查
                        && !string.IsNullOrWhiteSpace(val))
                    {
                        return val;
                    }

                    return null;
                }).ExcludeNullValues());
            }
        }

        /// <inheritdoc />
        // 利用事物标签构造图画
        public void CreateAttributeDisplays(IShape shape)
        {
            // The display is transient and shows the AT_NAME attribute name outside the top-left
            // corner of the lane.
            var adsp = shape.Storage.CreateTransientAttributeDisplay(shape, "AT_NAME");
            adsp.DisplayFlags = AttributeDisplayFlags.TypeName;
            adsp.Alignment = AttributeDisplayAlignment.Left;
            adsp.Port = AttributeDisplayPort.NorthWest;

            if (adsp is IAttributeDisplay2 adsp2)
            {
                // Only displays that support sizing get the full lane size, so the name label can
                // span the lane.
                adsp2.Size = new System.Drawing.SizeF(shape.Size.Width, shape.Size.Height);
            }
        }

        /// <inheritdoc />
        //判断给出的实体是否与Lane的实体相同
        public bool RepresentativeFor(IEnumerable<IEntity> entities)
        {
            if (entities == null)
            {
                // A null argument matches only a lane with no defining entities, which also
                // includes a supplemental lane.
                return _laneDefiningEntities.Count == 0;
            }

            var hashSet = new HashSet<IEntity>();
            //将entities全部加到HashSet中 
            //相当于用HashSet加入所有的实体
            foreach (var e in entities)
                hashSet.Add(e);


            // A count mismatch rules out equality before the full set comparison; duplicates in
            // the given entities were already collapsed by the set.
            if (_laneDefiningEntities.Count != hashSet.Count)
            {
                return false;
            }

            var setsEqual = _laneDefiningEntities.SetEquals(hashSet);

            return setsEqual;
        }
    }
}
