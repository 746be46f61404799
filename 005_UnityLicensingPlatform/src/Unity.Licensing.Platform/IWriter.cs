/*
 * Declares a contract for writing an array of text lines to a path.
 */
namespace Unity.Licensing.Platform
{
    public interface IWriter
    {
        void Write(string path, string[] lines);
    }
}
