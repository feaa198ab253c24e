/*
 * Refit client whose five POST calls each send a request model: two request element or relation
 * proposals, one generates a process flow, and two return generated or summarised text as a
 * string. Each result is wrapped in ApiResponse, so an error status is reported on the response
 * instead of being thrown, and callers must check it before reading the content.
 */
using System.Threading.Tasks;
using Refit;
using Evvitor.Base.Framework.Services.OpenAiService.Models;

namespace Evvitor.Api.Clients.OpenAiService
{
    public interface IOpenAiServiceApi
    {
        [Post("/proposals/element")]
        Task<ApiResponse<ElementProposalsResponse>> ElementProposals([Body] ElementProposalsRequest request);

        [Post("/completions/generate-description-by-type-and-name")]
        Task<ApiResponse<string>> GenerateDescriptionByTypeAndName(GenerateDescriptionByTypeAndNameRequest request);

        [Post("/completions/generate-process-flow")]
        Task<ApiResponse<GenerateProcessFlowResponse>> GenerateProcessFlow([Body] GenerateProcessFlowRequest request);

        [Post("/proposals/relations")]
        Task<ApiResponse<RelationProposalsResponse>> RelationProposals([Body] RelationProposalsRequest request);

        [Post("/completions/summarize-text")]
        Task<ApiResponse<string>> SummarizeText(SummarizeTextRequest request);
    }
}
