/*
 * Wraps a stream, passing reads, seeks and position straight to it. Write and SetLength mark it
 * dirty, and Close runs the update action at most once before closing the inner stream.
 * Stream.Dispose calls Close, so disposing it in a using block also triggers the update.
 */
namespace Evvitor.Base.Framework.Services
{
    using System;
    using System.IO;

    /// <summary>
    /// Helper class to update a model package before storing it to the database.
    /// </summary>
    public class UpdateStream : Stream
    {
        private readonly Stream _originStream;
        private readonly Action _update;
        /// <summary>
        /// Set by any Write or SetLength call, even one that writes nothing or keeps the same
        /// length.
        /// </summary>
        private bool _isDirty;

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateStream"/> class.
        /// </summary>
        /// <param name="originStream">Orinigal stream to update.</param>
        /// <param name="update">Action with update before storing the model package.</param>
        public UpdateStream(Stream originStream, Action update)
        {
            this._originStream = originStream ?? throw new ArgumentNullException(nameof(originStream));
            this._update = update ?? throw new ArgumentNullException(nameof(update));
        }

        /// <inheritdoc/>
        public override bool CanRead => this._originStream.CanRead;

        /// <inheritdoc/>
        public override bool CanSeek => this._originStream.CanSeek;

        /// <inheritdoc/>
        public override bool CanWrite => this._originStream.CanWrite && this._update != null;

        /// <inheritdoc/>
        public override long Length => this._originStream.Length;

        /// <inheritdoc/>
        public override long Position { get => this._originStream.Position; set => this._originStream.Position = value; }

        /// <inheritdoc/>
        public override void Close()
        {
            // Flushing first pushes buffered writes to the inner stream before the update action
            // runs.
            this.Flush();
            if (this._isDirty && this._update != null)
            {
                // The flag is cleared before invoking, so a second Close, or a retry after the
                // action throws, does not run the update again.
                this._isDirty = false;
                this._update.Invoke();
            }

            // The inner stream is closed only after the update, so the action can still use it.
            this._originStream.Close();

            base.Close();
        }

        /// <inheritdoc/>
        public override void Flush()
        {
            // Skipped when the inner stream is not writable, which is the case for read-only use.
            if (this._originStream.CanWrite)
            {
                this._originStream.Flush();
            }
        }

        /// <inheritdoc/>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return this._originStream.Read(buffer, offset, count);
        }

        /// <inheritdoc/>
        public override long Seek(long offset, SeekOrigin origin)
        {
            return this._originStream.Seek(offset, origin);
        }

        /// <inheritdoc/>
        public override void SetLength(long value)
        {
            this._isDirty = true;
            this._originStream.SetLength(value);
        }

        /// <inheritdoc/>
        public override void Write(byte[] buffer, int offset, int count)
        {
            this._isDirty = true;
            this._originStream.Write(buffer, offset, count);
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            // The inner stream is disposed along with the wrapper.
            this._originStream.Dispose();
            base.Dispose(disposing);
        }
    }
}
