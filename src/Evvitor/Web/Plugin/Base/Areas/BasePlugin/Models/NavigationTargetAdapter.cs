using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models
{
    /// <summary>
    /// Implements a model containing the navigation targets of one diagram shape.
    /// </summary>
    public class NavigationTargetAdapter
    {
        #region Constructor

        /// <summary>
        /// Initialises a new instance of the <see cref="NavigationTargetAdapter"/> class.
        /// </summary>
        /// <param name="shapeKey">The key of the shape the targets are reached from.</param>
        /// <param name="targets">The targets offered for the shape; taken as a list, so the client gets them in this order.</param>
        public NavigationTargetAdapter(string shapeKey, IEnumerable<NavigationTarget> targets)
        {
            ShapeKey = shapeKey;
            Targets = targets?.ToList() ?? new List<NavigationTarget>();
        }
        #endregion Constructor

        #region Properties

        /// <summary>
        /// The key of the shape the targets are reached from.
        /// </summary>
        public string ShapeKey { get; }

        /// <summary>
        /// The navigation targets of the shape.
        /// </summary>
        public IEnumerable<NavigationTarget> Targets { get; }

        #endregion Properties
    }
}
