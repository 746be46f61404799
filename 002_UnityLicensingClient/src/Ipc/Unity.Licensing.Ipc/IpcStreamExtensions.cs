using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Licensing.Ipc
{
    /// <summary>
    /// Message framing on a stream: each message is a 4-byte little-endian payload length followed by the payload.
    /// </summary>
    public static class IpcStreamExtensions
    {
        private const int k_HeaderSize = 4;

        /// <summary>
        /// Yields each whole message read from the stream; ends when the peer closes the stream between messages.
        /// </summary>
        /// <exception cref="EndOfStreamException">The peer closed the stream in the middle of a message.</exception>
        public static async IAsyncEnumerable<byte[]> GetMessagesAsync(this Stream stream, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var header = new byte[k_HeaderSize];
            while (true)
            {
                var read = await stream.ReadAtLeastAsync(header, k_HeaderSize, false, cancellationToken);
                if (read == 0)
                {
                    yield break;
                }
                if (read < k_HeaderSize)
                {
                    throw new EndOfStreamException("Stream closed inside a message header.");
                }

                var length = BinaryPrimitives.ReadInt32LittleEndian(header);
                if (length < 0)
                {
                    throw new InvalidDataException($"Invalid message length: {length}");
                }

                var message = new byte[length];
                await stream.ReadExactlyAsync(message, cancellationToken);
                yield return message;
            }
        }

        public static void WriteMessage(this Stream stream, byte[] bytes, int offset = 0, int? count = null)
        {
            stream.Write(Frame(bytes, offset, count));
            stream.Flush();
        }

        public static async Task WriteMessageAsync(this Stream stream, byte[] bytes, int offset = 0, int? count = null)
        {
            await stream.WriteAsync(Frame(bytes, offset, count));
            await stream.FlushAsync();
        }

        // header and payload in one buffer, so one write puts the whole message on the stream
        private static byte[] Frame(byte[] bytes, int offset, int? count)
        {
            var length = count ?? bytes.Length - offset;
            var frame = new byte[k_HeaderSize + length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, length);
            Array.Copy(bytes, offset, frame, k_HeaderSize, length);
            return frame;
        }
    }
}
