/*
 * Builds a Data folder beside the test binaries with three device descriptions and one empty
 * device folder, writes config.xml through XmlSerializer, and checks what Config.Load,
 * DefaultConfig, GetConfig, FindConfigByVersion and LoadDevices make of it. Each test starts from
 * the constructor's devices and writes its own config.xml, and Dispose deletes the whole Data
 * folder afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Xunit;

namespace WelleNia.Tests
{
    /// <summary>
    /// Config reads the Data folder beside the program, here the test's own output folder.
    /// </summary>
    public class ConfigTests : IDisposable
    {
        static readonly string Data = Path.Combine(Config.AppDirectory, "Data");

        public ConfigTests()
        {
            Directory.CreateDirectory(Path.Combine(Data, "Common"));
            MakeDevice("Alpha", "00:1A:7D", "2.0");
            MakeDevice("Beta", "f4:4e:fd", "3.1");
            // Gamma gets no prefix and no version, so the address and version lookups must pass
            // over it.
            MakeDevice("Gamma", null, null);
            // A folder without a description is no device.
            Directory.CreateDirectory(Path.Combine(Data, "Devices", "Empty"));
        }

        public void Dispose() => Directory.Delete(Data, true);

        static void MakeDevice(string project, string prefix, string version)
        {
            string folder = Path.Combine(Data, "Devices", project);
            Directory.CreateDirectory(folder);
            using (var writer = new StreamWriter(Path.Combine(folder, "device.xml")))
            {
                new XmlSerializer(typeof(DeviceInfo)).Serialize(writer, new DeviceInfo
                {
                    Name = project + " Headset", ProjectName = project, HwVersion = "EX1-A",
                    Version = version, Asset = "image.png", AddressPrefix = prefix,
                });
            }
        }

        /// <summary>
        /// Writes config.xml as publish does, then loads it as the program does.
        /// </summary>
        static Config Load(params string[] supported)
        {
            // Only public read-write properties serialize, so these values reach the file;
            // TimeoutMultiplier 8 differs from the default 4 to show that Load copies it.
            var published = new Config { AppTitle = "Title", AppVersion = "4.2", TimeoutMultiplier = 8 };
            published.SupportedDeviceConfigs.AddRange(supported);
            using (TextWriter writer = new StreamWriter(Path.Combine(Data, "Common", "config.xml")))
            {
                new XmlSerializer(typeof(Config)).Serialize(writer, published);
            }
            // A fresh Config holds the defaults until Load copies each setting from the file and
            // reads Data/Devices.
            var config = new Config();
            config.Load();
            return config;
        }

        [Fact]
        public void LoadReadsPublishedSettingsAndDevices()
        {
            var config = Load("Beta");

            Assert.Equal("Title", config.AppTitle);
            Assert.Equal("4.2", config.AppVersion);
            Assert.Equal(8, config.TimeoutMultiplier);
            Assert.Equal(new[] { "Beta" }, config.SupportedDeviceConfigs);
            // The names are sorted because file enumeration order is not fixed; the Empty folder
            // has no device.xml and adds nothing.
            Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, config.Devices.Select(d => d.DeviceInfo.ProjectName).OrderBy(n => n));
            var beta = config.Devices.Single(d => d.DeviceInfo.ProjectName == "Beta");
            Assert.Equal(Path.Combine(Data, "Devices", "Beta"), beta.Path);
            Assert.Equal(Path.Combine(Data, "Common"), config.CommonPath);
        }

        /// <summary>
        /// DefaultConfig counts supported names that match a loaded ProjectName: none gives null,
        /// two give null, and Missing matches nothing, which leaves only Alpha.
        /// </summary>
        [Theory]
        [InlineData(new string[0], null)]
        [InlineData(new[] { "Alpha", "Beta" }, null)]
        [InlineData(new[] { "Alpha", "Missing" }, "Alpha")]
        public void OneLoadedSupportedDeviceSelectsSingleDeviceMode(string[] supported, string single)
        {
            var config = Load(supported);

            Assert.Equal(single, config.DefaultConfig?.DeviceInfo.ProjectName);
            Assert.Equal(single == null, config.IsMultiDevice);
        }

        [Fact]
        public void GetConfigMatchesAddressPrefix()
        {
            var config = Load();

            // The address prints as 001A7DDA7113, which starts with 001A7D, Alpha's prefix without
            // colons; Beta's lower-case f44efd matches F44EFD because the comparison ignores case.
            Assert.Equal("Alpha", config.GetConfig(0x001A7DDA7113).DeviceInfo.ProjectName);
            Assert.Equal("Beta", config.GetConfig(0xF44EFD000001).DeviceInfo.ProjectName);
            // 001A7EDA7113 differs from 001A7D at the sixth digit, so no device matches.
            Assert.Null(config.GetConfig(0x001A7EDA7113));
            // Gamma has no prefix and so takes no address.
            Assert.Null(config.GetConfig(0));
        }

        [Fact]
        public void FindConfigByVersionMatchesShippedVersion()
        {
            var config = Load();

            Assert.Equal("Beta", config.FindConfigByVersion("3.1").DeviceInfo.ProjectName);
            Assert.Null(config.FindConfigByVersion("3.0"));
            // Gamma has no version, and an unread version must not find it.
            Assert.Null(config.FindConfigByVersion(null));
        }

        [Fact]
        public void LoadDevicesFromAppDirectoryReachesDataDevices()
        {
            // The recursive search finds the same three device.xml files whether it starts at the
            // program folder or at Data/Devices.
            var fromApp = Config.LoadDevices(Config.AppDirectory).Select(d => d.Path).OrderBy(p => p);
            var fromDevices = Config.LoadDevices(Path.Combine(Data, "Devices")).Select(d => d.Path).OrderBy(p => p);

            Assert.Equal(3, fromApp.Count());
            Assert.Equal(fromDevices, fromApp);
        }
    }
}
