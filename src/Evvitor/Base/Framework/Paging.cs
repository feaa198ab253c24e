/*
 * Carries a 1-based page number, the page size and the result counts, and slices an in-memory
 * sequence down to one page while recording the total.
 */
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework
{
    public class Paging
    {
        /// <summary>
        /// Gets the value indicating whether the result probably contains more items.
        /// </summary>
        public bool HasProbablyMorePages { get; set; }

        public long Page { get; set; }

        public long PageSize { get; set; }

        public IEntity SelectedEntity { get; set; }

        public long TotalCount { get; set; }

        public static IEnumerable<T> GetPage<T>(IEnumerable<T> source, Paging paging)
        {
            // With no paging, the source is returned unchanged and no counts are recorded
            // anywhere.
            if (paging == null)
            {
                return source;
            }
            return paging.GetPage(source);
        }

        /// <summary>
        /// Produces page 1 with the given size, which takes the first limit items.
        /// </summary>
        public static Paging Limit(int limit)
        {
            return new Paging()
            {
                Page = 1,
                PageSize = limit
            };
        }

        /// <summary>
        /// A page or size below 1 returns nothing and leaves the counts untouched. Otherwise the
        /// source is fully materialised so it can be counted, and TotalCount and
        /// HasProbablyMorePages are set as a side effect.
        /// </summary>
        public IEnumerable<T> GetPage<T>(IEnumerable<T> source)
        {
            if (Page < 1 || PageSize < 1)
            {
                return Enumerable.Empty<T>();
            }
            List<T> list = source.ToList();
            TotalCount = list.Count;
            // For example, 25 items on page 2 of size 10 skip 10 and take 10, and 25 > 20 sets
            // HasProbablyMorePages to true.
            HasProbablyMorePages = TotalCount > Page * PageSize;
            return list.Skip((int)(Page - 1) * (int)PageSize).Take((int)PageSize);
        }
    }
}
