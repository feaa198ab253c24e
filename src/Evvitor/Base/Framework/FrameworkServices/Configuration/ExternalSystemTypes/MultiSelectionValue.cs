/*
 * SelectionValueBase subclass for the MultiSelectionValue element; it adds no members.
 */
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.ExternalSystemTypes
{
	public class MultiSelectionValue : SelectionValueBase
	{
	}
}
