/*
 * Holds a list of entries, each a diagram with its display name and origin key.
 */
using System.Collections.Generic;
using System.Web;

namespace Evvitor.Web.Models
{
    public class DiagramListModel
    {
        /// <summary>
        /// Starts empty with no public setter; callers fill it in place.
        /// </summary>
        public DiagramListModel()
        {
            DiagramList = new List<DiagramInfo>();
        }

        public List<DiagramInfo> DiagramList { get; private set; }

        public class DiagramInfo
        {
            public Base.Framework.IDiagram Diagram { get; set; }

            public string DisplayName { get; set; }

            public string OriginKey { get; set; }
        }
    }
}
