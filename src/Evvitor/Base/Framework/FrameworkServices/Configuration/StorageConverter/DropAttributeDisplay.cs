/*
 * Deletes all of a shape's attribute displays of the configured Type. It works only on single
 * entities; the storage-level Run throws NotSupportedException.
 */
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
	public class DropAttributeDisplay : ConverterEntry
	{
		[XmlAttribute]
		public string Type { get; set; }

		public override bool Run(IStorage context, ConverterOptions options)
		{
			throw new System.NotSupportedException("This operation is not supported on storage (root) level.");
		}

		public override bool Run(IEntity context, ConverterOptions options)
		{
			if (!(context is IShape shape))
			{
				return false;
			}

			var attributeDispays = shape.GetAttributeDisplays(this.Type.YieldThis()).ToList();
			// A non-shape, or a shape with no such display, gives false. Otherwise each display is
			// deleted by primary key and true is returned.
			if (attributeDispays == null || attributeDispays.IsEmpty())
			{
				return false;
			}

			foreach (var ad in attributeDispays)
			{
				shape.Storage.Delete(ad.PrimaryKey);
			}

			return true;
		}
	}
}
