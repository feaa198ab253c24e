namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	/// <summary>
	/// XML namespace URIs of the configuration documents.
	/// </summary>
	public static class NamespaceUriConstants
	{
		/// <summary>
		/// Version 3 of the configuration schema; the web part adds this namespace to uploaded Tasks
		/// documents that lack one.
		/// </summary>
		public const string V3 = "http://schemas.configuration.example/configuration/v3";
	}
}
