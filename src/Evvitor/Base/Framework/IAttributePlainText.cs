/*
 * An attribute that also exposes its value as read-only plain text.
 */
namespace Evvitor.Base.Framework
{
    public interface IAttributePlainText : IAttribute, IStorable
    {
        string PlainTextValue { get; }
    }
}
