/*
 * Supplies a read-only image that marks an entity as modified, added or removed in a comparison
 * view. GetValue loads a settings entity by a fixed origin key and picks one of three link
 * attributes from it according to the entity's comparison flags. It then opens the first linked
 * file through the context's file-system behaviour and decodes it as an image. IsEmpty repeats the
 * same preconditions and flag checks but opens no file, so it can report non-empty while GetValue
 * still returns null.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
	public class ComparisonImageData : IAttributeValueProvider
	{
		#region Private Static Readonly Fields

		/// <summary>
		/// Link attribute names on the comparison settings entity, one for each comparison state.
		/// </summary>
		private const string COMPARISON_ADDITION_SYMBOL_LINK_ATTRIBUTE_TYPE = "ATX_COMPARISON_IMAGE_ADDITION";
		private const string COMPARISON_CHANGE_SYMBOL_LINK_ATTRIBUTE_TYPE = "ATX_COMPARISON_IMAGE_CHANGE";
		private const string COMPARISON_DELETION_SYMBOL_LINK_ATTRIBUTE_TYPE = "ATX_COMPARISON_IMAGE_DELETION";
		/// <summary>
		/// Origin key of the entity that holds the comparison settings.
		/// </summary>
		private const string COMPARISON_SETTING_ORIGIN_KEY = "13F8777A-2FA1-4A9D-BAC1-07D7E2B41E5F";

		#endregion

		public ComparisonImageData(ProviderSetting<IAttributeValueProvider> settings)
		{
		}

		public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			return false;
		}

		public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			if (entity == null || string.IsNullOrWhiteSpace(type))
			{
				return null;
			}

			var fileSystemBehaviour = context.Behaviours.FileSystemBehaviour;
			if (fileSystemBehaviour == null)
			{
				return null;
			}

			var comparisonSettings = StorageUtility.LoadByOriginKey<IEntity>(context.Storage, COMPARISON_SETTING_ORIGIN_KEY);
			if (comparisonSettings == null)
			{
				return null;
			}

			// The flags are checked in the order modified, added, removed. An entity flagged as
			// both modified and added therefore gets the change image.
			var comparedAsModified = entity.GetAttributeValue<bool>("application/x-attribute.comparison-view-modified");
			var comparedAsNew = entity.GetAttributeValue<bool>("application/x-attribute.comparison-view-added");
			var comparedAsRemoved = entity.GetAttributeValue<bool>("application/x-attribute.comparison-view-removed");

			LinksValue linksValue = null;
			if (comparedAsModified)
			{
				linksValue = comparisonSettings.GetAttributeValue<LinksValue>(COMPARISON_CHANGE_SYMBOL_LINK_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture);
			}
			else if (comparedAsNew)
			{
				linksValue = comparisonSettings.GetAttributeValue<LinksValue>(COMPARISON_ADDITION_SYMBOL_LINK_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture);
			}
			else if (comparedAsRemoved)
			{
				linksValue = comparisonSettings.GetAttributeValue<LinksValue>(COMPARISON_DELETION_SYMBOL_LINK_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture);
			}

			// This is true when no flag matched, when the link attribute was absent, or when the
			// link list is empty. Comparing with != false treats a null result as empty too.
			if (linksValue?.Links.IsEmpty() != false)
			{
				return null;
			}

			try
			{
				// Only the first link is used, and its string form is the path passed to the file
				// system.
				var fileResource = fileSystemBehaviour.Open(linksValue.Links.First().ToString());
				return Image.FromStream(fileResource);
			}
			catch (Exception)
			{
				return null;
			}
		}

		public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
		{
			if (entity == null || string.IsNullOrWhiteSpace(type))
			{
				return true;
			}

			var fileSystemBehaviour = context.Behaviours.FileSystemBehaviour;
			if (fileSystemBehaviour == null)
			{
				return true;
			}

			var comparisonSettings = StorageUtility.LoadByOriginKey<IEntity>(context.Storage, COMPARISON_SETTING_ORIGIN_KEY);
			if (comparisonSettings == null)
			{
				return true;
			}

			var comparedAsModified = entity.GetAttributeValue<bool>("application/x-attribute.comparison-view-modified");
			var comparedAsNew = entity.GetAttributeValue<bool>("application/x-attribute.comparison-view-added");
			var comparedAsRemoved = entity.GetAttributeValue<bool>("application/x-attribute.comparison-view-removed");

			// The entity counts as non-empty as soon as any comparison flag is set. This holds
			// even if the settings have no link for that state or the file cannot be read.
			var hasResult = comparedAsModified || comparedAsNew || comparedAsRemoved;

			return !hasResult;
		}

		public System.Collections.Generic.IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
		{
			throw new NotSupportedException();
		}
	}
}
