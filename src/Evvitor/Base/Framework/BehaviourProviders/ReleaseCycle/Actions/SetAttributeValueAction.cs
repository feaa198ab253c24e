/*
 * Writes one configured attribute on the entity during a release-cycle transition. The value
 * depends on the mode: the acting user's origin key, the current local time, or a fixed value from
 * the settings. The constructor reads the Attribute, AttributeValueMode and optional Value
 * settings and resolves the attribute type once. Execute then checks that type against the mode
 * and returns false without writing when they do not fit.
 */
using System;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
    public class SetAttributeValueAction : WorkflowActionBase
    {
        private readonly string _attribute;
        private readonly IAttributeType _attributeType;
        private readonly AttributeValueMode _attributeValueMode;
        private readonly string _settingValue;

        public SetAttributeValueAction(IContext context, WorkflowActionSettings settings) : base(settings)
        {
            if (settings == null) throw new ParameterException(nameof(settings), ".ctor");

            if (!settings.TryGetValue("Attribute", out var setting))
            {
                throw new WorkflowActionException(@"The setting 'Attribute' is missing.");
            }
            _attribute = setting.Value;
            // Application attribute types are looked up first. The context method's attribute
            // types are tried only when no application attribute type matches.
            _attributeType = StorageAttributes.GetApplicationAttributeType(_attribute);
            if (_attributeType == null)
            {
                context.Method.TryGetAttributeType(_attribute, out _attributeType);
            }

            // The mode must parse as one of the three enum members, for example CurrentUser. A
            // missing or unparsable mode throws at construction instead of failing at each
            // execution.
            if (!settings.TryGetValue("AttributeValueMode", out setting) || !Enum.TryParse(setting.Value, out AttributeValueMode attributeValueMode))
            {
                throw new WorkflowActionException(@"The setting 'AttributeValueMode' is missing or invalid");
            }
            _attributeValueMode = attributeValueMode;
            // Value is optional and stays null when the setting is absent.
            _settingValue = settings.TryGetValue("Value", out setting) ? setting.Value : null;
        }

        private enum AttributeValueMode
        {
            CurrentUser,
            CurrentDateTime,
            FromSetting
        }

        public override bool Execute(IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
        {
            if (context == null) throw new ParameterException(nameof(context), nameof(Execute));
            if (entity == null) throw new ParameterException(nameof(entity), nameof(Execute));
            if (user == null) throw new ParameterException(nameof(user), nameof(Execute));

            switch (_attributeValueMode)
            {
                case AttributeValueMode.CurrentUser:
                    // A user key fits only a linked-entity attribute; any other data type makes
                    // the action fail without writing.
                    if (_attributeType.DataType != AttributeDataType.LinkedEntity)
                    {
                        return false;
                    }
                    entity.SetAttributeValue(_attribute, user.OriginKey);
                    break;
                case AttributeValueMode.CurrentDateTime:
                    // DateTime.Now is local server time and is written the same way to date, time
                    // and timestamp attributes.
                    if (_attributeType.DataType != AttributeDataType.Date &&
                       _attributeType.DataType != AttributeDataType.Time &&
                       _attributeType.DataType != AttributeDataType.Timestamp)
                    {
                        return false;
                    }
                    entity.SetAttributeValue(_attribute, DateTime.Now);

                    break;
                case AttributeValueMode.FromSetting:
                     // The raw setting string is the starting value. It is deserialized to the
                     // attribute's storage data type unless it is null or the type is
                     // ISelectableValue, in which case the string is stored as it is.
                     var value = (object) _settingValue;
                    try
                    {
                        var type = context.Storage.GetStorageDataType(_attribute);
                        if (_settingValue != null && type != typeof(ISelectableValue))
                        {
                            value = FrameworkServices.ExternalServices.Serializer.Deserialize(_settingValue, type);
                        }
                    }
                    catch
                    {
                    }
                    // A deserialization error leaves the raw string in place, and a null result
                    // from a non-null setting is also replaced by the raw string. Only a missing
                    // Value setting writes null.
                    if (value == null && _settingValue != null)
                    {
                        value = _settingValue;
                    }
                    entity.SetAttributeValue(_attribute, value);

                    break;
                default:
                    return false;
            }

            return true;
        }
    }
}
