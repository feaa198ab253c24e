/*
 * SelectionValueBase subclass for the SelectionValue element; it adds no members of its own.
 */
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.ExternalSystemTypes
{
	public class SelectionValue : SelectionValueBase
	{
	}
}
