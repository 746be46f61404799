/*
 * Query kind; PropertyStandardQuery (0) asks for the property's data itself.
 */
namespace Unity.Licensing.Platform.Windows
{
    public enum STORAGE_QUERY_TYPE
    {
        PropertyStandardQuery = 0
    }
}
