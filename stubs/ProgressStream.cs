// Stand-in for Maps.Common.Various.ProgressStream: a read stream over another stream that raises
// ProgressChanged (percent of the length read) while it is read; after Cancel() the next read throws.
using System;
using System.ComponentModel;
using System.IO;

namespace Maps.Common.Various
{
    public class ProgressStream : Stream
    {
        private readonly Stream innerStream;
        private volatile bool cancelled;
        private int lastPercentage = -1;

        public ProgressStream(Stream innerStream)
        {
            this.innerStream = innerStream;
        }

        public event ProgressChangedEventHandler ProgressChanged;

        public void Cancel()
        {
            cancelled = true;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (cancelled)
                throw new OperationCanceledException("The read was cancelled.");

            int read = innerStream.Read(buffer, offset, count);
            int percentage = innerStream.Length == 0 ? 100 : (int)(innerStream.Position * 100 / innerStream.Length);
            if (percentage != lastPercentage)
            {
                lastPercentage = percentage;
                ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(percentage, null));
            }
            return read;
        }

        public override bool CanRead => innerStream.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => innerStream.Length;

        public override long Position
        {
            get { return innerStream.Position; }
            set { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
            innerStream.Flush();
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
