/*
 * Filters item sequences by the type keys "OTX_TAG" and "OTX_VARIANT"; a null sequence gives an
 * empty result.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework;

namespace Evvitor
{
  public static class ProcessVariantExtensions
  {
    public static IEnumerable<IItem> ExcludeTags(this IEnumerable<IItem> items)
    {
      if (items == null)
      {
        return Enumerable.Empty<IItem>();
      }

      return items.Where(i => !i.IsTag());
    }

    public static IEnumerable<IItem> ExcludeVariants(this IEnumerable<IItem> items)
    {
      if (items == null)
      {
        return Enumerable.Empty<IItem>();
      }

      return items.Where(i => !i.IsVariant());
    }

    public static bool IsTag(this IItem item)
    {
      // Comparing from the literal side makes a null item, or one with a null type, return false
      // instead of throwing.
      return "OTX_TAG".Equals(item?.Type);
    }

    public static bool IsVariant(this IItem item)
    {
      return "OTX_VARIANT".Equals(item?.Type);
    }
  }
}
