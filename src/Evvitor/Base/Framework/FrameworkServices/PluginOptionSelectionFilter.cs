/*
 * Hands the choice of selectable values for an attribute to the plugin behaviour of the current
 * context. Each FilterSelection call wraps the entity in a proxy and asks the plugin behaviour for
 * options for the given attribute type, ignoring the base selection. CompleteSelection passes the
 * base dictionary through unchanged.
 */
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class PluginOptionSelectionFilter : IAttributeSelectionFilter
    {
        private readonly IContextService _contextService;

        public PluginOptionSelectionFilter()
        {
            // Resolved once at construction; the null-conditional access in FilterSelection allows
            // for the service being absent.
            _contextService = ServiceLocator.Current.GetService<IContextService>();
        }

        public bool IsNullable => true;

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            return baseDictionary;
        }

        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            // Without a current context no options can be computed, so an empty sequence is
            // returned rather than the base selection.
            IContext context = _contextService?.Current;
            if (context == null)
            {
                return [];
            }

            // The plugin receives a proxy for the entity rather than the entity itself, together
            // with the attribute type name.
            ProxyBase proxy = ProxyBase.Get(context, entity);
            return context.Behaviours.PluginBehaviour.GetSelectionOptions(proxy, type);
        }

        private bool IsValid(IEntity entity, string type, out IContext context, out IAttributeType attributeType,
            out IAttribute attribute, out IEntityType entityType)
        {
            context = null;
            attributeType = null;
            attribute = null;
            entityType = null;

            if (entity == null || _contextService == null)
            {
                return false;
            }

            context = _contextService.Current;
            if (context == null || !context.IsValid)
            {
                return false;
            }

            IMethod method = context.Method;
            if (method == null)
            {
                return false;
            }

            entityType = MethodHelper.FindEntityType(method, entity);
            if (entityType == null || !method.AttributeTypes.TryGetValue(type, out attributeType))
            {
                return false;
            }

            attribute = entity.GetAttribute(type,
                attributeType.IsInvariantCulture ? CultureInfo.InvariantCulture : ExternalServices.GetDataCulture());

            return attribute != null;
        }
    }
}
