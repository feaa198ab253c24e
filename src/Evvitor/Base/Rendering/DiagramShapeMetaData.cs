using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Rendering
{
    /// <summary>
    /// Class for storing metadata of diagrams used in the layouting process. Metadata are stored along with the rendered diagram in a diagram attribute.
    /// </summary>
    public class DiagramShapeMetaData
    {
        private const string VIEW_CONNECTION_TYPE = "CTX_HAS_VIEW";
        private const string VIEW_DIAGRAM_TYPE = "MTX_VIEW";
        private const string VIEW_ITEM_TYPE = "OTX_VIEW";

        /// <summary>
        /// Cache of loaded metadata, keyed first by context id and then by diagram origin key, so
        /// each diagram is read from its attribute only once per context.
        /// </summary>
        private static ThreadsafeDictionary<string, ThreadsafeDictionary<string, DiagramShapeMetaDataDictionary>> _diagramShapeDictionaries =
            new ThreadsafeDictionary<string, ThreadsafeDictionary<string, DiagramShapeMetaDataDictionary>>();

        private string _shapeKey;

        public DiagramShapeMetaData()
        {
        }

        public DiagramShapeMetaData(string shapeKey, string itemKey, bool neverExpires = false)
        {
            _shapeKey = shapeKey;
            EntityKey = itemKey;
            // LastRefreshDate is rounded up to the next full hour in UTC, so repeated evaluations
            // within the same hour produce identical XML and StoreIfChanged writes nothing.
            LastRefreshDate = RoundToNextHour(DateTime.UtcNow);
            NeverExpires = neverExpires;
        }

        [XmlAttribute]
        public string EntityKey
        {
            get;
            set;
        }

        [XmlAttribute]
        public DateTime LastRefreshDate
        {
            get;
            set;
        }

        [XmlAttribute]
        public bool NeverExpires
        {
            get;
            set;
        }

        /// <summary>
        /// Serialized as an XML attribute because deserialization rebuilds the dictionary key from
        /// ShapeKey.
        /// </summary>
        [XmlAttribute]
        public string ShapeKey
        {
            get
            {
                return _shapeKey;
            }

            set
            {
                _shapeKey = value;
            }
        }

        /// <summary>
        /// Calculate the metadata for the diagram.
        /// </summary>
        /// <param name="token">The context token to use.</param>
        /// <param name="diagram">The diagram to calculate the metadata for.</param>
        /// <param name="neverExpires">Flag whether the metadata should have no expiration date.</param>
        public static void EvaluateDiagram(ContextToken token, RenderDiagram diagram, bool neverExpires = false)
        {
            // A missing token falls back to the diagram's own token; without either there is
            // nothing to evaluate.
            token = token ?? diagram?.ContextToken;
            if (token == null || diagram == null)
            {
                return;
            }

            var diagramDict = Get(token, diagram);
            EvaluateDiagramIntern(token.Context, diagram, diagramDict, neverExpires);
        }

        public static DiagramShapeMetaDataDictionary Get(ContextToken token, IDiagram diagram)
        {
            // EnsureOriginKey is evaluated before the cache lookup, because OriginKey is the cache
            // key below.
            if (token == null || diagram.EnsureOriginKey() == null)
            {
                return null;
            }

            var foundDiagram = diagram;

            // GetOrAdd creates the per-context dictionary on first use; its factory may run more
            // than once under contention.
            var diagramShapeDict = _diagramShapeDictionaries.GetOrAdd(token.Context.Id, (k) => new ThreadsafeDictionary<string, DiagramShapeMetaDataDictionary>());

            // On a cache miss the metadata is loaded from the diagram attribute; an absent
            // attribute yields an empty dictionary.
            var metaDataCollection = diagramShapeDict.GetOrAdd(
                diagram.OriginKey,
                (k) => GetMetaDataCollectionDictFromStorage(diagram, token));
            // The key was just added by GetOrAdd, so the view diagram lookup runs on every call.
            if (diagramShapeDict.ContainsKey(diagram.OriginKey))
            {
                // Get items stored on metadatacollection object only to find the original diagram key
                // in case this diagram was calculated before and is stored as a screen.
                // (For diagrams stored as diagrams the diagram.OriginKey is correctly set in the above code)
                foundDiagram = GetRelevantMetaDataDiagram(diagram, token);
            }

            // The diagram is a screen and has already been calculated and the metadata has been found.
            if (foundDiagram.OriginKey != diagram.OriginKey)
            {
                // When the metadata lives on a different diagram, it is read from that diagram's
                // attribute directly and is not cached under this key.
                return GetMetaDataCollectionDictFromStorage(foundDiagram, token);
            }

            // Metadata is computed by a full layout only when none is stored and the diagram has
            // shapes; an empty diagram returns the empty dictionary.
            if (metaDataCollection.IsEmpty() && diagram.GetShapes().IsNotEmpty())
            {
                // Calculate the layout with layouting engine
                var layoutedDiagram = LayoutingHelper.GetLayoutedDiagram(diagram, token, null) as RenderDiagram;
                if (layoutedDiagram != null)
                {
                    // Layout-derived entries always get a lease, whatever neverExpires the caller
                    // passed to EvaluateDiagram.
                    EvaluateDiagramIntern(token.Context, layoutedDiagram, metaDataCollection, false);
                    LayoutingHelper.UpdateEditorGraphicShapeReferences(token, layoutedDiagram);
                }
            }

            return metaDataCollection;
        }

        public static DiagramShapeMetaData Get(ContextToken token, IDiagram diagram, string shapeKey)
        {
            // Returns null for a missing token, origin key or shape key instead of touching the
            // cache.
            if (token == null || string.IsNullOrWhiteSpace(diagram?.OriginKey) || string.IsNullOrWhiteSpace(shapeKey))
            {
                return null;
            }

            return Get(token, diagram).Get(shapeKey);
        }

        public static DiagramShapeMetaData Get(ContextToken token, RenderShape shape)
        {
            if (token == null || shape == null)
            {
                return null;
            }

            return Get(token, shape.Diagram, shape.OriginKey);
        }

        /// <summary>
        /// Registers editor graphic items under synthetic keys, then prunes and persists in the
        /// same order as EvaluateDiagramIntern.
        /// </summary>
        public static void UpdateDiagramShapeMetaDataForEditorGraphics(ContextToken token, IDiagram diagram, HashSet<string> originKeys)
        {
            var diagramShapeMetaDataDict = Get(token, diagram);
            diagramShapeMetaDataDict.AddOrUpdate(originKeys);
            diagramShapeMetaDataDict.RemoveOutdated();
            diagramShapeMetaDataDict.StoreIfChanged(diagram);
        }

        private static void EvaluateDiagramIntern(
            Framework.Services.ContextService.IContext context,
            RenderDiagram diagram,
            DiagramShapeMetaDataDictionary diagramDict,
            bool neverExpires = false)
        {
            // Linkage containers are skipped; connectable objects are filtered later in
            // AddOrUpdate.
            foreach (var rs in diagram.GetRenderShapes().Where(rs => rs.Item?.Kind != ItemKind.ElementContainer))
            {
                diagramDict.AddOrUpdate(rs, neverExpires);
            }

            // Pruning runs before storing, so expired entries never reach the saved attribute.
            diagramDict.RemoveOutdated();
            diagramDict.StoreIfChanged(diagram);
        }

        private static DiagramShapeMetaDataDictionary GetMetaDataCollectionDictFromStorage(IDiagram diagram, ContextToken token)
        {
            var viewMetaData = new DiagramShapeMetaDataDictionary();

            var viewMetaDataValue = diagram?.GetAttributeValue<string>("application/x-attribute.rendered-diagram-options");
            viewMetaData.Deserialize(viewMetaDataValue);

            return viewMetaData;
        }

        /// <summary>
        /// Finds the correct diagram under which the metadata are stored.
        /// For diagrams of type Tabulate View or Screen View the metadata are calculated during startup. This has the goal to give the user the positions of the diagram shapes when he navigates to the tabulate view for the first time.
        /// The diagrams can be opend via an item in eAdministration and maybe the original diagram of the tabulate view is not registered on editor. In this case the metadata of the diagram are searched on the tabulate / screen view item to find the original diagram key.
        /// </summary>
        /// <param name="diagram">The screen view or tabulate view diagram.</param>
        /// <param name="token">The context token.</param>
        /// <returns>The diagram under which the metadata are stored.</returns>
        private static IDiagram GetRelevantMetaDataDiagram(IDiagram diagram, ContextToken token)
        {
            // This method FrameworkServices.Utilities.DiagramTypeHelper.IsTabulateView(diagram) can't be used since it only returns true
            // if the diagram is stored on an answermap. The view helper, however, works for all use cases.
            if (diagram == null)
            {
                // Each failed lookup step returns the input diagram unchanged, and the caller
                // compares origin keys to detect a redirect.
                return diagram;
            }

            ProxyBase proxy = token.FacetView.DataSource.GetProxy(token, diagram.OriginKey);
            if (proxy == null)
                return diagram; 

            var view = proxy.GetMappedItem();
            if (view == null)
            {
                return diagram;
            }

            var viewInformation = view.GetConnectedItem(VIEW_ITEM_TYPE, VIEW_CONNECTION_TYPE);
            if (viewInformation == null)
            {
                return diagram;
            }

            var tabulateViewDiagram = viewInformation.GetLinkedDiagrams().FirstOrDefault(d => d.Type == VIEW_DIAGRAM_TYPE);
            if (tabulateViewDiagram == null)
            {
                return diagram;
            }

            return tabulateViewDiagram;
        }
        
        /// <summary>
        /// Round a DateTime to the next full hour.
        /// </summary>
        /// <param name="dt">The DateTime to round.</param>
        /// <returns>The rounded DateTime.</returns>
        private static DateTime RoundToNextHour(DateTime dt)
        {
            var ticks = dt.Ticks;
            ticks += TimeSpan.TicksPerHour;
            // Adding an hour and truncating always moves to a strictly later hour. For example,
            // 10:20 gives 11:20, truncated to 11:00; an exact 10:00 gives 11:00. Kind is
            // preserved.
            return new DateTime(ticks - ticks % TimeSpan.TicksPerHour, dt.Kind);
        }

        #region Helper Sub Classes

        /// <summary>
        /// Helper class that stores the metadata of a collection of diagram shapes.
        /// Metadata are serializable and can be appended to the RenderedDiagram.
        /// </summary>
        [DotNetFrameworkXmlSerializer(false)]
        public class DiagramShapeMetaDataDictionary : ISerializationBehaviour
        {
            /// <summary>
            /// Entries not refreshed within three days are removed by RemoveOutdated unless
            /// NeverExpires is set.
            /// </summary>
            private readonly TimeSpan LEASE_TIME = TimeSpan.FromDays(3d);

            private ThreadsafeDictionary<string, DiagramShapeMetaData> _diagramShapeInformation =
                new ThreadsafeDictionary<string, DiagramShapeMetaData>();

            public IEnumerable<DiagramShapeMetaData> Values => _diagramShapeInformation.Values;

            public void Deserialize(string serializedValue)
            {
                if (string.IsNullOrWhiteSpace(serializedValue))
                {
                    return;
                }

                XmlSerializer ser = new XmlSerializer(typeof(List<DiagramShapeMetaData>));
                TextReader tr = new StringReader(serializedValue);
                if (ser.Deserialize(tr) is List<DiagramShapeMetaData> diagramShapeMetadata)
                {
                    foreach (var shapeMetadata in diagramShapeMetadata)
                    {
                        // On a duplicate ShapeKey in the stored XML, the entry read first is kept.
                        _diagramShapeInformation
                            .AddOrUpdate(shapeMetadata.ShapeKey, shapeMetadata, (k, v) => v);
                    }
                }
            }

            public string Serialize()
            {
                XmlSerializer ser = new XmlSerializer(typeof(List<DiagramShapeMetaData>));
                using (var writer = new StringWriter())
                {
                    ser.Serialize(writer, _diagramShapeInformation.Values.ToList());
                    return writer.ToString();
                }
            }

            internal void AddOrUpdate(RenderShape shape, bool neverExpires = false)
            {
                // Connectable objects and their containers get no metadata; shapes without an item
                // are ignored.
                if (shape?.Item == null || shape.Item.Kind.In(ItemKind.VersionContainer, ItemKind.ElementContainer))
                {
                    return;
                }

                var shapeMetaData = new DiagramShapeMetaData(shape.OriginKey, shape.Item.OriginKey, neverExpires);
                // A new entry replaces any existing one, which refreshes its lease time.
                _diagramShapeInformation.AddOrUpdate(shape.OriginKey, shapeMetaData, (k, v) => shapeMetaData);
            }

            internal void AddOrUpdate(HashSet<string> itemOriginKeys, bool neverExpires = false)
            {
                if (itemOriginKeys.IsEmpty())
                {
                    return;
                }

                foreach (string itemOriginKey in itemOriginKeys)
                {
                    // The prefix keeps these synthetic keys apart from real shape origin keys in
                    // the same dictionary.
                    var shapeMetaData = new DiagramShapeMetaData("RenderInternKey_" + itemOriginKey, itemOriginKey, neverExpires);
                    _diagramShapeInformation.AddOrUpdate("RenderInternKey_" + itemOriginKey, shapeMetaData, (k, v) => shapeMetaData);
                }
            }

            internal DiagramShapeMetaData Get(string shapeKey)
            {
                if (string.IsNullOrWhiteSpace(shapeKey))
                {
                    return null;
                }

                if (_diagramShapeInformation.TryGetValue(shapeKey, out var shapeMetaData))
                {
                    return shapeMetaData;
                }

                return null;
            }

            internal bool IsEmpty()
            {
                return _diagramShapeInformation.IsEmpty();
            }

            internal void RemoveOutdated()
            {
                // Expiry cutoff in UTC, compared with LastRefreshDate, which is also set from
                // UtcNow.
                var ltEntriesTime = DateTime.UtcNow - LEASE_TIME;

                // Keys are snapshotted so entries can be removed while iterating.
                foreach (var key in _diagramShapeInformation.Keys.ToList())
                {
                    if (_diagramShapeInformation.TryGetValue(key, out var obj))
                    {
                        if (!obj.NeverExpires && obj.LastRefreshDate < ltEntriesTime)
                        {
                            // The condition is rechecked under the lock, so an entry refreshed
                            // concurrently after the first check is not removed.
                            lock (_diagramShapeInformation)
                            {
                                if (_diagramShapeInformation.TryGetValue(key, out obj)
                                    && !obj.NeverExpires
                                    && obj.LastRefreshDate < ltEntriesTime)
                                {
                                    _diagramShapeInformation.TryRemove(key, out obj);
                                }
                            }
                        }
                    }
                }
            }

            internal void StoreIfChanged(IDiagram diagram)
            {
                if (diagram == null)
                {
                    return;
                }

                var viewMetaDataValueStored = diagram.GetAttributeValue<string>("application/x-attribute.rendered-diagram-options");
                var viewMetaDataValueNew = Serialize();

                // Only writes when the XML differs. For a RenderDiagram the attribute goes on its
                // OriginalDiagram, while the comparison reads from the diagram passed in.
                if (viewMetaDataValueNew?.Equals(viewMetaDataValueStored) == false)
                {
                    ((diagram as RenderDiagram)?.OriginalDiagram ?? diagram).SetAttributeValue(
                        "application/x-attribute.rendered-diagram-options",
                        viewMetaDataValueNew);
                }
            }
        }
        #endregion
    }
}
