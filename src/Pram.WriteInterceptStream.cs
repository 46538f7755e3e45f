/*
 * A stream wrapper that forwards every write to the target stream unchanged and also splits the
 * written bytes into lines at LF. Each completed, non-empty line is reported to a callback as
 * UTF-8 text with any trailing CR removed. Close reports a final line that has no terminating LF.
 * Reads, length and position are forwarded to the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Pram
{
    public class WriteInterceptStream : Stream
    {
        readonly Stream targetStream;
        readonly Action<string> onWriteLine;
        /// <summary>
        /// Bytes are kept across Write calls, so a line split over several writes, or a multi-byte
        /// UTF-8 character split across writes, is decoded as one piece.
        /// </summary>
        readonly List<byte> accumulatedDataSinceLastLineBreak = new List<byte>();

        public WriteInterceptStream(Stream targetStream, Action<string> onWriteLine)
        {
            this.targetStream = targetStream;
            this.onWriteLine = onWriteLine;
        }

        public override void Close()
        {
            // The partial line is reported before the target is closed; Flush does not report it.
            FlushLineBuffer();
            targetStream.Close();
            base.Close();
        }

        public override void Flush()
        {
            targetStream.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            targetStream.SetLength(value);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return targetStream.Read(buffer, offset, count);
        }

        void FlushLineBuffer()
        {
            var accumulatedData = accumulatedDataSinceLastLineBreak.ToArray();
            // Consecutive LFs leave the buffer empty, so blank lines produce no callback.
            if (accumulatedData.Length == 0)
                return;

            var countToWrite = accumulatedData.Length;

            // For example, "ab\r" is reported as "ab", and a lone "\r" is discarded without a
            // callback.
            if (accumulatedData.Last() == 13) //if it ends on a "\r" character we don't want to write the \r
            {
                --countToWrite;
                if (countToWrite == 0)
                {
                    accumulatedDataSinceLastLineBreak.Clear();
                    return;
                }
            }

            onWriteLine(Encoding.UTF8.GetString(accumulatedData, 0, countToWrite));
            accumulatedDataSinceLastLineBreak.Clear();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // The target receives the data before any callback for lines completed by this write.
            targetStream.Write(buffer, offset, count);

            for (int i = 0; i < count; i++)
            {
                var data = buffer[offset + i];
                if (data == 10)
                    FlushLineBuffer();
                else
                    accumulatedDataSinceLastLineBreak.Add(data);
            }
        }

        public override bool CanRead => targetStream.CanRead;

        /// <summary>
        /// Seeking is refused here, but setting Position is still passed to the target.
        /// </summary>
        public override bool CanSeek => false;

        public override bool CanWrite => targetStream.CanWrite;

        public override long Length => targetStream.Length;

        public override long Position
        {
            get => targetStream.Position;

            set => targetStream.Position = value;
        }
    }
}
