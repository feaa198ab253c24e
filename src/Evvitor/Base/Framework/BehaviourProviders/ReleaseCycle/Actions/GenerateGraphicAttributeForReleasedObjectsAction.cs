/*
 * Regenerates the compressed layout graphic of an entity through the connected graphic service and
 * stores the result. It proceeds only when the graphic service product is connected, the entity
 * supports the compressed layouts attribute, and the Processes facet exists. The request is built
 * under an administrator token, which is switched to the viewer role when the entity is visible in
 * viewer mode. A hash of the request is checked first so that unchanged layouts are not sent
 * again. The new hash and layout info are written only after the result has been saved.
 */
using System;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.GraphicServiceApi;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
    public class GenerateGraphicAttributeForReleasedObjectsAction : WorkflowActionBase
    {
        private const string FACET_NAME_PROCESSES = "Processes";
        private const string GRAPHIC_SERVICE_PRODUCT = "service-graphic";

        public override bool Execute(IContext context, IEntity entity, IEntity parentEntity, IUser user,
            ReleaseCycleTransition transition)
        {
            if (context == null) throw new ParameterException("context", nameof(Execute));
            if (entity == null) throw new ParameterException("entity", nameof(Execute));
            if (user == null) throw new ParameterException("user", nameof(Execute));

            // Without the graphic service among the connected server products the action returns
            // false, the same result as every other skipped case below.
            if (!context.Configuration.ConnectedServerProducts.Contains(GRAPHIC_SERVICE_PRODUCT))
            {
                return false;
            }

            var proxy = ProxyBase.Get(context, entity);
            // The compressed layouts attribute must be possible on the primary entity, since the
            // hash of the request is written there after a successful save.
            if (proxy == null || !StorageUtility.IsAttributePossible(proxy.PrimaryEntity, "ATX_COMPRESSED_LAYOUTS"))
            {
                return false;
            }

            Facet facet;
            if (!context.Rules.Facets.TryGetValue(FACET_NAME_PROCESSES, out facet))
            {
                return false;
            }

            var workContext = ContextToken.CreateContextToken(facet, context,
                Role.Administrator, null, null);
            if (workContext == null)
            {
                return false;
            }

            // When the entity is visible in viewer mode, the token is replaced by a viewer-role
            // token derived from the administrator one, so the request is built in the viewer
            // role.
            if (context.Behaviours.ReleaseBehaviour.IsVisibleInViewerMode(entity, Role.Viewer, workContext.User))
            {
                workContext = ContextToken.CreateContextToken(workContext, Role.Viewer);
            }
            if (workContext == null)
            {
                return false;
            }

            // Produces both the JSON payload and the request object; the object is used for the
            // hash check and the stored hash, and the JSON is what is sent.
            string requestJson = GraphicServiceUtility.CreateRequestJSON(proxy, workContext, out GraphicServiceRoot request);
            
            if (string.IsNullOrEmpty(requestJson)||
                request == null)
            {
                return false;
            }

            // When the utility reports no hash change, the action ends with false and makes no
            // service call.
            if (!GraphicServiceUtility.HasGraphicServiceHashValueChanged(request, out string hash))
            {
                return false;
            }
            string resultAction = GraphicServiceUtility.GetGraphicResultAction(context, requestJson);

           
            if (GraphicServiceUtility.ProcessAndSaveGraphicResult(proxy, resultAction))
            {

                // The hash is stored only after a successful save, so a failed run leaves the
                // previous hash in place.
                StorageUtility.SetAttributeValue(proxy.PrimaryEntity, "application/x-attribute.hash.ATX_COMPRESSED_LAYOUTS", request.GetHash());
                GraphicServiceUtility.SetLayoutInfo(proxy.PrimaryEntity, request);
                return true;
            }
            return false;
        }
    }
}
