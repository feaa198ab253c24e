using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices;

namespace Evvitor.Base.Framework.Services.OpenAiService.Models
{
    /// <summary>
    /// Request model for getting suggestions required relationships for a representation information or representation data entity within an information service.
    /// </summary>
    public sealed class RelationProposalsRequest : RequestBase
    {
        /// <summary>
        /// CompanyId and StorageId go to RequestBase, and storage id may be null. Culture comes
        /// from the current data culture at construction.
        /// </summary>
        public RelationProposalsRequest(string type, string name, string description, IEnumerable<RelationMapping> relationMappings, string companyId, Guid? storagId) 
        {
            Culture = ExternalServices.GetDataCulture().Name;
            Type = type;
            Name = name;
            Description = description;
            // The sequence is stored as given, not copied, so a lazy enumerable runs each time it
            // is read.
            RelationMappings = relationMappings;
            CompanyId = companyId;
            StorageId = storagId;
        }

        public string Culture { get; }

        /// <summary>
        /// Gets the description for the request.
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// Gets the name for the request.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the relation mappings for the request.
        /// </summary>
        public IEnumerable<RelationMapping> RelationMappings { get; }

        /// <summary>
        /// Gets the type for the request.
        /// </summary>
        public string Type { get; }
    }
}
