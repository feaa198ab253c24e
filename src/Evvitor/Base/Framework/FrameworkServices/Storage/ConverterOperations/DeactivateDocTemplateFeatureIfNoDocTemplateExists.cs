/*
 * Deactivates the feature flag item whose ATX_FEATURE_ID is "DigitalDocumentFeature" when the
 * storage holds no OTX_DOC_TEMPLATE items. The per-entity Run does nothing and reports true; the
 * storage-level Run does the work and always returns true.
 */
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	internal class DeactivateDocTemplateFeatureIfNoDocTemplateExists : CustomOperationBase
	{
		private readonly IContext _context;

		public DeactivateDocTemplateFeatureIfNoDocTemplateExists(IContext context, OperationSetting settings)
		{
			this._context = context;
		}

		/// <inheritdoc />
		public override bool Run(IEntity entity, ConverterOptions options)
		{
			return true;
		}

		public override bool Run(IStorage storage, ConverterOptions options)
		{

			var allDocTemplates = StorageFindEntitiesUtility.FindEntities<IItem>(storage,
				typeStringFilter: new[] { "OTX_DOC_TEMPLATE" },
				cultureFilter: null,
				searchPattern: null,
				permissionType: PermissionType.OpenElement);
			// The found item is cast with as, so a missing item or one that is not an ItemProxy
			// arrives at DeactivateFeature as null.
			var docTempalteFeature = StorageFindEntitiesUtility
				.FindEntity<IItem>(storage, "ATX_FEATURE_ID", "DigitalDocumentFeature", PermissionType.None, new[] { "OTX_FEATURE_FLAG" }) as ItemProxy;
			
			// Deactivation happens only when the template search yields nothing.
			if (!allDocTemplates.Any())
			{
				_context.DeactivateFeature(docTempalteFeature);    
			}

			return true;
		}
	}
}
