/*
 * Wraps a parsed JSON object so that top-level keys can be set and the whole written back as
 * indented JSON. Blank input starts from an empty object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Unity.Licensing.Platform
{
    /// <summary>
    /// A JSON configuration document whose top-level values can be set.
    /// </summary>
    public class JsonConfigurationData
    {
        private readonly JObject m_Data;

        public JsonConfigurationData(string json)
        {
            m_Data = string.IsNullOrWhiteSpace(json) ? new JObject() : JObject.Parse(json);
        }

        public void SetValue(string key, object value)
        {
            // A null value becomes JSON null rather than removing the key.
            m_Data[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }

        public string GetJsonString => m_Data.ToString(Formatting.Indented);
    }
}
