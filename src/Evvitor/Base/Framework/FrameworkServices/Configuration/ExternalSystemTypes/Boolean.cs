/*
 * Empty DetailItemBase subclass that the XML serializer maps to the Boolean item element.
 */
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.ExternalSystemTypes
{
	public class Boolean : DetailItemBase
	{
	}
}
