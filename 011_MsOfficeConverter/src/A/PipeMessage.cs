/*
 * Sends and receives UTF-8 text over a pipe stream, framing each message as a 4-byte big-endian
 * length followed by the payload bytes. A subclass assigns Stream and then calls SetupBuffers;
 * reads and writes before that meet null buffers. Errors are reported as false instead of
 * exceptions, so callers check each return value. Disposal closes the stream only on an explicit
 * Dispose, and the finalizer just drops the buffers.
 */
using System;
using System.IO.Pipes;
using System.Text;
using MsOfficeConverter;

namespace A
{
    abstract class PipeMessage : Disposable
    {
        private readonly UTF8Encoding encoding = new UTF8Encoding();

        private byte[] inBuffer;
        private byte[] outBuffer;
        private PipeStream stream;
        
        protected PipeMessage()
        {
        }

        ~PipeMessage()
        {
            Dispose(false);
        }

        public bool IsConnected
        {
            get { return Stream != null && Stream.IsConnected; }
        }

        protected PipeStream Stream
        {
            get { return stream; }
            set { stream = value; }
        }

        /// <summary>
        /// Returns true only for a non-empty decoded string. Any read error, short header, bad
        /// length or end of stream yields false with message left empty.
        /// </summary>
        public bool ReadMessage(out string message)
        {
            int offset = 0;

            message = string.Empty;

            int ReadBytes;

            //read message size
            try
            {
                ReadBytes = Stream.Read(inBuffer, offset, sizeof(Int32));
            }
            catch (Exception)
            {
                return false;
            }

            // A header that ends the pipe message leaves no payload to read, so it counts as
            // failure.
            if (ReadBytes < sizeof(Int32) || Stream.IsMessageComplete)
            {
                return false;
            }

            int MessageSize = 0;

            // Big-endian decode: bytes 00 00 01 02 give 258. A first byte of 0x80 or more makes
            // the value negative, which the next check rejects.
            for (int I = 0; I < sizeof(Int32); I++)
            {
                MessageSize |= (inBuffer[I] << ((3 - I) * 8));
            }

            // The upper bound keeps MessageSize + 4 below int overflow in the buffer size computed
            // next.
            if (MessageSize <= 0 || MessageSize > int.MaxValue - sizeof(Int32))
            {
                return false;
            }

            if (inBuffer.Length < MessageSize + 4)
            {
                try
                {
                    inBuffer = new byte[MessageSize + sizeof(Int32)];
                }
                catch (OutOfMemoryException)
                {
                    return false;
                }
            }

            // The buffer is at least MessageSize + 4 long, so this index is always in range.
            inBuffer[MessageSize] = 0;

            try
            {
                // The payload is read from offset 0 and overwrites the header bytes, which are no
                // longer needed.
                ReadBytes = Stream.Read(inBuffer, offset, MessageSize);
            }
            catch (Exception)
            {
                return false;
            }

            if (ReadBytes == 0)
            {
                return false;
            }

            int CurrentMessageSize = MessageSize;
            // Reads may return fewer bytes than asked. For 100 bytes with a first read of 60,
            // offset becomes 60 and 40 more are requested. A zero-byte read means the stream ended
            // early.
            while (ReadBytes < MessageSize)
            {
                try
                {
                    offset += ReadBytes;

                    MessageSize -= ReadBytes;

                    ReadBytes = Stream.Read(inBuffer, offset, MessageSize);
                    if (ReadBytes == 0)
                    {
                        return false;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }

            try
            {
                // CurrentMessageSize keeps the full length because MessageSize was reduced inside
                // the loop.
                message = encoding.GetString(inBuffer, 0, CurrentMessageSize);
            }
            catch (ArgumentException)
            {
                return false;
            }

            return !string.IsNullOrEmpty(message);
        }

        public bool WriteMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return false;
            }

            int MessageSize = encoding.GetByteCount(message);

            // The buffer grows to fit and never shrinks. The header is the same big-endian form
            // ReadMessage expects, so 258 is written as 00 00 01 02.
            int OutBufferSize = sizeof(Int32) + MessageSize;

            if (outBuffer.Length < OutBufferSize)
            {
                outBuffer = new byte[OutBufferSize];
            }

            for (int I = 0; I < sizeof(Int32); I++)
            {
                outBuffer[I] = Convert.ToByte((MessageSize >> ((3 - I) * 8)) & 0xFF);
            }

            try
            {
                int CharBytes = encoding.GetBytes(message, 0, message.Length, outBuffer, sizeof(Int32));
                Stream.Write(outBuffer, 0, OutBufferSize);
                Stream.Flush();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Nulling Stream makes IsConnected false and makes repeated calls do nothing.
        /// </summary>
        public virtual void CloseConnection()
        {
            if (Stream != null)
            {
                Stream.Close();
                Stream.Dispose();
                Stream = null;
            }
        }

        protected void SetupBuffers()
        {
            // Reads Stream.InBufferSize, so Stream must already be set. Both buffers get at least
            // 65535 bytes.
            inBuffer = new byte[Math.Max(Stream.InBufferSize, 65535)];
            outBuffer = new byte[inBuffer.Length];
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!Disposed)
                {
                    if (disposing)
                    {
                        CloseConnection();
                    }
                    inBuffer = null;
                    outBuffer = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
