/*
 * Copies the values of one configured attribute type from a version entity onto the element
 * container that the release behaviour returns for it, as a per-entity converter operation. The
 * constructor reads the attribute type from the operation settings and captures the release
 * behaviour from the context. Run returns false without changes if either is missing, if the
 * entity is not a version entity, or if no container is found.
 */
using System;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    internal class CopyAttributeToContainer : CustomEntityOperationBase
    {
        private readonly string _attributeType;

        private readonly ReleaseCycleBehaviourBase _releaseBehaviour;

        private readonly OperationSetting _settings;

        public CopyAttributeToContainer(IContext context, OperationSetting settings)
            : base()
        {
            _settings = settings;

            if (_settings != null)
            {
                // A missing "AttributeType" key, or null settings, leaves the type null, which
                // makes every Run return false.
                _attributeType = _settings.TryGetValue("AttributeType", out KeyValueSetting setting) ? setting.Value : null;
            }

            _releaseBehaviour = context.Behaviours.ReleaseBehaviour;
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if (string.IsNullOrEmpty(_attributeType) || _releaseBehaviour == null)
            {
                return false;
            }

            if (!_releaseBehaviour.IsVersionEntity(entity.Type, false))
            {
                return false;
            }

            var container = _releaseBehaviour.GetElementContainer(entity);
            if (container == null)
            {
                return false;
            }

            // Each attribute of the configured type is copied with its own culture, so an
            // attribute held in two cultures gives two writes on the container. A write that
            // throws is skipped, the loop goes on with the next attribute, and the result stays
            // true.
            foreach (var attribute in entity.GetAttributes(StorageUtility.YieldThis(_attributeType)))
            {
                try
                {
                    container.SetAttributeValue(attribute.Type, attribute.Culture, attribute.Value);
                }
                catch (Exception)
                {
                }
            }

            return true;
        }
    }
}
