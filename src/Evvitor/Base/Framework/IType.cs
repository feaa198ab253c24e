namespace Evvitor.Base.Framework
{
    /// <summary>
    /// A configured type with a key and a localized display name, description and tool tip.
    /// </summary>
    public interface IType : IKey<string>
    {
    }
}
