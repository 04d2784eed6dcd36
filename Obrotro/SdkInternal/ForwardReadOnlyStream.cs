using System.IO;

namespace SdkInternal
{
    /// <summary>
    /// Provides a read only stream capable of forwards only, no random access reading of a stream of bytes.
    /// </summary>
    internal abstract class ForwardReadOnlyStream : Stream
    {
        /// <summary>See base class.</summary>
        public override bool CanRead         { get { return true; } }

        /// <summary>See base class.</summary>
        public override bool CanSeek         { get { return false; } }

        /// <summary>See base class.</summary>
        public override bool CanTimeout      { get { return false; } }

        /// <summary>See base class.</summary>
        public override bool CanWrite        { get { return false; } }

        /// <summary>See base class.</summary>
        public override long Length          { get { throw new System.NotSupportedException(); } }

        /// <summary>See base class.</summary>
        public override long Position
        {
            get { throw new System.NotSupportedException(); }
            set { throw new System.NotSupportedException(); }
        }

        /// <summary>See base class.</summary>
        public override void Flush()
        {}

        /// <summary>See base class.</summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>See base class.</summary>
        public override void SetLength(long value)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>See base class.</summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new System.NotSupportedException();
        }
    }
}
