/*
 * Contract for turning a ContextToken into an IDiagram.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Serialization.Bpml.Reader.Converter
{
    public interface IDiagramConverter
    {
        IDiagram Convert(ContextToken token);
    }
}
