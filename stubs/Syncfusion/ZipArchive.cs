// Stands in for ZipArchive and ZipArchiveItem of Syncfusion.Compression.Zip (commercial, not served): opens a zip
// stream and hands out its entries by name, through System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;

namespace Syncfusion.Compression.Zip
{
    public class ZipArchive : IDisposable
    {
        private System.IO.Compression.ZipArchive _archive;

        public void Open(Stream stream, bool closeStream)
        {
            _archive = new System.IO.Compression.ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: !closeStream);
        }

        public ZipArchiveItem this[string itemName]
        {
            get
            {
                var entry = _archive?.GetEntry(itemName);
                if (entry == null)
                    return null;
                var data = new MemoryStream();
                using (var entryStream = entry.Open())
                    entryStream.CopyTo(data);
                data.Position = 0;
                return new ZipArchiveItem(entry.FullName, data);
            }
        }

        public void Dispose() => _archive?.Dispose();
    }

    public class ZipArchiveItem
    {
        internal ZipArchiveItem(string itemName, Stream dataStream)
        {
            ItemName = itemName;
            DataStream = dataStream;
        }

        public string ItemName { get; }

        public Stream DataStream { get; }
    }
}
