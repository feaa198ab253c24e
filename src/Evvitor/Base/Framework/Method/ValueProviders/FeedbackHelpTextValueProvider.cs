/*
 * Maps the current release state of a feedback entity to a fixed help text. Three states have a
 * text: assigned to QM, assigned to the responsible person, and approved. Any other state gives
 * null. A missing context or entity, or a blank type, raises a ParameterException. IsEmpty is a
 * null check on GetValue, and the provider is read-only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Services;
using System.Diagnostics.CodeAnalysis;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    /// <summary>
    /// Provides additional help information describing the feedback
    /// </summary>
    public class FeedbackHelpTextValueProvider : IAttributeValueProvider
    {
        #region IAttributeValueProvider Members

        public bool CanWrite([AllowNull] IContext? context, [AllowNull] IEntity? entity, CultureInfo culture, string type)
        {
            return false;
        }

        public object? GetValue([AllowNull] IContext context, [AllowNull] IEntity entity, CultureInfo culture, string type)
        {
            if (context == null)
            {
                throw new ParameterException("context", "GetValue");
            }
            if (entity == null)
            {
                throw new ParameterException("entity", "GetValue");
            }
            if (string.IsNullOrWhiteSpace(type))
            {
                throw new ParameterException("type", "GetValue");
            }

            var behaviour = context.Behaviours.FeedbackBehaviour;
            // The state is compared with the feedback behaviour's state values in turn, and the
            // first match decides the text.
            var state = context.Behaviours.ReleaseBehaviour.GetCurrentState(entity);

            if (state == behaviour.StateAssignedToQM)
            {
                return Resources.FeedbackAssignedToQMInfo;
            }

            if (state == behaviour.StateAssignedToResp)
            {
                return Resources.FeedbackAssignedToRespInfo;
            }

            if (state == behaviour.StateApproved)
            {
                return Resources.FeedbackApprovedInfo;
            }

            return null;
        }

        public bool IsEmpty(IContext? context, IEntity? entity, CultureInfo culture, string type)
        {
            // IsEmpty goes through GetValue, so it raises the same ParameterException on missing
            // input.
            return GetValue(context, entity, culture, type) == null;
        }

        public IEnumerable<IStorable> SetValue([AllowNull] IContext? context, IEntity entity, CultureInfo culture, string type, [AllowNull] object? value)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
