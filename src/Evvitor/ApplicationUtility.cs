/*
 * Parses a view-mode string into a Role, ignoring case, and falls back to Viewer when parsing
 * fails.
 */
using System;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor;

public static class ApplicationUtility
{
    public static Role ParseRole(this string viewMode)
    {
        return Enum.TryParse(viewMode, true, out Role role) ? role : Role.Viewer;
    }
}
