/*
 * Wraps one page of reporting elements together with the facet, view and options used, plus a
 * paging snapshot copied from the framework paging object at construction.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Evvitor.Web.Models.ReportingV1
{
    public class Result
    {
        public
        Result(Base.Framework.Paging paging)
        {
            // Paging is required, so the Paging property is never null.
            if (paging == null)
            {
                throw new ArgumentNullException(nameof(paging));
            }

            Paging = new PagingInfo()
            {
                Page = paging.Page,
                PageSize = paging.PageSize,
                TotalCount = paging.TotalCount
            };
        }

        /// <summary>
        /// Derived from Values, and 0 when Values is null.
        /// </summary>
        [JsonProperty(Order = 5)]
        public int Count => Values?.Count ?? 0;

        [JsonProperty(Order = 1)]
        public string Facet { get; internal set; }

        [JsonProperty(Order = 4)]
        public Options Options { get; internal set; }

        /// <summary>
        /// Get-only and set once in the constructor; its numbers are copies, so later changes to
        /// the source paging object are not reflected.
        /// </summary>
        [JsonProperty(Order = 3, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public PagingInfo Paging { get; }

        [JsonProperty(Order = 6)]
        public List<Element> Values { get; internal set; }

        [JsonProperty(Order = 2)]
        public string View { get; internal set; }

        public class PagingInfo
        {
            [JsonProperty(Order = 1)]
            public long Page { get; internal set; }

            [JsonProperty(Order = 2)]
            public long PageSize { get; internal set; }

            [JsonProperty(Order = 3)]
            public long TotalCount { get; internal set; }
        }
    }
}
