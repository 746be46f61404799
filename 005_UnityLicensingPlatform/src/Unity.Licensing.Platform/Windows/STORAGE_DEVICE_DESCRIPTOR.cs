using System.Runtime.InteropServices;


namespace Unity.Licensing.Platform.Windows
{
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct STORAGE_DEVICE_DESCRIPTOR
    {
        private const int k_RawDevicePropertiesSize = 1024;

        public uint Version;
        public uint Size;
        public byte DeviceType;
        public byte DeviceTypeModifier;
        public byte RemovableMedia;
        public byte CommandQueueing;
        public int VendorIdOffset;
        public int ProductIdOffset;
        public int ProductRevisionOffset;

        /// <summary>
        /// Offset of the serial number from the start of the descriptor.
        /// </summary>
        public int SerialNumberOffset;

        public int BusType;
        public int RawPropertiesLength;

        /// <summary>
        /// The strings the offsets point to.
        /// </summary>
        public fixed byte RawDeviceProperties[k_RawDevicePropertiesSize];
    }
}
