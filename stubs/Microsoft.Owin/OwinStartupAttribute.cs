// Stands in for OwinStartupAttribute of Microsoft.Owin (not served, see Owin/IAppBuilder.cs): names the class whose
// Configuration(IAppBuilder) method sets up the OWIN pipeline. No OWIN host runs here to read it.
using System;

namespace Microsoft.Owin
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class OwinStartupAttribute : Attribute
    {
        public OwinStartupAttribute(Type startupType)
            : this(string.Empty, startupType)
        {
        }

        public OwinStartupAttribute(string friendlyName, Type startupType)
        {
            FriendlyName = friendlyName;
            StartupType = startupType;
        }

        public string FriendlyName { get; }

        public Type StartupType { get; }
    }
}
