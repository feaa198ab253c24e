using System.Reflection;
using System.Runtime.InteropServices;

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle("Evvitor.Plugin.XlsSerialization")]
[assembly: AssemblyDescription("Plugin with functionality to serialize data from Excel XLS/XLSX documents and deserelize data to Excel XLSX documents.")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("soltavia ag")]
[assembly: AssemblyProduct("Evvitor.Plugin.XlsSerialization")]
[assembly: AssemblyCopyright("Copyright © 2009-2016 soltavia ag")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

// Setting ComVisible to false makes the types in this assembly not visible 
// to COM components.  If you need to access a type in this assembly from 
// COM, set the ComVisible attribute to true on that type.
[assembly: ComVisible(false)]

// The following GUID is for the ID of the typelib if this project is exposed to COM.
[assembly: Guid("C17DC65C-F45A-4ac6-8794-ED20A6813583")]

// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
//
// You can specify all the values or you can default the Build and Revision Numbers 
// by using the '*' as shown below:

[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.291.0")]
