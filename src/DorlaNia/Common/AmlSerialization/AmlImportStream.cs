/*
 * Forwards each read to the wrapped stream and passes its byte count to an optional callback, so a
 * caller can follow progress by summing them. Length and the Position getter pass through, while
 * seeking, writing, resizing and setting Position throw.
 */
using System;
using System.IO;

namespace DorlaNia.Common.AmlSerialization
{
    /// <summary>
    /// Read-only view of the AML input stream that reports the number of bytes of each read to a
    /// progress callback. The wrapped stream stays open: its owner disposes it.
    /// </summary>
    internal sealed class AmlImportStream : Stream
    {
        private readonly Stream _stream;
        private readonly Action<int> _bytesRead;

        internal AmlImportStream(Stream stream, Action<int> bytesRead)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
            // The callback may be null, in which case reads are only forwarded.
            _bytesRead = bytesRead;
        }

        public override bool CanRead => _stream.CanRead;

        /// <summary>
        /// Reported as false even when the wrapped stream can seek, matching Seek and the Position
        /// setter, which throw.
        /// </summary>
        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => _stream.Length;

        public override long Position
        {
            get { return _stream.Position; }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int numberOfBytesRead = _stream.Read(buffer, offset, count);
            // The callback also receives 0 when the end of the stream is reached.
            _bytesRead?.Invoke(numberOfBytesRead);
            return numberOfBytesRead;
        }

        /// <summary>
        /// Nothing is ever written, so there is nothing to flush.
        /// </summary>
        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
