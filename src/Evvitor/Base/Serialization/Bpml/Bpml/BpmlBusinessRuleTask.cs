/*
 * Flow node for a business rule task that adds nothing to BpmlFlowNode except the IdPrefix value
 * it reports.
 */
using System.Globalization;
using System.Xml.Serialization;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
	public class BpmlBusinessRuleTask : BpmlFlowNode
	{
		#region Private Members
		private const string _idPrefixDef = "BusinessRuleTask";
		#endregion

		#region Public Methods
		public BpmlBusinessRuleTask()
		{
		}

		public BpmlBusinessRuleTask(BpmlDefinitions container, IItem item, CultureInfo culture, bool exportEvvitorAttributes)
			: base(container, item, culture, exportEvvitorAttributes)
		{
		}
		#endregion

		#region Properties
		/// <summary>
		/// XmlIgnore keeps the constant prefix from being written into the XML.
		/// </summary>
		[XmlIgnore]
		public override string IdPrefix { get { return _idPrefixDef; } }
		#endregion
	}
}
