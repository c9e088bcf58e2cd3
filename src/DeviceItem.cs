/*
 * Pairs a device's bluetooth entry and info with its data folder; image and firmware paths join
 * that folder with names from DeviceInfo, and battery level is 0 without battery info.
 */
using System.IO;

namespace WelleNia
{
    public class DeviceItem
    {
        public DeviceInfo DeviceInfo { get; set; }
        public BLUETOOTH_DEVICE_INFO BtDevice { get; set; }
        public string DataPath { get; set; }
        public string ImageSource => Path.Combine(DataPath, DeviceInfo.Asset);
        public string FirmwareSource => Path.Combine(DataPath, DeviceInfo.Firmware);
        public string CurrentVersion { get; set; }
        public BatteryInfo BatteryInfo { get; set; }
        public int BatteryLevel => BatteryInfo?.level ?? 0;
    }
}
