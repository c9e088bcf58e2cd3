using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace WelleNia
{
    /// <summary>
    /// Windows' BLUETOOTH_DEVICE_INFO, field for field, as BluetoothFindFirstDevice writes it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct BLUETOOTH_DEVICE_INFO
    {
        public int dwSize;
        /// <summary>
        /// The 48-bit Bluetooth address in the low bytes.
        /// </summary>
        public ulong address;
        public uint ulClassofDevice;
        [MarshalAs(UnmanagedType.Bool)] public bool connected;
        [MarshalAs(UnmanagedType.Bool)] public bool remembered;
        [MarshalAs(UnmanagedType.Bool)] public bool authenticated;
        public SYSTEMTIME lastSeen;
        public SYSTEMTIME lastUsed;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)] public string name;

        /// <summary>
        /// The address as the device library takes it, most significant byte first, e.g.
        /// 00:1A:7D:DA:71:13.
        /// </summary>
        public string Address => string.Join(":", BitConverter.GetBytes(address).Take(6).Reverse().Select(b => b.ToString("X2")));
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEMTIME
    {
        public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
    }
}
