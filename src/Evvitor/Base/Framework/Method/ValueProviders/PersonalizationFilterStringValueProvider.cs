/*
 * Builds a comma-separated summary of the filter states for a user entity. The states come from
 * the personalizable items of the "UserFilters" group definition in the views. A user detail view
 * context token with the viewer role and a proxy for the entity are passed to each item when
 * reading its state text. A non-user entity, or a missing token, proxy or group definition, gives
 * null. If no states are found, a localized empty label is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
	using System.Linq;
	using Evvitor.Base.Framework.BusinessObjects;
	using Evvitor.Base.Framework.FrameworkServices;
	using Evvitor.Base.Framework.FrameworkServices.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Services.ContextService;

    /// <summary>
    /// Provides a string information about the current filter state
    /// </summary>
    public class PersonalizationFilterStringValueProvider : IAttributeValueProvider
    {
        /// <summary>
        /// Key of the view group definition whose items supply the filter states.
        /// </summary>
        private const string GROUP_DEFINITION_KEY = "UserFilters";

        /// <inheritdoc/>
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        /// <inheritdoc/>
        public object? GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if(entity is not IUser user)
            {
                return null;
            }

            var contextToken = ContextToken.CreateUserDetailViewContextToken(context, Role.Viewer, user, null);

            if(contextToken == null)
            {
                return null;
            }

            var proxy = ProxyBase.Get(context, entity);

            if(proxy == null)
            {
                return null;
            }

            if(!context.Views!.GroupDefinitions.TryGetValue(GROUP_DEFINITION_KEY, out var groupDefinition))
            {
                return null;
            }

            // Only IPersonalizable items with IsPersonizable set contribute. Null texts are
            // dropped and identical texts kept once, in group order. For example, "Open", null,
            // "Open", "Mine" give "Open, Mine".
            var states = groupDefinition.OrderedItems.OfType<IPersonalizable>().Where(rec => rec.IsPersonizable).Select(rec => rec.GetFilterStateText(contextToken, proxy, culture)).ExcludeNullValues().Distinct();

            // With no states a label is still returned, so IsEmpty sees a value unless the
            // attribute type's own rule counts that label as empty.
            if(states.IsEmpty())
            {
                return Resources.UI_Label_UserFiltersButton_Empty;
            }

            return string.Join(", ", states);
        }

        /// <inheritdoc/>
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if(!MethodHelper.TryGetAttributeType(context.Method, type, out var attributeType))
            {
                return this.GetValue(context, entity, culture, type) == null;
            }

            return attributeType.IsEmpty(this.GetValue(context, entity, culture, type));
        }

        /// <inheritdoc/>
        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object? value)
        {
            throw new NotSupportedException();
        }
    }
}
