namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	/// <summary>
	/// The target namespaces of the configuration schemas.
	/// </summary>
	public static class XsdNamespaces
	{
		public const string Configuration_v3 = "http://schemas.vendor.example/configuration/v3";
	}
}
