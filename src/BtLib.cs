using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace WelleNia
{
    /// <summary>
    /// Windows' Bluetooth API for scanning, and the device maker's native library for everything
    /// that talks to a device. One library serves a family of hardware versions and is loaded from
    /// Data/Lib on first use.
    /// </summary>
    public static class BtLib
    {
        public static bool IsBluetoothEnabled()
        {
            IntPtr radio = FindFirstRadio();
            if (radio == IntPtr.Zero) return false;
            CloseHandle(radio);
            return true;
        }

        /// <summary>
        /// Lists the remembered, connected and, with a multiplier above 0, newly found devices of
        /// the first radio. The inquiry lasts timeoutMultiplier times 1.28 s.
        /// </summary>
        public static List<BLUETOOTH_DEVICE_INFO> ScanDevices(byte timeoutMultiplier)
        {
            var devices = new List<BLUETOOTH_DEVICE_INFO>();
            IntPtr radio = FindFirstRadio();
            if (radio == IntPtr.Zero) return devices;
            try
            {
                var search = new BLUETOOTH_DEVICE_SEARCH_PARAMS
                {
                    dwSize = Marshal.SizeOf<BLUETOOTH_DEVICE_SEARCH_PARAMS>(),
                    fReturnAuthenticated = true,
                    fReturnRemembered = true,
                    fReturnUnknown = true,
                    fReturnConnected = true,
                    fIssueInquiry = timeoutMultiplier > 0,
                    cTimeoutMultiplier = timeoutMultiplier,
                    hRadio = radio,
                };
                var info = new BLUETOOTH_DEVICE_INFO { dwSize = Marshal.SizeOf<BLUETOOTH_DEVICE_INFO>() };
                IntPtr find = BluetoothFindFirstDevice(ref search, ref info);
                if (find != IntPtr.Zero)
                {
                    // The list takes a copy of the structure, so it can be filled again.
                    do devices.Add(info);
                    while (BluetoothFindNextDevice(find, ref info));
                    BluetoothFindDeviceClose(find);
                }
            }
            finally
            {
                CloseHandle(radio);
            }
            return devices;
        }

        /// <summary>
        /// The firmware version that the device reports, or null when it cannot be read.
        /// </summary>
        public static string GetVersion(string hwVersion, string address)
        {
            var version = new StringBuilder(256);
            return Import<GetVersionProc>(hwVersion, "GetVersion")(address, version, version.Capacity) == 0 ? version.ToString() : null;
        }

        /// <summary>
        /// Null when the library reports no level.
        /// </summary>
        public static BatteryInfo GetBattery(string hwVersion, string address)
        {
            int level = Import<GetBatteryProc>(hwVersion, "GetBattery")(address);
            return level < 0 ? null : new BatteryInfo { level = level };
        }

        public static int CleanNV(string hwVersion, string address, bool cleanNV)
            => Import<CleanNVProc>(hwVersion, "CleanNV")(address, cleanNV ? 1 : 0);

        /// <summary>
        /// Starts the write on a native thread and returns that thread's handle. The callback must
        /// stay referenced until the thread ends.
        /// </summary>
        public static IntPtr UpdateFirmware(string hwVersion, string address, string firmwarePath, int flags, StorageWriteMultipageProgressCallbackDelegate callback)
            => Import<UpdateFirmwareProc>(hwVersion, "UpdateFirmware")(address, firmwarePath, flags, callback);

        /// <summary>
        /// Unloads every loaded library; the next call loads it afresh.
        /// </summary>
        public static void Reload()
        {
            lock (libraries)
            {
                foreach (var library in libraries.Values)
                    FreeLibrary(library);
                libraries.Clear();
            }
        }

        /// <summary>
        /// A hardware version is written family-revision, e.g. EX1-A for family EX1. Without a
        /// family in front of a dash it names no library.
        /// </summary>
        public static string GetLibFamily(string hwVersion)
        {
            int dash = hwVersion?.IndexOf('-') ?? -1;
            return dash > 0 ? hwVersion.Substring(0, dash) : string.Empty;
        }

        /// <summary>
        /// The first library, by name, whose name without extension holds the family: the rule by
        /// which publish keeps library files.
        /// </summary>
        internal static string FindLibrary(string folder, string family)
            => string.IsNullOrEmpty(family) ? null : Directory.EnumerateFiles(folder, "*.dll")
                .OrderBy(f => f, StringComparer.Ordinal)
                .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Contains(family));

        public static bool TerminateThread(IntPtr handle) => TerminateThread(handle, 0);

        [DllImport(Kernel32)]
        public static extern uint WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);
        [DllImport(Kernel32)]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// The handle of the first Bluetooth radio, to be closed by the caller, or zero.
        /// </summary>
        static IntPtr FindFirstRadio()
        {
            var radioParams = new BLUETOOTH_FIND_RADIO_PARAMS { dwSize = Marshal.SizeOf<BLUETOOTH_FIND_RADIO_PARAMS>() };
            IntPtr find = BluetoothFindFirstRadio(ref radioParams, out IntPtr radio);
            if (find == IntPtr.Zero) return IntPtr.Zero;
            BluetoothFindRadioClose(find);
            return radio;
        }

        static readonly Dictionary<string, IntPtr> libraries = new Dictionary<string, IntPtr>();

        static T Import<T>(string hwVersion, string name) where T : Delegate
        {
            lock (libraries)
            {
                string family = GetLibFamily(hwVersion);
                if (!libraries.TryGetValue(family, out IntPtr library))
                {
                    string path = FindLibrary(Path.Combine(Config.AppDirectory, "Data", "Lib"), family)
                        ?? throw new DllNotFoundException($"No library for hardware version '{hwVersion}'");
                    // The altered search path lets the library find the files beside it.
                    library = LoadLibraryEx(path, IntPtr.Zero, LOAD_WITH_ALTERED_SEARCH_PATH);
                    if (library == IntPtr.Zero) throw new DllNotFoundException(path);
                    libraries.Add(family, library);
                }
                IntPtr proc = GetProcAddress(library, name);
                if (proc == IntPtr.Zero) throw new EntryPointNotFoundException(name);
                return Marshal.GetDelegateForFunctionPointer<T>(proc);
            }
        }

        #region Device library
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        delegate int GetVersionProc(string address, StringBuilder version, int size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        delegate int GetBatteryProc(string address);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        delegate int CleanNVProc(string address, int cleanNV);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        delegate IntPtr UpdateFirmwareProc(string address, string firmwarePath, int flags, StorageWriteMultipageProgressCallbackDelegate callback);
        #endregion

        #region Imports
        const string Kernel32 = "kernel32.dll";
        const string Bthprops = "bthprops.cpl";
        const uint LOAD_WITH_ALTERED_SEARCH_PATH = 0x8;

        [DllImport(Kernel32, CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);
        [DllImport(Kernel32, CharSet = CharSet.Ansi)]
        static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);
        [DllImport(Kernel32)]
        static extern bool FreeLibrary(IntPtr hModule);
        [DllImport(Kernel32)]
        static extern bool TerminateThread(IntPtr hThread, uint dwExitCode);

        [DllImport(Bthprops, SetLastError = true)]
        static extern IntPtr BluetoothFindFirstRadio(ref BLUETOOTH_FIND_RADIO_PARAMS pbtfrp, out IntPtr phRadio);
        [DllImport(Bthprops)]
        static extern bool BluetoothFindRadioClose(IntPtr hFind);
        [DllImport(Bthprops, SetLastError = true)]
        static extern IntPtr BluetoothFindFirstDevice(ref BLUETOOTH_DEVICE_SEARCH_PARAMS pbtsp, ref BLUETOOTH_DEVICE_INFO pbtdi);
        [DllImport(Bthprops)]
        static extern bool BluetoothFindNextDevice(IntPtr hFind, ref BLUETOOTH_DEVICE_INFO pbtdi);
        [DllImport(Bthprops)]
        static extern bool BluetoothFindDeviceClose(IntPtr hFind);

        [StructLayout(LayoutKind.Sequential)]
        struct BLUETOOTH_FIND_RADIO_PARAMS
        {
            public int dwSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct BLUETOOTH_DEVICE_SEARCH_PARAMS
        {
            public int dwSize;
            [MarshalAs(UnmanagedType.Bool)] public bool fReturnAuthenticated;
            [MarshalAs(UnmanagedType.Bool)] public bool fReturnRemembered;
            [MarshalAs(UnmanagedType.Bool)] public bool fReturnUnknown;
            [MarshalAs(UnmanagedType.Bool)] public bool fReturnConnected;
            [MarshalAs(UnmanagedType.Bool)] public bool fIssueInquiry;
            public byte cTimeoutMultiplier;
            public IntPtr hRadio;
        }
        #endregion
    }
}
