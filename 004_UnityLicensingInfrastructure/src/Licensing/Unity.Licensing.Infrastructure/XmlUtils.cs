/*
 * Serializes an object with XmlSerializer for its runtime type into an XML string, and
 * ConvertToXmlDoc parses that string into an XmlDocument.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Unity.Licensing.Infrastructure
{
    public static class XmlUtils
    {
        public static string SerializeToXml(object input)
        {
            if (input == null)
            {
                // A null input gives an empty string, on which ConvertToXmlDoc's LoadXml throws
                // XmlException.
                return string.Empty;
            }

            var serializer = new XmlSerializer(input.GetType());
            string output;
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, input);
                // Rewinds the stream after writing so the reader starts from the first byte.
                stream.Position = 0;
                output = new StreamReader(stream).ReadToEnd();
            }

            return output;
        }

        public static XmlDocument ConvertToXmlDoc(object input)
        {
            var xmlString = SerializeToXml(input);
            var xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(xmlString);
            return xmlDocument;
        }
    }
}
