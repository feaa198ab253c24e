/*
 * Lists the distinct origin keys of the feedbacks connected to an entity related to the current
 * one. The related entity's origin key is read from an attribute named by the "AttributeType"
 * setting. GetValue validates its inputs, loads the related entity from the context's storage and
 * asks the feedback behaviour for its feedbacks. The keys are returned as one "||"-delimited
 * string. IsEmpty only checks whether the related entity can be resolved.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    /// <summary>
    /// Builds a value listing the feedbacks connected to the related entity, defined via the setting attributeType. This attribute needs to be mapped onto an origin key!
    /// </summary>
    public class RelatedEntityAttributeConnectedFeedbacksValueProvider : IAttributeValueProvider
    {
        private readonly string _attributeType;

        public RelatedEntityAttributeConnectedFeedbacksValueProvider(ProviderSetting<IAttributeValueProvider> settings)
        {
            if (settings != null)
            {
                KeyValueSetting? setting;
                // A missing or blank setting falls back to the base-key attribute type. When
                // settings is null, the field stays null.
                _attributeType = settings.TryGetValue("AttributeType", out setting) && !string.IsNullOrWhiteSpace(setting.Value) ? setting.Value : "application/x-attribute.base-key";
            }
        }

        #region IAttributeValueProvider Members

        public bool CanWrite([AllowNull] IContext? context, [AllowNull] IEntity? entity, CultureInfo culture, string type)
        {
            return false;
        }


        public object? GetValue([AllowNull] IContext context, [AllowNull] IEntity entity, CultureInfo culture, string type)
        {
            if (context == null)
            {
                throw new ParameterException(nameof(context), "GetValue");
            }
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), "GetValue");
            }
            if (culture == null)
            {
                throw new ParameterException(nameof(culture), "GetValue");
            }
            if (string.IsNullOrWhiteSpace(type))
            {
                throw new ParameterException(nameof(type), "GetValue");
            }

            var originKey = RelatedEntitiesContext.GetOriginKey(entity, _attributeType);
            if (originKey == null)
            {
                return null;
            }

            // The related entity is loaded from the context's storage. When it cannot be found,
            // the result is null instead of a key list.
            var relatedEntity = context.Storage.LoadByOriginKey<IEntity>(originKey);
            if (relatedEntity == null)
            {
                return null;
            }

            var feedbacks = context.Behaviours.FeedbackBehaviour.GetFeedbacksFromRelatedEntity(relatedEntity);

            // Keys are de-duplicated, joined with "||" and wrapped in "||" at both ends. For
            // example, keys A, B, A give "||A||B||", and no feedbacks give "||||".
            return "||" + string.Join("||", feedbacks.Select(f => f.OriginKey).Distinct()) + "||";
        }


        public bool IsEmpty([AllowNull] IContext? context, [AllowNull] IEntity? entity, CultureInfo culture, string type)
        {
            var originKey = RelatedEntitiesContext.GetOriginKey(entity, _attributeType);
            if (originKey == null)
            {
                return true;
            }

            var relatedEntity = context.Storage.LoadByOriginKey<IEntity>(originKey);
            if (relatedEntity == null)
            {
                return true;
            }

            // Once the related entity loads, the value is non-empty, even when it has no connected
            // feedbacks.
            return false;
        }

        public IEnumerable<IStorable> SetValue([AllowNull] IContext? context, IEntity entity, CultureInfo culture, string type, [AllowNull] object? value)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
