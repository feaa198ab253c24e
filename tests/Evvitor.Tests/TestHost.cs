using System;
using System.Runtime.CompilerServices;

namespace Evvitor.Tests
{
    // The framework reads its settings through WebConfigurationManager, which on Mono replaces the process's
    // configuration system with the web one; outside a web host that one fails on every later read (XmlSerializer,
    // MemoryCache ...). Give it the application paths a web host sets, so it reads the test folder's configuration.
    internal static class TestHost
    {
        [ModuleInitializer]
        internal static void SetWebApplicationPaths()
        {
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
