using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.OpenAiService.Models;

namespace Evvitor.Base.Framework.Services.OpenAiService
{
	/// <summary>
	/// Proposals and texts from the AI assistant service of the context's product instance; each
	/// call gives null when the service cannot be reached.
	/// </summary>
	public interface IOpenAiService
	{
		ElementProposalsResponse ElementProposals(IContext context, ElementProposalsRequest request);

		string GenerateDescriptionByTypeAndName(IContext context, GenerateDescriptionByTypeAndNameRequest request);

		GenerateProcessFlowResponse GenerateProcessFlow(IContext context, GenerateProcessFlowRequest request);

		RelationProposalsResponse RelationProposals(IContext context, RelationProposalsRequest request);

		string SummarizeText(IContext context, SummarizeTextRequest request);
	}
}
