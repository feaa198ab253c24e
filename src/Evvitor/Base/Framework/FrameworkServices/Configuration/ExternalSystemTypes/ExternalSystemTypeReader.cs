namespace Evvitor.Base.Framework.FrameworkServices.Configuration.ExternalSystemTypes
{
	/// <summary>
	/// Names under which an <see cref="ExternalSystemType"/> definition is read from and written to XML.
	/// </summary>
	public static class ExternalSystemTypeReader
	{
		public const string ExternalSystemTypeElementName = "ExternalSystemType";

		public const string ExternalSystemTypeNamespace = ConfigurationUtility.ConfigNS;
	}
}
