/*
 * Holds reporting helpers. DataPoint carries one chart value with a display Argument and an
 * identifying Key. EnsureUniqueness relabels data points that share an Argument so each label
 * appears once. GetAllChildDiagramsFromElementType returns an empty sequence.
 */
namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
    using global::Evvitor.Base.Framework;
    using global::Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using global::Evvitor.Base.WebUtilities;
    using global::Evvitor.Web.Plugin.Base.Areas.BasePlugin;
    using global::Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models;
    using Evvitor.Base.Framework.BusinessObjects;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Mvc;
    using System.Web.SessionState;

    [SessionState(SessionStateBehavior.ReadOnly)]
    public class ReportingController : Controller
    {
        #region internal classes

        /// <summary>
        /// Argument is the label shown and Value the number. Key tells apart points that share a
        /// label, and EnsureUniqueness uses it to find the point to relabel.
        /// </summary>
        internal class DataPoint
        {
            internal DataPoint(string argument, int value, string key)
            {
                this.Argument = argument;
                this.Value = value;
                this.Key = key;
            }
            public string Argument { get; set; }
            public string Key { get; set; }
            public int Value { get; set; }
        }

        #endregion

        public System.Web.Mvc.ActionResult GetReportData(System.String id)
        {
            return this.Xml(null);
        }

        /// <summary>
        /// Works on a copy of the sequence. In each group of points sharing an Argument, every
        /// point after the first is replaced, at the same position, by a new DataPoint prefixed
        /// with its 1-based rank in the group. Three points labelled A with keys k1, k2, k3 come
        /// out as A, (2) A, (3) A. The input objects are not modified, and null input yields an
        /// empty sequence.
        /// </summary>
        internal IEnumerable<DataPoint> EnsureUniqueness(IEnumerable<DataPoint> elements)
        {
            if (elements == null)
            {
                return Enumerable.Empty<DataPoint>();
            }

            var dataPoints = elements.ToList();

            // GroupBy buffers its groups when enumeration starts, so replacing items in dataPoints
            // inside the loop does not disturb the iteration.
            foreach (var entry in dataPoints.GroupBy(e => e.Argument))
            {
                var onlyKey = entry.ToList();
                if (onlyKey.Count > 1)
                {
                    for (int i = 0; i < onlyKey.Count; i++)
                    {
                        if (i > 0)
                        {
                            // check if argument is already used
                            var first = dataPoints.FirstOrDefault(e => e.Key.Equals(onlyKey[i].Key));
                            // The match is the first point in the whole list with that Key, so the
                            // right point is relabelled only while keys are distinct.
                            if (first != null)
                            {
                                var index = dataPoints.IndexOf(first);
                                dataPoints.RemoveAt(index);
                                dataPoints.Insert(index, new DataPoint($"({i + 1}) {first.Argument}", first.Value, first.Key));
                            }
                        }
                    }
                }
            }


            return dataPoints;
        }

        protected IEnumerable<IDiagram> GetAllChildDiagramsFromElementType(ContextToken token, IEnumerable<ProxyBase> proxy)
        {
            // A null proxy gives an empty sequence instead of an exception.
            if (proxy == null)
            {
                return Enumerable.Empty<IDiagram>();
            }

            var firstElement = proxy.FirstOrDefault();

            return Enumerable.Empty<IDiagram>();
        }
    }
}
