namespace WelleNia
{
    /// <summary>
    /// One device configuration's description, read from the device.xml file in its folder.
    /// </summary>
    public class DeviceInfo
    {
        public string Name { get; set; }
        /// <summary>
        /// Names the device's folder and is what SupportedDeviceConfigs lists.
        /// </summary>
        public string ProjectName { get; set; }
        /// <summary>
        /// Written family-revision, e.g. EX1-A; the family picks the native library.
        /// </summary>
        public string HwVersion { get; set; }
        /// <summary>
        /// The firmware version that the folder ships.
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// The firmware file name in the device folder; empty when none ships.
        /// </summary>
        public string Firmware { get; set; }
        /// <summary>
        /// The image file name in the device folder.
        /// </summary>
        public string Asset { get; set; }
        public bool CleanNV { get; set; }
        public bool NoBattery { get; set; }
        /// <summary>
        /// Bluetooth addresses that start with these hex digits (colons ignored) belong to this
        /// device.
        /// </summary>
        public string AddressPrefix { get; set; }
    }
}
