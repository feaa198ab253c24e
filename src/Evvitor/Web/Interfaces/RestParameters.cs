using System;
using System.Collections.Generic;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Web.Interfaces
{
    /// <summary>
    /// Immutable bundle of everything parsed from one REST request. The API version, context and
    /// user come from the token.
    /// </summary>
    public class RestParameters : RestApiVersion
    {
        /// <summary>
        /// token must not be null, because its Context and User are read before the constructor
        /// body runs. The hash sets are stored as passed, not copied, so later changes by the
        /// caller show through.
        /// </summary>
        public RestParameters(ContextToken token, string id, ViewFilter filter, HashSet<string> expandRelated, HashSet<string> resources, HashSet<string> select, Paging paging, string inputJson, Version apiVersion, int includeChildrenDepth = 1)
            :base(apiVersion, token.Context, token.User)
        {
            Id = id;
            Token = token;
            this.Filter = filter;
            this.ExpandRelated = expandRelated;
            this.Resources = resources;
            this.Select = select;
            this.Paging = paging;
            this.InputJson = inputJson;
            this.IncludeChildrenDepth = includeChildrenDepth;
        }

        /// <summary>
        /// Gets ExpandEntities.
        /// </summary>
        public HashSet<string> ExpandRelated {
            get;
        }

        /// <summary>
        /// Gets the filter.
        /// </summary>
        public ViewFilter Filter
        {
            get;
        }

        /// <summary>
        /// Gets the entity id.
        /// </summary>
        public string Id
        {
            get;
        }

        /// <summary>
        /// Gets the include children configuration.
        /// </summary>
        public int IncludeChildrenDepth {
            get;
        }

        /// <summary>
        /// Gets input JSON data.
        /// </summary>
        public string InputJson
        {
            get;
        }


        /// <summary>
        /// Gets Paging.
        /// </summary>
        public Paging Paging {
            get;
        }

        /// <summary>
        /// Gets Resources.
        /// </summary>
        public HashSet<string> Resources
        {
            get;
        }

        /// <summary>
        /// Gets Selected properties.
        /// </summary>
        public HashSet<string> Select {
            get;
        }

        /// <summary>
        /// Gets the token.
        /// </summary>
        public ContextToken Token
        {
            get;
        }
    }
}
