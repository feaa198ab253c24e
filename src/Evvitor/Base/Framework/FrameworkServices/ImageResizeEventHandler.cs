/*
 * When a links attribute value changes, the first link in the new value is checked against the
 * context's file protocols, and only a link held by the "Storage" protocol in a valid context is
 * processed. That file's image is read, resized to 255 by 255, encoded as PNG and added as a new
 * file under the original name and content type. The link is then pointed at the new file's key,
 * and the same value object is returned as the attribute's new value.
 */
namespace Evvitor.Base.Framework.FrameworkServices
{
	using System.Collections.Generic;
	using System.Configuration;
	using System.Drawing.Imaging;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Method;
	using Evvitor.Base.Framework.Services;
	using Evvitor.Base.Framework.Services.ContextService;
	using Evvitor.Base.Framework.Utilities;
	using Image = System.Drawing.Image;

	/// <summary>
	/// The <see cref="ImageResizeEventHandler"/> class implements an <see cref="IAttributeChangingEventHandler"/> customization to resize an image.
	/// </summary>
	public class ImageResizeEventHandler : IAttributeChangingEventHandler
	{
		/// <summary>
		/// The context.
		/// </summary>
		private readonly IContext _context;

		/// <summary>
		/// Initializes a new instance of the <see cref="ImageResizeEventHandler"/> class.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="settings">The settings.</param>
		public ImageResizeEventHandler(IContext context, SettingsBase settings)
		{
			_context = context;
		}

		/// <inheritdoc/>
		public object OnValueChange(IEntity entity, string type, CultureInfo culture, object oldValue, object inputValue, HashSet<IEntity> changedEntities = null)
		{
			IFileProtocolFile newFile;
			var value = inputValue as LinksValue;
			// Only the first link is processed; any further links in the value are returned
			// unchanged.
			var link = value?.Links.FirstOrDefault();

			if (link is not null &&
				_context is not null &&
				_context.IsValid &&
				_context.FileProtocols.TryGetFileProtocol(link.ToString(), out var locator, out var fileProtocol) &&
				fileProtocol.Key == "Storage")
			{
				var stream = fileProtocol.GetAsStream(locator);
				var file = fileProtocol.GetFile(locator);

				using (var outStream = new MemoryStream())
				{
					using (var image = Image.FromStream(stream))
					{
						image.ResizeImage(255, 255).Save(outStream, ImageFormat.Png);
					}

					newFile = fileProtocol.Add(file.Name, file.ContentType, outStream.ToArray());

					// Only the locator changes: the link keeps its title and file protocol key, so
					// the stored value now refers to the resized copy.
					value.UpdateLink(link.Value, x =>
					{
						x.Title = link.Value.Title;
						x.Locator = newFile.Key;
						x.FileProtocolKey = link.Value.FileProtocolKey;

						return x;
					});
				}
			}

			return value;
		}
	}
}
