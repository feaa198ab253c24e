/*
 * Labels an entity's change type from its release state: released entities read as new or revised,
 * expired ones as expired, and all others as unspecified. A missing context, entity or release
 * behaviour gives null, and IsEmpty reports exactly those same cases as empty.
 */
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class ChangeTypeValueProvider : IAttributeValueProvider
    {
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (context == null)
            {
                return null;
            }

            if (entity == null)
            {
                return null;
            }

            ReleaseCycleBehaviourBase behaviour = context.Behaviours.ReleaseBehaviour;
            if (behaviour == null)
            {
                return null;
            }

            if (behaviour.IsInState(entity, behaviour.StateReleased))
            {
                // System.Version compares every component, so only a version equal to 1.0 with no
                // build or revision part reads as new. Values such as 1.0.0 or 2.0 read as
                // revised.
                return behaviour.GetVersion(entity) == new Version(1, 0)
                    ? Resources.ChangeTypeValueProvider_New
                    : Resources.ChangeTypeValueProvider_Revised;
            }
            // This is checked only after the released state, so an entity the behaviour reports in
            // both states gets the released label.
            if (behaviour.IsInState(entity, behaviour.StateExpired))
            {
                return Resources.ChangeTypeValueProvider_Expired;
            }
            return Resources.ChangeTypeValueProvider_Unspecified;
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (context == null)
            {
                return true;
            }

            if (entity == null)
            {
                return true;
            }

            ReleaseCycleBehaviourBase behaviour = context.Behaviours.ReleaseBehaviour;
            if (behaviour == null)
            {
                return true;
            }

            // Once a behaviour is resolved, GetValue always produces one of the labels, so the
            // value is never empty past these guards.
            return false;
        }

        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
        {
            throw new NotSupportedException();
        }
    }
}
