using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace WelleNia
{
    /// <summary>
    /// The program's settings, read from Data/Common/config.xml, and its device configurations,
    /// read from Data/Devices. Only the public read-write settings are serialized.
    /// </summary>
    public class Config
    {
        const string DeviceFile = "device.xml";

        /// <summary>
        /// The executable's folder; Data/ stands beside the executable.
        /// </summary>
        public static string AppDirectory => AppDomain.CurrentDomain.BaseDirectory;
        public const int WakeAudioDelayMinutes = 5;

        public string AppTitle { get; set; } = "Firmware Updater";
        public string AppVersion { get; set; } = "1.0.0";
        public string SupportLink { get; set; } = string.Empty;
        public string FAQLink { get; set; } = string.Empty;
        public string EulaLink { get; set; } = string.Empty;
        public string PolicyLink { get; set; } = string.Empty;
        /// <summary>
        /// ProjectNames of the supported devices; exactly one loaded selects single-device mode.
        /// </summary>
        public List<string> SupportedDeviceConfigs { get; set; } = new List<string>();
        /// <summary>
        /// The Bluetooth inquiry lasts this many times 1.28 s.
        /// </summary>
        public byte TimeoutMultiplier { get; set; } = 4;
        public int ScanRepeats { get; set; } = 3;
        /// <summary>
        /// Milliseconds between two scan passes.
        /// </summary>
        public int ScanTimeout { get; set; } = 1000;

        [XmlIgnore]
        public List<Device> Devices { get; private set; } = new List<Device>();
        public string CommonPath => Path.Combine(AppDirectory, "Data", "Common");
        public string LocalizationPath => Path.Combine(CommonPath, "Localizable.xcstrings");
        public DeviceInfo UnknownDevice { get; } = new DeviceInfo { Name = "Unknown", Asset = "unknown.png", Firmware = string.Empty };

        public Device DefaultConfig
        {
            get
            {
                var supported = Devices.Where(d => SupportedDeviceConfigs.Contains(d.DeviceInfo.ProjectName)).ToList();
                return supported.Count == 1 ? supported[0] : null;
            }
        }
        public bool IsMultiDevice => DefaultConfig == null;

        /// <summary>
        /// Every device description below the folder, so both a Data/Devices folder and a folder
        /// that holds Data/Devices are searched.
        /// </summary>
        public static List<Device> LoadDevices(string folder)
        {
            var serializer = new XmlSerializer(typeof(DeviceInfo));
            var devices = new List<Device>();
            foreach (var file in Directory.EnumerateFiles(folder, DeviceFile, SearchOption.AllDirectories))
            {
                using (var reader = File.OpenText(file))
                {
                    devices.Add(new Device { DeviceInfo = (DeviceInfo)serializer.Deserialize(reader), Path = Path.GetDirectoryName(file) });
                }
            }
            return devices;
        }

        public void Load()
        {
            Config loaded;
            using (var reader = File.OpenText(Path.Combine(CommonPath, "config.xml")))
            {
                loaded = (Config)new XmlSerializer(typeof(Config)).Deserialize(reader);
            }
            AppTitle = loaded.AppTitle;
            AppVersion = loaded.AppVersion;
            SupportLink = loaded.SupportLink;
            FAQLink = loaded.FAQLink;
            EulaLink = loaded.EulaLink;
            PolicyLink = loaded.PolicyLink;
            SupportedDeviceConfigs = loaded.SupportedDeviceConfigs;
            TimeoutMultiplier = loaded.TimeoutMultiplier;
            ScanRepeats = loaded.ScanRepeats;
            ScanTimeout = loaded.ScanTimeout;
            Devices = LoadDevices(Path.Combine(AppDirectory, "Data", "Devices"));
        }

        /// <summary>
        /// The device whose AddressPrefix starts the address written as 12 hex digits.
        /// </summary>
        public Device GetConfig(ulong address)
        {
            string hex = address.ToString("X12");
            return Devices.FirstOrDefault(d => !string.IsNullOrEmpty(d.DeviceInfo.AddressPrefix)
                && hex.StartsWith(d.DeviceInfo.AddressPrefix.Replace(":", string.Empty), StringComparison.OrdinalIgnoreCase));
        }

        public Device FindConfigByVersion(string version)
            => string.IsNullOrEmpty(version) ? null : Devices.FirstOrDefault(d => d.DeviceInfo.Version == version);
    }
}
