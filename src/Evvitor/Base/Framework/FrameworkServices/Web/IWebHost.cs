/*
 * Web host contract. IRemoteActivator creates instances only of MarshalByRefObject types, which
 * can be used across application domain boundaries, and accepts assemblies by AssemblyName.
 * IWebHost adds starting and stopping listening, shutdown, and its physical and virtual
 * directories.
 */
using System;
using System.Reflection;

namespace Evvitor.Base.Framework.FrameworkServices.Web
{
	public interface IRemoteActivator
	{
		T CreateInstance<T>() where T : MarshalByRefObject;
		void IncludeAssembly( AssemblyName assemblyName );
	}

    public interface IWebHost : IRemoteActivator
    {
        bool IsListening { get; }
		string PhysicalDirectory { get; }
		string VirtualDirectory { get; }

        void InitiateShutdown();
        bool StartListening(string listenerSettings);
        void StopListening();
    }
}
