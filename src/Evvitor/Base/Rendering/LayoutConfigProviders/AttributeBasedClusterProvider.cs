using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Logging;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Rendering.LayoutConfigProviders
{
    /// <summary>
    /// The default implementation of a <see cref="IClusterProvider" />.
    /// Clusterize the diagram based on the DiagramTimeScale (Main clusters would be X amount of timeslot i.e. custom attributes), the aggregation
    /// algorithm (dependency) and by the startTime of the building (compressed in one dimension).
    /// As example:
    /// Given a resolution class of 60 minutes, the dependency should be as follow:
    /// minute, cell, device, system.
    /// </summary>
    internal class AttributeBasedClusterProvider : IClusterProvider, IDiagramHash
    {
        private readonly string _diagramPrimaryClusterAttribute;
        private readonly string _diagramSecondaryClusterAttribute;
        private readonly string _diagramTimeScaleAttribute;
        private readonly SettingsBase _settings;
        private readonly string _shapePrimaryDurationAttribute;
        private readonly int _shapePrimaryDurationFallbackValue;
        private readonly string _shapePrimaryStartAttribute;
        private readonly int _shapePrimaryStartFallbackValue;
        private readonly string _shapeSecondaryDurationAttribute;
        /// <summary>
        /// This is the only fallback defaulting to 1. Durations are later clamped to at least 1
        /// anyway.
        /// </summary>
        private readonly int _shapeSecondaryDurationFallbackValue = 1;
        private readonly string _shapeSecondaryStartAttribute;
        private readonly int _shapeSecondaryStartFallbackValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="AttributeBasedClusterProvider" /> class.
        /// </summary>
        /// <param name="settings">The settings of this type of cluster provider.</param>
        /// <exception cref="Exception">The AttributeBasedClusterProvider requires a DiagramTimeScaleAttribute to be configured. / The AttributeBasedClusterProvider requires a ShapePrimaryStartAttribute to be configured. / The AttributeBasedClusterProvider requires a ShapeSecondaryStartAttribute to be configured.</exception>
        public AttributeBasedClusterProvider(SettingsBase settings)
        {
            _settings = settings;

            KeyValueSetting setting;
            if (_settings.TryGetValue("DiagramTimeScaleAttribute", out setting))
            {
                _diagramTimeScaleAttribute = setting.Value;
            }

            if (_settings.TryGetValue("DiagramPrimaryClusterAttribute", out setting))
            {
                _diagramPrimaryClusterAttribute = setting.Value;
            }

            if (_settings.TryGetValue("DiagramSecondaryClusterAttribute", out setting))
            {
                _diagramSecondaryClusterAttribute = setting.Value;
            }

            if (_settings.TryGetValue("ShapePrimaryStartAttribute", out setting))
            {
                _shapePrimaryStartAttribute = setting.Value;
            }

            if (_settings.TryGetValue("ShapeSecondaryStartAttribute", out setting))
            {
                _shapeSecondaryStartAttribute = setting.Value;
            }

            if (_settings.TryGetValue("ShapePrimaryDurationAttribute", out setting))
            {
                _shapePrimaryDurationAttribute = setting.Value;
            }

            if (_settings.TryGetValue("ShapeSecondaryDurationAttribute", out setting))
            {
                _shapeSecondaryDurationAttribute = setting.Value;
            }

            if (_settings.TryGetValue("ShapePrimaryStartFallback", out setting))
            {
                _shapePrimaryStartFallbackValue = setting.GetValue<int>();
            }

            if (_settings.TryGetValue("ShapeSecondaryStartFallback", out setting))
            {
                _shapeSecondaryStartFallbackValue = setting.GetValue<int>();
            }

            if (_settings.TryGetValue("ShapePrimaryDurationFallback", out setting))
            {
                _shapePrimaryDurationFallbackValue = setting.GetValue<int>();
            }

            if (_settings.TryGetValue("ShapeSecondaryDurationFallback", out setting))
            {
                _shapeSecondaryDurationFallbackValue = setting.GetValue<int>();
            }

            // All settings are read before validation. The diagram cluster attributes are
            // optional, while the time scale, start and duration attributes are required.
            if (String.IsNullOrEmpty(_diagramTimeScaleAttribute))
            {
                throw new Exception(
                    "The AttributeBasedClusterProvider requires a DiagramTimeScaleAttribute to be configured.");
            }

            if (String.IsNullOrEmpty(_shapePrimaryStartAttribute))
            {
                throw new Exception(
                    "The AttributeBasedClusterProvider requires a ShapePrimaryStartAttribute to be configured.");
            }

            if (String.IsNullOrEmpty(_shapeSecondaryStartAttribute))
            {
                throw new Exception(
                    "The AttributeBasedClusterProvider requires a ShapeSecondaryStartAttribute to be configured.");
            }

            if (String.IsNullOrEmpty(_shapePrimaryDurationAttribute))
            {
                throw new Exception(
                    "The AttributeBasedClusterProvider requires a ShapePrimaryDurationAttribute to be configured.");
            }

            if (String.IsNullOrEmpty(_shapeSecondaryDurationAttribute))
            {
                throw new Exception(
                    "The AttributeBasedClusterProvider requires a ShapeSecondaryDurationAttribute to be configured.");
            }
        }

        /// <summary>
        /// Gets the cluster information.
        /// </summary>
        /// <param name="diagram">The diagram.</param>
        /// <returns>The cluster information to use for the layout.</returns>
        public IDiagramClusterInfo GetClusterInformation(IDiagram diagram)
        {
            // Log duration when it takes longer then 50 ms
            using (new PerformanceScope(50, "AttributeBasedClusterProvider"))
            {
                if (diagram == null)
                {
                    return null;
                }

                var attributeType = MethodHelper.GetAttributeType(diagram.Storage.GetFromApplicationLayerStorage(
                    als => als.Context.Method), _diagramPrimaryClusterAttribute);
                
                var diagramPrimaryClusterValue =
                    StorageUtility.GetAttributeValue<string>(diagram, _diagramPrimaryClusterAttribute);
                
                var diagramPrimaryClusterText = String.Empty;

                // The primary cluster text stays empty unless the diagram has a value that is one
                // of the attribute type's selectable values.
                if (!String.IsNullOrEmpty(diagramPrimaryClusterValue) &&
                    attributeType.AllSelectableValues.TryGetValue(diagramPrimaryClusterValue,
                        out var selectableValue) && selectableValue != null)
                {
                    diagramPrimaryClusterText = selectableValue.GetLocalizedDescription(
                        diagram.Storage,
                        ExternalServices.GetDataCulture());
                }

                // Timescale is a value in seconds representing the resolution class the diagram is for me. i.e. 60 * 60 = 1 hour
                var timeScale = StorageUtility.GetAttributeValue<int>(diagram, _diagramTimeScaleAttribute);
                // A time scale below 1 would divide by zero in the cluster count and produce
                // clusters without slots, so it is clamped to 1.
                timeScale = Math.Max(1, timeScale);

                var elements = diagram.GetShapes()
                    .ToList();

                // Attempts to do the connected building ordering
                var comparer = new DiagramShapesSorter(diagram);
                // The order matters for the next pass, which resolves null starts in list order. A
                // source still unresolved when its target is visited counts as starting at 0.
                elements.Sort(comparer);

                // Only structure buildings get an entry. Each value pairs a start (null until
                // resolved from sources) with a duration of at least 1.
                var shapeStartTimes = new Dictionary<IPrimaryKey, Tuple<int?, int>>();

                // Determine start times for all the shapes in primary cluster and secondary cluster terms
                foreach (IShape shape in elements)
                {
                    if (shape.IsStructureBuilding())
                    {
                        int? startTime = null;
                        int duration = 0;

                        // Primary start is given in timescale multiples i.e. 2h => (7200 / 2h) = 2
                        int? primaryStart = shape.Item?.GetAttributeValue<int>(_shapePrimaryStartAttribute);
                        // Secondary start is the direct value.
                        int? secondaryStart = shape.Item?.GetAttributeValue<int>(_shapeSecondaryStartAttribute);

                        // If one of these is not set, but the other is. If none of the sources are set (either primary or secondary)
                        // then we fallback to default, otherwise will get no primary start time.
                        if (primaryStart < 0 && secondaryStart < 0)
                        {
                            // The start fallback applies only to shapes with no structure-building
                            // source. Shapes that have such sources keep a null start here and are
                            // resolved from their sources in the next pass.
                            if (shape.GetConnectedSourceShapes().Any(s => s.IsStructureBuilding()) == false)
                            {
                                startTime = (_shapePrimaryStartFallbackValue * timeScale) + _shapeSecondaryStartFallbackValue;
                            }
                        }

                        if (primaryStart >= 0)
                        {
                            startTime = timeScale * primaryStart.Value;
                        }

                        // This makes sure the building is not graphically offset in a primary cluster
                        if (secondaryStart >= 0)
                        {
                            // The secondary start is added on top of the primary offset. For
                            // example, with timeScale 3600, primary 2 and secondary 90, the start
                            // is 7200 + 90 = 7290. With only a secondary value, the start is the
                            // secondary value alone.
                            startTime = startTime.GetValueOrDefault() + secondaryStart.Value;
                        }

                        // Do the same for the duration
                        int? primaryDuration = shape.Item?.GetAttributeValue<int>(_shapePrimaryDurationAttribute);
                        int? secondaryDuration = shape.Item?.GetAttributeValue<int>(_shapeSecondaryDurationAttribute);
                        // A duration fallback is used only when both duration attributes are
                        // negative. The primary part is in timeScale units and the secondary part
                        // is added directly. With the fallbacks 0 and 1, that gives 1.
                        if (primaryDuration < 0 && secondaryDuration < 0)
                        {
                            duration = (_shapePrimaryDurationFallbackValue * timeScale) +
                                       _shapeSecondaryDurationFallbackValue;
                        }

                        // A set primary duration replaces the fallback value. A secondary duration
                        // is then added to whichever value is in place.
                        if (primaryDuration >= 0)
                        {
                            duration = timeScale * primaryDuration.Value;
                        }

                        if (secondaryDuration >= 0)
                        {
                            duration = duration + secondaryDuration.Value;
                        }

                        // No building has 0 duration, mitigates a null division exception of later calculations
                        duration = Math.Max(1, duration);

                        shapeStartTimes.Add(shape.PrimaryKey, Tuple.Create(startTime, duration));
                    }
                }

                // Loop through the elements and if any of them doesn't have a start time set or calculated value, take it from
                // its sources (the value that is the highest).
                foreach (IShape shape in elements)
                {
                    // Shapes that are not structure buildings have no entry and are skipped in
                    // every later pass.
                    if (shapeStartTimes.ContainsKey(shape.PrimaryKey))
                    {
                        var info = shapeStartTimes[shape.PrimaryKey];
                        var startTime = info.Item1.GetValueOrDefault();
                        var duration = info.Item2;

                        if (info.Item1 == null)
                        {
                            // A shape whose start is unset and which has no registered building
                            // source starts at 0.
                            var lastSourceElementTime = 0;
                            foreach (IShape connectedShape in shape.GetConnectedSourceShapes()
                                .Where(s => s.IsStructureBuilding()))
                            {
                                if (shapeStartTimes.TryGetValue(connectedShape.PrimaryKey, out var sourceInfo))
                                {
                                    // A shape starts where its latest-ending source ends. For
                                    // example, sources ending at 3600+1800 and at 7200+60 give a
                                    // start of 7260.
                                    lastSourceElementTime =
                                        Math.Max(lastSourceElementTime,
                                            sourceInfo.Item1.GetValueOrDefault() + sourceInfo.Item2);
                                }
                            }

                            startTime = lastSourceElementTime;
                        }

                        // The resolved value is written back so that shapes later in the list read
                        // it when they use this one as a source.
                        shapeStartTimes[shape.PrimaryKey] = Tuple.Create((int?) startTime, duration);
                    }
                }

                var primaryClusterCount = 0;

                // Convert the start time to a primary cluster count, also determine the first primary cluster to exist.
                foreach (IShape shape in elements)
                {
                    if (shapeStartTimes.ContainsKey(shape.PrimaryKey))
                    {
                        var info = shapeStartTimes[shape.PrimaryKey];
                        // This is the index of the cluster holding the last occupied second, plus
                        // one. For example, with start 7200, duration 3600 and timeScale 3600, the
                        // result is (10799 / 3600) + 1 = 3 clusters.
                        primaryClusterCount = Math.Max(primaryClusterCount, (info.Item1.GetValueOrDefault() + info.Item2 - 1) / timeScale + 1);
                    }
                }

                PrimaryCluster cluster = null;
                var primaryClusters = new List<IPrimaryCluster>();
                var shapeClusterInfoMapping = new Dictionary<IPrimaryKey, ShapeClusterInfo>();
                // Loop based on the primaryClusterCount
                for (var i = 0; i < primaryClusterCount; i++)
                {
                    // Build the primary cluster, placed in this variable, so we can work with it outside the secondaryCluster loop.
                    cluster = new PrimaryCluster(timeScale);
                    primaryClusters.Add(cluster);
                    // Iterate over all the buidlings to make sure we can link all the items to this primary cluster
                    for (var j = 0; j < timeScale; j++)
                    {
                        foreach (var shapeTimes in shapeStartTimes)
                        {
                            // If startTime is exactly the recalculated value
                            if (shapeTimes.Value.Item1 == i * timeScale + j)
                            {
                                // The secondary cluster index is clear for sure, this is where the element spawns
                                shapeClusterInfoMapping[shapeTimes.Key] = new ShapeClusterInfo(shapeTimes.Key.Load() as IShape, cluster.SecondaryClusterMapping.Keys.ElementAt(j) as SecondaryCluster);
                                // The element also consumes these other parallel clusters in the same period.
                            }
                            else if (shapeTimes.Value.Item1 < i * timeScale + j)
                            {
                                var (startCluster, duration) = shapeTimes.Value;
                                // A shape occupies the slots from start up to start + duration -
                                // 1. For example, start 5 with duration 3 occupies 5, 6 and 7.
                                // Later slots only add extra clusters and do not register the
                                // shape again.
                                if (startCluster + duration > i * timeScale + j)
                                {
                                    // This indexer needs the entry created when the shape's start
                                    // slot was visited. Slots are walked in ascending time, so the
                                    // start slot comes first.
                                    shapeClusterInfoMapping[shapeTimes.Key]
                                    .AddCluster(cluster.SecondaryClusterMapping.Keys.ElementAt(j));
                                }
                            }
                        }
                    }
                }

                // Create the dictionary mapping pointing from a primary cluster to an element if the element is within the primary cluster timeframe.
                return new DiagramClusterInfo(diagramPrimaryClusterText, String.Empty, primaryClusters);
            }
        }

        /// <summary>
        /// Gets the hash for all cluster-related information of the given diagram.
        /// </summary>
        /// <param name="diagram">The diagram.</param>
        /// <param name="token">The context token.</param>
        /// <returns>A hash that uniquely identifies the cluster settings and assigned shapes of the given diagram, or
        /// <see langword="null" /> if no hash can be returned for the diagram or its cluster settings.</returns>
        public string GetHash(IDiagram diagram, ContextToken token)
        {
            // The whole clustering is recomputed on each call. A null diagram gives a null hash.
            IDiagramClusterInfo info = GetClusterInformation(diagram);
            if (info == null)
            {
                return null;
            }

            StringBuilder hash = new StringBuilder();
            hash.Append(info.PrimaryClusterMapping.GetSHA512Hash());
            hash.Append(info.SecondaryClusterMapping.GetSHA512Hash());
            hash.Append(info.ShapeClusterInfos().GetSHA512Hash());

            // The three partial hashes are concatenated and hashed again into a single value.
            return hash.GetSHA512Hash();
        }

        /// <summary>
        /// A class representing a diagram
        /// </summary>
        private class DiagramClusterInfo : IDiagramClusterInfo
        {
            private readonly string _secondaryClusterText;

            /// <summary>
            /// Initializes a new instance of the <see cref="DiagramClusterInfo" /> class.
            /// </summary>
            /// <param name="clusters">The clusters.</param>
            public DiagramClusterInfo(IEnumerable<IPrimaryCluster> clusters)
            {
                // ToDictionary throws on duplicate keys. Each primary cluster creates its own
                // secondary cluster instances, so the keys stay distinct.
                PrimaryClusterMapping = clusters.ToDictionary(x => x, x => x.SecondaryClusterMapping);
                SecondaryClusterMapping =
                    PrimaryClusterMapping.SelectMany(x => x.Value).ToDictionary(x => x.Key, x => x.Value);
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="DiagramClusterInfo" /> class.
            /// </summary>
            /// <param name="primaryClusterText">The primary cluster text.</param>
            /// <param name="secondaryClusterText">The secondary cluster text.</param>
            /// <param name="clusters">The clusters.</param>
            public DiagramClusterInfo(string primaryClusterText, string secondaryClusterText,
                IEnumerable<IPrimaryCluster> clusters) : this(clusters)
            {
                PrimaryClusterText = primaryClusterText;
                _secondaryClusterText = secondaryClusterText;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="DiagramClusterInfo" /> class.
            /// </summary>
            public DiagramClusterInfo()
            {
            }

            /// <summary>
            /// The mapping of primary clusters.
            /// </summary>
            /// <value>A dictionary with the primary clusters as keys and a dictionary with secondary clusters as value.</value>
            public IDictionary<IPrimaryCluster, IDictionary<ISecondaryCluster, IDictionary<IPrimaryKey, IShapeClusterInfo>>> PrimaryClusterMapping { get; set; }

            /// <summary>
            /// Gets the primary cluster text.
            /// </summary>
            /// <value>The primary cluster text.</value>
            public string PrimaryClusterText { get; }

            /// <summary>
            /// The mapping of the secondary clusters.
            /// </summary>
            /// <value>A dictionary with the secondary clusters as keys and a dictionary with element primary keys and child item name as value.</value>
            public IDictionary<ISecondaryCluster, IDictionary<IPrimaryKey, IShapeClusterInfo>> SecondaryClusterMapping { get; set; }

            /// <summary>
            /// Gets the secondary cluster text.
            /// </summary>
            /// <value>The secondary cluster text.</value>
            public string SecondaryClusterText => _secondaryClusterText;

            /// <summary>
            /// Returns the Shape cluster info for the diagram.
            /// </summary>
            /// <returns>A dictionary with the primary key as key, and the information as value.</returns>
            public IDictionary<IPrimaryKey, IShapeClusterInfo> ShapeClusterInfos()
            {
                // This flattens every secondary cluster's shape map into one dictionary keyed by
                // shape. Each shape is registered only with its start cluster.
                return SecondaryClusterMapping.SelectMany(x => x.Value).ToDictionary(x => x.Key, x => x.Value);
            }
        }

        /// <summary>
        /// A primary cluster in the algorithm.
        /// </summary>
        private class PrimaryCluster : IPrimaryCluster
        {
            private readonly List<ISecondaryCluster> _secondaryClusters;

            /// <summary>
            /// Initializes a new instance of the <see cref="PrimaryCluster" /> class.
            /// </summary>
            /// <param name="size">The size.</param>
            public PrimaryCluster(int size)
            {
                // One secondary cluster is created per unit of size, each linked back to this
                // primary cluster.
                _secondaryClusters = new List<ISecondaryCluster>();
                for (var i = 0; i < size; i++)
                {
                    _secondaryClusters.Add(new SecondaryCluster(this));
                }
            }

            /// <summary>
            /// Gets the secondary cluster mapping.
            /// </summary>
            /// <value>A dictionary with the secondary cluster as key and a dictionary with element primary keys and child item name as value.</value>
            public IDictionary<ISecondaryCluster, IDictionary<IPrimaryKey, IShapeClusterInfo>> SecondaryClusterMapping
            {
                get
                {
                    // A fresh dictionary is built on every access. Shapes added afterwards appear
                    // in the next read, not in earlier results.
                    return _secondaryClusters.ToDictionary<ISecondaryCluster, ISecondaryCluster, IDictionary<IPrimaryKey, IShapeClusterInfo>>(x => x,
                        x => x.ShapeInfos.ToDictionary(s => s.Shape.PrimaryKey));
                }
            }
        }

        /// <summary>
        /// A secondary cluster in the algorithm.
        /// </summary>
        private class SecondaryCluster : ISecondaryCluster
        {
            private readonly List<IShapeClusterInfo> _shapeInfos;

            /// <summary>
            /// Initializes a new instance of the <see cref="SecondaryCluster" /> class.
            /// </summary>
            /// <param name="primaryCluster">The primary cluster.</param>
            public SecondaryCluster(IPrimaryCluster primaryCluster)
            {
                PrimaryCluster = primaryCluster;
                _shapeInfos = new List<IShapeClusterInfo>();
            }

            /// <summary>
            /// Gets or sets the primary cluster.
            /// </summary>
            /// <value>The primary cluster.</value>
            public IPrimaryCluster PrimaryCluster { get; set; }

            /// <summary>
            /// Retrieves the shape info.
            /// </summary>
            /// <value>The shape info.</value>
            public IEnumerable<IShapeClusterInfo> ShapeInfos => _shapeInfos;

            /// <summary>
            /// Adds the shape info.
            /// </summary>
            /// <param name="info">The shape information.</param>
            public void AddShapeInfo(IShapeClusterInfo info)
            {
                _shapeInfos.Add(info);
            }
        }

        /// <summary>
        /// Element of this algorithm.
        /// </summary>
        private class ShapeClusterInfo : IShapeClusterInfo
        {
            private readonly List<ISecondaryCluster> _clusters;

            /// <summary>
            /// Initializes a new instance of the <see cref="ShapeClusterInfo" /> class.
            /// </summary>
            /// <param name="shape">The shape.</param>
            /// <param name="startCluster">The start cluster.</param>
            public ShapeClusterInfo(IShape shape, SecondaryCluster startCluster)
            {
                Shape = shape;
                StartCluster = startCluster;
                // The start cluster is told about this shape as it is constructed, so it must not
                // be added there again.
                startCluster.AddShapeInfo(this);
                _clusters = new List<ISecondaryCluster>();
            }

            /// <summary>
            /// Gets the clusters.
            /// </summary>
            /// <value>The clusters.</value>
            public IEnumerable<ISecondaryCluster> Clusters => _clusters;

            /// <summary>
            /// Gets or sets the shape.
            /// </summary>
            /// <value>The shape.</value>
            public IShape Shape { get; set; }

            /// <summary>
            /// Gets or sets the start cluster.
            /// </summary>
            /// <value>The start cluster.</value>
            public ISecondaryCluster StartCluster { get; set; }

            /// <summary>
            /// Adds the cluster.
            /// </summary>
            /// <param name="cluster">The cluster.</param>
            public void AddCluster(ISecondaryCluster cluster)
            {
                // This lists only the slots occupied after the start slot. The start slot itself
                // is held in StartCluster.
                _clusters.Add(cluster);
            }
        }
    }
}
