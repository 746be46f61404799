using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Unity.Licensing.Ipc.Messages;
using Xunit;
using JsonSerializer = Unity.Licensing.Ipc.JsonSerializer;

namespace Unity.Licensing.Client.Tests.Ipc
{
    public class JsonSerializerTests
    {
        private readonly JsonSerializer m_Serializer = new JsonSerializer();

        [Fact]
        public void Deserialize_RequestAsAClientWritesIt_ReturnsTheClassItsMessageTypeNames()
        {
            var bytes = Encoding.UTF8.GetBytes("xx{\"MessageType\":\"HandshakeRequest\",\"Id\":\"7\",\"ProtocolVersion\":\"1.6\",\"UserAgent\":\"UnityEditor/6000.0\"}yy");

            var request = Assert.IsType<HandshakeRequest>(m_Serializer.Deserialize(bytes, 2, bytes.Length - 4));

            Assert.Equal(("HandshakeRequest", "7", "1.6", "UnityEditor/6000.0"), (request.MessageType, request.Id, request.ProtocolVersion, request.UserAgent));
        }

        [Fact]
        public void SerializedResponse_ReadsBackAsTheSameResponse()
        {
            var response = new UpdateLicenseResponseV2
            {
                Id = "9",
                ResponseCode = 207,
                Results = new[] { new SubStatus { Id = "ulf", StatusCode = 1404, Message = "No ULF license found." } }
            };

            var bytes = m_Serializer.Serialize(response);
            var read = Assert.IsType<UpdateLicenseResponseV2>(m_Serializer.Deserialize(bytes, 0, bytes.Length));

            Assert.Equal(("UpdateLicenseResponseV2", "9", 207), (read.MessageType, read.Id, read.ResponseCode));
            Assert.Equal(1404, read.Results.Single().StatusCode);
        }

        [Theory]
        [InlineData("{\"MessageType\":\"NoSuchRequest\"}")]
        [InlineData("{\"MessageType\":\"Seat\"}")]
        [InlineData("{\"Id\":\"1\"}")]
        [InlineData("{\"MessageType\":\"HandshakeRequest\"")]
        [InlineData("not json")]
        public void Deserialize_UnknownTypeOrMalformedBytes_Throws(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);

            Assert.ThrowsAny<JsonException>(() => m_Serializer.Deserialize(bytes, 0, bytes.Length));
        }
    }
}
