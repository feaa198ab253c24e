/*
 * Describes one workflow action provider. Its default namespace is the Actions namespace.
 * ContinueOnError defaults to false and the Mode attribute defaults to Recursive.
 */
using Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration {

	[DebuggerDisplay("{DebuggerDisplay,nq}")]
	public class WorkflowActionSettings : ProviderSetting<WorkflowActionBase> {
		private const string NS = "Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions";

		[XmlAttribute("ContinueOnError")]
		[DefaultValue(false)]
		public bool ContinueOnError { get; set; }

		[XmlAttribute("Mode")]
		[DefaultValue(ReleaseCycleActionExecutionMode.Recursive)]
		public ReleaseCycleActionExecutionMode ExecutionMode { get; set; }

		/// <summary>
		/// Name is the Implementation string, which the debugger display shows as "" when it is
		/// null.
		/// </summary>
		public string Name => Implementation;

		protected override string DefaultNamespace => NS;

		private string DebuggerDisplay => Name ?? "";

		}
	}
