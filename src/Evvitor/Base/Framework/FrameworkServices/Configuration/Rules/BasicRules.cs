namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	/// <summary>
	/// The reading roles under their user names: a business user reads as a viewer, an ERP
	/// connection has access only. Both see released states only.
	/// </summary>
	public static class BasicRules
	{
		public const Role BusinessUser = Role.Viewer;

		public const Role ERP = Role.Access;
	}
}
