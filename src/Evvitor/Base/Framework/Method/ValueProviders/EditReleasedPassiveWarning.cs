/*
 * Returns a fixed warning text when an administrator views a release cycle element whose state
 * attribute equals the release behaviour's show state, and null otherwise. IsEmpty is true exactly
 * when GetValue returns null. The provider is read-only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    /// <summary>
    /// Warns the user, when they intend to edit a released, but passive element as an admin
    /// </summary>
    public class EditReleasedPassiveWarning : IAttributeValueProvider
    {
        #region IAttributeValueProvider Members

        public bool CanWrite([AllowNull] IContext? context, [AllowNull] IEntity? entity, CultureInfo culture, string type)
        {
            return false;
        }

        public object? GetValue([AllowNull] IContext? context, IEntity? entity, CultureInfo culture, string type)
        {
            var releaseBehaviour = context?.Behaviours?.ReleaseBehaviour;
            if (releaseBehaviour == null)
            {
                return null;
            }

            var cycleElementType = releaseBehaviour.GetReleaseCycleElementType(entity);

            // Entities without a release cycle element type never get the warning.
            if (cycleElementType == null)
            {
                return null;
            }

            // Both conditions must hold: the current user is an administrator, and the state
            // attribute, read without a culture, equals StateShow.
            var isLocked = UserUtility.IsAdmin(releaseBehaviour.GetCurrentUser()) && entity.GetAttributeValue<string>(cycleElementType.StateAttribute, null) == releaseBehaviour.StateShow;
            if (!isLocked)
            {
                return null;
            }

            return Resources.EditReleasedPassiveWarning;
        }

        public bool IsEmpty(IContext? context, IEntity? entity, CultureInfo culture, string type)
        {
            return GetValue(context, entity, culture, type) == null;
        }

        public IEnumerable<IStorable> SetValue([AllowNull] IContext? context, IEntity? entity, CultureInfo culture, string type, [AllowNull] object? value)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
