namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Defines a generator for a default value equal to the displayed name.
	/// (e.g. used for start value of <see cref="Model.Symbols.IProperty"/>).
	/// </summary>
	public class DisplayNameValueGenerator : ValueGenerator
	{
	}
}
