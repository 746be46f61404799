/*
 * Checks the framing of IPC messages on a stream. Messages written back to back are read back
 * whole, one at a time, even when each read returns only a few bytes. Reading ends when the stream
 * ends between messages and throws when it ends inside one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Unity.Licensing.Ipc;
using Xunit;

namespace Unity.Licensing.Client.Tests.Ipc
{
    public class IpcStreamExtensionsTests
    {
        [Fact]
        public async Task GetMessagesAsync_BackToBackMessagesSplitAcrossReads_YieldsEachWholeMessageThenEndsOnClose()
        {
            var written = new MemoryStream();
            written.WriteMessage(Encoding.UTF8.GetBytes("first message"));
            // Offset 2 and count 6 write only "second" out of "--second--".
            await written.WriteMessageAsync(Encoding.UTF8.GetBytes("--second--"), 2, 6);
            // An empty payload is still a message, and reading it yields an empty string.
            written.WriteMessage(Array.Empty<byte>());

            var messages = new List<string>();
            await foreach (var message in new TrickleStream(written.ToArray()).GetMessagesAsync())
            {
                messages.Add(Encoding.UTF8.GetString(message));
            }

            // The stream ends right after the third message, so the sequence ends cleanly without
            // throwing.
            Assert.Equal(new[] { "first message", "second", "" }, messages);
        }

        [Fact]
        public async Task GetMessagesAsync_PeerClosesInsideAMessage_Throws()
        {
            var written = new MemoryStream();
            written.WriteMessage(Encoding.UTF8.GetBytes("cut short"));

            // Keeps the first 8 bytes, fewer than the 9-byte payload "cut short" alone, so the
            // data ends inside the message whatever the header's size.
            var stream = new TrickleStream(written.ToArray().AsSpan(0, 8).ToArray());

            await Assert.ThrowsAsync<EndOfStreamException>(async () =>
            {
                await foreach (var _ in stream.GetMessagesAsync())
                {
                }
            });
        }

        // gives at most 3 bytes per read, so headers and payloads arrive in pieces; the end of the data is the peer's close
        private class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] data) : base(data) { }

            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 3));
        }
    }
}
