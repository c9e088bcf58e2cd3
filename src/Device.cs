namespace WelleNia
{
    /// <summary>
    /// A device configuration: its description and the folder that holds its Asset and Firmware.
    /// </summary>
    public class Device
    {
        public DeviceInfo DeviceInfo { get; set; }
        public string Path { get; set; }
    }
}
