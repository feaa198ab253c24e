namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	/// <summary>
	/// Shared values of the configuration objects that a storage keeps as XML.
	/// </summary>
	public static class ConfigurationUtility
	{
		/// <summary>
		/// The XML namespace of the configuration documents (LayoutConfig, RenameableStrings, Validator, ...).
		/// </summary>
		public const string ConfigNS = "http://schemas.vendor.example/configuration/v3";
	}
}
