/*
 * Orders proxies for a facet view. The comparer from Create tries four steps in turn: the view's
 * order-by attributes, then release versions when both elements are under release management, then
 * shape Z index, and finally names. It stops at the first step that tells the two proxies apart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using JetBrains.Annotations;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Method;
using System.Linq;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects.Base
{
  public class ViewSourceSortComparer
  {
    [NotNull]
    public static IComparer<ProxyBase> Create([CanBeNull] ReleaseCycleBehaviourBase releaseBehaviour, [NotNull] FrameworkServices.Configuration.Rules.FacetView facetView)
    {
      return new ViewSourceSortProxyComparer(releaseBehaviour, facetView.OrderBy);
    }

    private class ViewSourceSortProxyComparer : IComparer<ProxyBase>
    {
      /// <summary>
      /// The order-by parts are enumerated again on every comparison.
      /// </summary>
      private readonly IEnumerable<OrderByAttribute> _parts;
      private readonly ReleaseCycleBehaviourBase _releaseBehaviour;

      [SuppressMessage("ReSharper", "PossibleMultipleEnumeration")]

        public ViewSourceSortProxyComparer([CanBeNull] ReleaseCycleBehaviourBase releaseBehaviour, [NotNull] IEnumerable<OrderByAttribute> parts)
      {
        _releaseBehaviour = releaseBehaviour;
        _parts = parts.CheckNull();
      }

      public int Compare(ProxyBase x, ProxyBase y)
      {
        // Null and identical arguments are settled first; a null proxy sorts after any non-null
        // one.
        if (x == null && y == null || ReferenceEquals(x, y))
          return 0;
        if (x == null)
          return 1;
        if (y == null)
          return -1;

        // 1. View order by
        foreach (OrderByAttribute part in _parts)
        {
          // Attribute types starting with "application/" are read with the invariant culture; all
          // others are read with the data culture.
          CultureInfo culture = part.AttributeType.StartsWith("application/", StringComparison.Ordinal) ? CultureInfo.InvariantCulture : ExternalServices.GetDataCulture();

          object xValue = x.GetAttributeValue(part.AttributeType, culture);
          object yValue = y.GetAttributeValue(part.AttributeType, culture);

          IComparable xValueComparable = xValue as IComparable;
          IComparable yValueComparable = yValue as IComparable;

          // A part is skipped when neither value is comparable. When only one is, the proxy with
          // the comparable value comes first in ascending order and last in descending order.
          if (xValueComparable != null || yValueComparable != null)
          {
            if (xValueComparable == null) return part.Ascending ? 1 : -1;
            if (yValueComparable == null) return part.Ascending ? -1 : 1;

            // Descending parts negate the result; for example, 3 becomes -3.
            int order = xValueComparable.CompareTo(yValueComparable);
            if (order != 0)
              return part.Ascending ? order : -1 * order;
          }
        }

        // 2. Release version
        if (_releaseBehaviour != null)
        {
          // Versions are compared only when both proxies are release-managed, and this order
          // ignores the Ascending flag.
          if (_releaseBehaviour.IsUnderReleaseManagement(x.PrimaryEntity) && _releaseBehaviour.IsUnderReleaseManagement(y.PrimaryEntity))
          {
            Version xVersion = _releaseBehaviour.GetVersion(x.PrimaryEntity);
            Version yVersion = _releaseBehaviour.GetVersion(y.PrimaryEntity);

            int order = xVersion.CompareTo(yVersion);
            if (order != 0)
              return order;
          }
        }

        // 3. Shape index (or hierarchical shape index)
        if (x.DefiningShape != null && y.DefiningShape != null)
        {
          // If both proxies have a defining shape, the Z index decides here even when equal, so
          // neither the hierarchical shapes nor the names are consulted.
          return x.DefiningShape.ZIndex.CompareTo(y.DefiningShape.ZIndex);
        }

        if (x.HierarchicalShape != null && y.HierarchicalShape != null)
        {
          // As with defining shapes, equal hierarchical Z indexes return 0 without comparing
          // names.
          return x.HierarchicalShape.ZIndex.CompareTo(y.HierarchicalShape.ZIndex);
        }

        // 4. Alphabetically
        return StringComparer.CurrentCulture.Compare(x.Name, y.Name);
      }
    }
  }
}
