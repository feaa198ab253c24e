/*
 * Specializes the related-context-to-attribute operation by supplying a LinkedEntitiesContext as
 * its related context, passing the context and operation settings straight to the base.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
    using Evvitor.Base.Framework.Services.ContextService;

    public class LinkedEntitiesToAttribute : RelatedContextBaseToAttributeBase
    {
        public LinkedEntitiesToAttribute(IContext context, OperationSetting settings)
            : base(context, settings)
        {
        }

        /// <summary>
        /// Creates a new instance on each call, so separate calls never share one related context
        /// object.
        /// </summary>
        protected override RelatedContextBase GetRelatedContextBase()
        {
            return new LinkedEntitiesContext();
        }
    }
}
