/*
 * Creates writers with default settings; fully qualified because this class is also XmlWriter.
 */
namespace Unity.Licensing.Infrastructure.FileSystem
{
    public class XmlWriter : IStreamWriterFactory
    {
        public System.Xml.XmlWriter CreateXmlWriter(string path)
        {
            return System.Xml.XmlWriter.Create(path);
        }
    }
}
