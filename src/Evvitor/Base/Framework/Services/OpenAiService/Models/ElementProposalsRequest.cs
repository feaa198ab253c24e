using System;
using Evvitor.Base.Framework.FrameworkServices;

namespace Evvitor.Base.Framework.Services.OpenAiService.Models
{
    /// <summary>
    /// Request model for getting suggestions of change type and for description of a model element with its content and relations.
    /// </summary>
    public sealed class ElementProposalsRequest : RequestBase
    {
        public ElementProposalsRequest(Element element, string companyId, Guid? storageId)
        {
            Culture = ExternalServices.GetDataCulture().Name;
            Element = element;
            CompanyId = companyId;
            StorageId = storageId;
        }

        public string Culture { get; }

        /// <summary>
        /// Gets the element for the request.
        /// </summary>
        public Element Element { get; }
    }
}
