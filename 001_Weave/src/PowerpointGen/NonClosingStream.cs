/*
 * Wraps another stream and passes every read, write, seek, length and position call straight
 * through to it. Code that disposes the wrapper therefore leaves the inner stream open and still
 * usable.
 */
using System.IO;

namespace PowerpointGen
{
    public sealed class NonClosingStream : Stream
    {
        private Stream _inner;

        public NonClosingStream(Stream inner) { _inner = inner; }

        public override bool CanRead => _inner.CanRead;
        public override bool CanSeek => _inner.CanSeek;
        public override bool CanWrite => _inner.CanWrite;
        public override long Length => _inner.Length;
        public override long Position
        {
            get => _inner.Position;
            set => _inner.Position = value;
        }

        public override void Flush() => _inner.Flush();
        public override int Read(byte[] buffer, int offset, int count)
            => _inner.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin)
            => _inner.Seek(offset, origin);
        public override void SetLength(long value) => _inner.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count)
            => _inner.Write(buffer, offset, count);

        /// <summary>
        /// On explicit disposal the inner stream is only flushed, so pending writes reach it.
        /// _inner itself is never disposed here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _inner.Flush();
            base.Dispose(disposing);
        }
    }
}
