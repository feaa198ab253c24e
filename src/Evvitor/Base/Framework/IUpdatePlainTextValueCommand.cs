namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Updates the plain text values of the searchable attributes. Has no input.
    /// </summary>
    public interface IUpdatePlainTextValueCommand : ICommandArgs
    {
    }
}
