/*
 * Contract for turning a ContextToken into an IShape, with an IDiagram passed alongside.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Serialization.Bpml.Reader.Converter
{
    public interface IShapeConverter
    {
        IShape Convert(ContextToken token, IDiagram diagram);
    }
}
