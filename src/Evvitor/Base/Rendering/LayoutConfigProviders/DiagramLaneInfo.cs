/*
 * Holds shapes grouped into lanes, each lane keyed by its ILaneInfo and mapping primary keys to
 * shapes, and reports which lane a shape belongs to. A dictionary passed to a constructor is
 * stored as given rather than copied, so later edits by the caller or through LaneInfos are seen
 * by ShapesByLaneInfo and GetLaneInfo.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;

namespace Evvitor.Base.Rendering.LayoutConfigProviders
{
    /// <inheritdoc cref="IDiagramLaneInfo"/>
    public class DiagramLaneInfo : IDiagramLaneInfo
    {
        #region Properties & indexers (public)

        /// <inheritdoc/>
        public bool IsEmpty => LaneInfos.Count == 0;

        /// <inheritdoc/>
        public bool IsSorted { get; private set; }

        /// <inheritdoc/>
        /// <summary>
        /// Actual implementation of encapsulated concret lane information.
        /// </summary>
        public Dictionary<ILaneInfo, Dictionary<IPrimaryKey, IShape>> LaneInfos { get; }

        /// <inheritdoc/>
        public Dictionary<ILaneInfo, IEnumerable<IShape>> ShapesByLaneInfo
        {
            get
            {
                // A new outer dictionary is built on every read, so adding or removing lanes in
                // the result leaves LaneInfos unchanged.
                var shapesByLaneInfo = new Dictionary<ILaneInfo, IEnumerable<IShape>>();

                foreach (var kvp in LaneInfos)
                {
                    // Select is deferred, so each sequence reads the live inner dictionary when it
                    // is enumerated, and shapes added to a lane after this getter ran still
                    // appear.
                    shapesByLaneInfo[kvp.Key] = kvp.Value.Values.Select(shape => shape);
                }

                return shapesByLaneInfo;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// DiagramLaneInfo's default constructor. Initializes LaneInfos with a new instances of dictionary.
        /// </summary>
        public DiagramLaneInfo()
        {
            LaneInfos = new Dictionary<ILaneInfo, Dictionary<IPrimaryKey, IShape>>();
        }

        /// <summary>
        /// DiagramLaneInfo's constructor.
        /// </summary>
        /// <param name="laneInfos">List of <see cref="ILaneInfo"/></param>
        public DiagramLaneInfo(Dictionary<ILaneInfo, Dictionary<IPrimaryKey, IShape>> laneInfos) : this()
        {
            // A null argument keeps the empty dictionary set by the default constructor, so
            // LaneInfos is never null.
            if (laneInfos != null)
            {
                LaneInfos = laneInfos;
            }
        }

        /// <summary>
        /// DiagramLaneInfo's constructor.
        /// </summary>
        /// <param name="laneInfos">List of <see cref="ILaneInfo"/></param>
        /// <param name="isSorted"></param>
        public DiagramLaneInfo(Dictionary<ILaneInfo, Dictionary<IPrimaryKey, IShape>> laneInfos, bool isSorted) : this(laneInfos)
        {
            // Only this constructor sets IsSorted; the other two leave it false.
            IsSorted = isSorted;
        }

        #endregion

        /// <inheritdoc/>
        public ILaneInfo GetLaneInfo(IShape shape)
        {
            if (shape == null)
            {
                return null;
            }

            foreach (var kvp in LaneInfos)
            {
                // The match is by primary key, not by shape reference. If the key is in several
                // lanes, the first lane in enumeration order wins, and null is returned when no
                // lane holds it.
                if (kvp.Value.ContainsKey(shape.PrimaryKey))
                {
                    return kvp.Key;
                }
            }

            return null;
        }
    }
}
