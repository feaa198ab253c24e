/*
 * An attribute whose plain-text form can be updated from a given string.
 */
namespace Evvitor.Base.Framework
{
    public interface IAttributePlainTextUpdater : IAttribute, IStorable
    {
        void UpdatePlainText(string plainText);
    }
}
