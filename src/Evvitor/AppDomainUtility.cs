/*
 * Reports whether an app domain's APP_CONFIG_FILE setting names a file called WEB, ignoring case
 * and extension; a missing or empty setting gives false.
 */
using System;
using System.IO;

namespace Evvitor;

public static class AppDomainUtility
{
    public static bool IsWebApp(this AppDomain appDomain)
    {
        var appConfigFile = (string)appDomain.GetData("APP_CONFIG_FILE");
        if (string.IsNullOrEmpty(appConfigFile))
            return false;

        return (Path.GetFileNameWithoutExtension(appConfigFile) ?? string.Empty).Equals("WEB", StringComparison.OrdinalIgnoreCase);
    }
}
