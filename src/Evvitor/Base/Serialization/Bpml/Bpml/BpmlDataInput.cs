/*
 * Data input handover; the parameterless constructor is the one the XmlSerializer needs.
 */
using System.Xml.Serialization;
using Evvitor.Base.Framework;
using Evvitor.Base.Serialization.Bpml.Bpml;

namespace Evvitor.Base.Serialization.Bpml.Bpml
{
	public class BpmlDataInput : BpmlDataHandover
	{
		public BpmlDataInput()
      : base()
		{
		}

		public BpmlDataInput(BpmlDefinitions container, IShape shape)
			: base(container, shape)
		{
		}

	}
}
