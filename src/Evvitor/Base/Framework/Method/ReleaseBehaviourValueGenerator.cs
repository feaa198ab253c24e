namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Defines a value provider that assigns the current release behaviour value.
	/// </summary>
	public class ReleaseBehaviourValueGenerator : ValueGenerator
	{
	}
}
