using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Licensing.Ipc.Messages;

namespace Unity.Licensing.Ipc
{
    /// <summary>
    /// Messages as UTF-8 JSON objects whose "MessageType" property names the message class.
    /// </summary>
    public class JsonSerializer : ISerializer
    {
        private static readonly Dictionary<string, Type> s_MessageTypes = typeof(Message).Assembly.GetTypes()
            .Where(t => t.Namespace == typeof(Message).Namespace && typeof(Message).IsAssignableFrom(t) && !t.IsGenericTypeDefinition)
            .ToDictionary(t => t.Name);

        public byte[] Serialize(object message)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
        }

        /// <exception cref="JsonException">The bytes are not a JSON object, or its MessageType names no message class.</exception>
        public object Deserialize(byte[] bytes, int index, int length)
        {
            var json = JObject.Parse(Encoding.UTF8.GetString(bytes, index, length));
            var messageType = (string)json.GetValue(nameof(Message.MessageType), StringComparison.OrdinalIgnoreCase);
            if (messageType == null || !s_MessageTypes.TryGetValue(messageType, out var type))
            {
                throw new JsonSerializationException($"Unknown message type: '{messageType}'");
            }

            return json.ToObject(type);
        }
    }
}
