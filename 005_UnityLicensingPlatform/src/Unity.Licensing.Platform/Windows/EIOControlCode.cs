/*
 * Windows DeviceIoControl codes; only the storage property query is declared.
 */
namespace Unity.Licensing.Platform.Windows
{
    public enum EIOControlCode : uint
    {
        /// <summary>IOCTL_STORAGE_QUERY_PROPERTY</summary>
        StorageQueryProperty = 0x002D1400
    }
}
