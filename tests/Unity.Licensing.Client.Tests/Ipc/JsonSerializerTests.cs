/*
 * Checks that deserializing IPC bytes throws a JSON exception for each bad input: an unrecognised
 * type name, another type name it refuses, no MessageType at all, and JSON cut off before its
 * closing brace.
 */
using System.Text;
using Newtonsoft.Json;
using Xunit;
using JsonSerializer = Unity.Licensing.Ipc.JsonSerializer;

namespace Unity.Licensing.Client.Tests.Ipc
{
    public class JsonSerializerTests
    {
        private readonly JsonSerializer m_Serializer = new JsonSerializer();

        [Theory]
        [InlineData("{\"MessageType\":\"NoSuchRequest\"}")]
        [InlineData("{\"MessageType\":\"Seat\"}")]
        [InlineData("{\"Id\":\"1\"}")]
        [InlineData("{\"MessageType\":\"HandshakeRequest\"")]
        public void Deserialize_UnknownTypeOrMalformedBytes_Throws(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);

            // ThrowsAny also accepts exceptions derived from JsonException, such as reader or
            // serialization errors.
            Assert.ThrowsAny<JsonException>(() => m_Serializer.Deserialize(bytes, 0, bytes.Length));
        }
    }
}
