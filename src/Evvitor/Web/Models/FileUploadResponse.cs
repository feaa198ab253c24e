/*
 * Carries an uploaded file's content type, id, location and owner.
 */
namespace Evvitor.Web.Models
{
    public struct FileUploadResponse
    {
        public string ContentType;
        public string Id;
        public string Location;
        public string Owner;
    }
}
