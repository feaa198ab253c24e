/*
 * Recomputes the state hint text on every version of an entity's element container. The versions
 * are those visible to the given user in the viewer role, within the proxy's variant. For each
 * version the existing hint is cleared, and the hints from the element type's ordered state hint
 * providers are concatenated. Only a non-blank result is written back. The providers are evaluated
 * under a viewer-role context token built for the proxy's facet and the given user.
 */
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System.Linq;
using System.Text;
using BusinessObjects = Evvitor.Base.Framework.BusinessObjects;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
    public class SetStateHintAction : WorkflowActionBase
    {
        #region Constructors

        public SetStateHintAction(WorkflowActionSettings settings)
            : base(settings)
        { }

        #endregion

        #region IWorkflowAction implementation

        public override bool Execute(IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
        {
            if (context == null) throw new ParameterException("context", nameof(Execute));
            if (entity == null) throw new ParameterException("entity", nameof(Execute));
            if (user == null) throw new ParameterException("user", nameof(Execute));

            var releaseCycleBehaviour = context.Behaviours.ReleaseBehaviour;

            var releaseCycleElementType = releaseCycleBehaviour.GetReleaseCycleElementType(entity);
            // An entity without a release cycle element type has no state hint providers to run,
            // so the action returns false.
            if (releaseCycleElementType == null) return false;

            var proxy = BusinessObjects.ProxyBase.Get(context, entity);
            if (proxy == null) return false;
            // The facet is looked up through the indexer by the name of the proxy's facet type.
            var facet = context.Rules.Facets[proxy.FacetType.Name];
            var workContext = ContextToken.CreateContextToken(facet, context, Role.Viewer, user);
            if (workContext == null) return false;

            var elementContainer = releaseCycleBehaviour.GetElementContainer(entity);
            if (elementContainer == null) return false;

            // Provider instances are created once and reused for every version.
            var stateHints = releaseCycleElementType.OrderedStateHints.Select(s => s.GetInstance()).CheckNull();

            // The versions are those that the token's user may see in the viewer role, restricted
            // to the proxy's variant.
            var versions = releaseCycleBehaviour.GetVersionEntities(
                elementContainer, workContext.Role, workContext.User, proxy.Variant);

            foreach (var version in versions)
            {
                // Clearing first means a version whose providers now return nothing ends up with
                // no hint rather than a stale one.
                version.SetAttributeValue("application/x-attribute.state-hint", null);

                var stateHintBuilder = new StringBuilder();
                foreach (var stateHintProviderSettings in stateHints)
                {
                    var stateHint = stateHintProviderSettings.GetHint(workContext, version);

                    if (!string.IsNullOrWhiteSpace(stateHint))
                    {
                        // Hints are appended in provider order without a separator; for example,
                        // providers returning "A", a blank and "B" give "AB".
                        stateHintBuilder.Append(stateHint);
                    }
                }
                var stateHintContent = stateHintBuilder.ToString();

                // A blank total leaves the attribute at the null it was set to above.
                if (!string.IsNullOrWhiteSpace(stateHintContent))
                {
                    version.SetAttributeValue("application/x-attribute.state-hint", stateHintContent);
                }
            }

            return true;
        }

        #endregion
    }
}
