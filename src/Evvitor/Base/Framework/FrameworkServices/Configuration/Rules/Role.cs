namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	/// <summary>
	/// Deactivated is -1, which sets every bit; in a bitwise test it matches every role.
	/// </summary>
	public enum Role
	{
		Deactivated	  = -1 << 0,
		/// <summary>
		/// Access is 0; roles from Viewer (1) up to Administrator (32) are single bits.
		/// </summary>
		Access		  = 0 << 0,
		Viewer		  = 1 << 0,
		Editor		  = 1 << 1,
		Approver      = 1 << 2,
		Analyzer	  = 1 << 3,
		Architect	  = 1 << 4,
		Administrator = 1 << 5,
		/// <summary>
		/// No role: it restricts nothing, and nobody is in it.
		/// </summary>
		None		  = 1 << 6,
		/// <summary>
		/// The role is not known, e.g. without a user; it gets what a viewer gets.
		/// </summary>
		Unknown		  = 1 << 7
	}
}
