namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Defines a generator for default values of attributes.
	/// </summary>
	/// <remarks>
	/// Never prpvide a setter for <see cref="Value"/>, because
	/// different generators will have a different notion of what their
	/// value is and what is called a value in the meta model is not always equal.
	/// </remarks>
	public abstract class ValueGenerator
	{
	}
}
