/*
 * Checks how BtLib turns a hardware version into a library file, and that BLUETOOTH_DEVICE_INFO
 * keeps Windows' layout.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace WelleNia.Tests
{
    public class BtLibTests
    {
        /// <summary>
        /// A family needs text before the dash: "-A" finds the dash at 0, which fails dash &gt; 0,
        /// and null yields -1.
        /// </summary>
        [Theory]
        [InlineData("EX1-A", "EX1")]
        [InlineData("QX20-B-2", "QX20")]
        [InlineData("EX1", "")]
        [InlineData("-A", "")]
        [InlineData("", "")]
        [InlineData(null, "")]
        public void GetLibFamilyIsTheTextBeforeTheDash(string hwVersion, string family)
        {
            Assert.Equal(family, BtLib.GetLibFamily(hwVersion));
        }

        [Fact]
        public void FindLibraryPicksTheFirstLibraryNamedAfterTheFamily()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            try
            {
                // Ordinal order puts fw_EX1.dll before fw_EX1_helper.dll because '.' sorts below
                // '_'; EX3.txt fails the *.dll pattern.
                foreach (var name in new[] { "fw_EX2.dll", "fw_EX1_helper.dll", "fw_EX1.dll", "EX3.txt" })
                    File.WriteAllText(Path.Combine(folder, name), string.Empty);

                Assert.Equal(Path.Combine(folder, "fw_EX1.dll"), BtLib.FindLibrary(folder, BtLib.GetLibFamily("EX1-A")));
                Assert.Null(BtLib.FindLibrary(folder, "EX3"));
                Assert.Null(BtLib.FindLibrary(folder, BtLib.GetLibFamily("EX1")));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void DeviceInfoKeepsTheWindowsLayout()
        {
            var info = new BLUETOOTH_DEVICE_INFO { address = 0x001A7DDA7113 };

            // The address sits at offset 8, not 4, because the ulong after the 4-byte dwSize is
            // aligned to 8.
            Assert.Equal(560, Marshal.SizeOf<BLUETOOTH_DEVICE_INFO>());
            Assert.Equal(8, (int)Marshal.OffsetOf<BLUETOOTH_DEVICE_INFO>(nameof(BLUETOOTH_DEVICE_INFO.address)));
            Assert.Equal("00:1A:7D:DA:71:13", info.Address);
        }
    }
}
