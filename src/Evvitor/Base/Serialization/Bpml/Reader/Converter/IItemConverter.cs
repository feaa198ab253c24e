/*
 * Contract for turning a ContextToken into an IItem.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Serialization.Bpml.Reader.Converter
{
    public interface IItemConverter
    {
        IItem Convert(ContextToken token);
    }
}
