/*
 * Creates a System.Xml.XmlWriter for a file path; FileSystem.XmlWriter implements it.
 */
namespace Unity.Licensing.Infrastructure.FileSystem
{
    public interface IStreamWriterFactory
    {
        System.Xml.XmlWriter CreateXmlWriter(string path);
    }
}
