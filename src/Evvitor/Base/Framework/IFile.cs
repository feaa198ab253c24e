/*
 * A named stored file with an extension, a MIME type, and get and set methods for its byte
 * content.
 */
namespace Evvitor.Base.Framework
{
    public interface IFile : INamedEntity, IEntity, IStorable
    {
        string Extension { get; set; }

        string MimeType { get; set; }

        byte[] GetData();

        void SetData(byte[] data);
    }
}
