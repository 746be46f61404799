/*
 * Storage property selector; StorageDeviceProperty (0) requests the device descriptor.
 */
namespace Unity.Licensing.Platform.Windows
{
    public enum STORAGE_PROPERTY_ID
    {
        StorageDeviceProperty = 0
    }
}
