/*
 * Bulk entity carrying a file's name, extension, MIME type and raw bytes. GetData and SetData hand
 * the array itself in and out without copying it.
 */
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations
{
    public class BulkFile : BulkEntity, IFile
    {
        BulkData bulkData;

        private byte[] _data;

        public BulkFile()
        {
        }

        public BulkFile(BulkData bulkData, string name, byte[] data)
            : base(bulkData)
        {
            this.bulkData = bulkData;
            this.Name = name;
            this._data = data;
        }

        public string Extension { get; set; }

        public string MimeType { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Returns the stored array, so changing its bytes changes this file's data.
        /// </summary>
        public byte[] GetData()
        {
            return _data;
        }

        public void SetData(byte[] data)
        {
            _data = data;
        }
    }
}
