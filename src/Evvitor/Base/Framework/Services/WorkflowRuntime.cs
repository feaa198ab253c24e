using System;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services
{
	/// <summary>
	/// Explicit values keep stored or transmitted states stable when members are added.
	/// </summary>
	public enum WorkflowState
	{
		Idle = 0,
		Aborted = 1,
		Completed = 2,
		Running = 3,
		/// <summary>
		/// The id names no workflow that the runtime started.
		/// </summary>
		Unknown = -1,
	}

	/// <summary>
	/// Each Start method returns the id that GetState expects.
	/// </summary>
	public interface IWorkflowRuntime : IService
	{
		WorkflowState GetState(string workflowId);
		/// <summary>
		/// selection passes string arguments to the named workflow definition.
		/// </summary>
		string StartWorkflow(string workflowDefinitionName, params string[] selection);
		string StartSequentialWorkflow(params Action[] actions);
		string StartParallelWorkflow(params Action[] actions);
	}
}
