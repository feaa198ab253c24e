/*
 * Carries the company id and optional storage id that requests such as RelationProposalsRequest
 * share.
 */
using System;

namespace Evvitor.Base.Framework.Services.OpenAiService.Models
{
    public class RequestBase
    {
        public string CompanyId { get; set; }

        public Guid? StorageId { get; set; }
    }
}
