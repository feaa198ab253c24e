/*
 * Empty DetailItemBase subclass that the serializer maps to the MaskedText item element.
 */
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.ExternalSystemTypes
{
	public class MaskedText : DetailItemBase
	{
	}
}
