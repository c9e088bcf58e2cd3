/*
 * Drives the main window of a Bluetooth firmware updater. On start it loads the config and
 * localization on a background task, then runs repeated device scans through BtLib. Each scan
 * replaces DeviceItems on the UI thread. Picking a device reads its version and battery and
 * chooses a FirmwareUpdateStep. Starting an update runs the native update thread, reports progress
 * through a callback and can be cancelled, then rescans until the device comes back. Thread-pool
 * work and dedicated threads share scanCount, firmwareUpdateStep, CurrentDeviceItem and
 * cancellationUpdateAction, and every change notification is marshalled to the dispatcher by
 * OnPropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace WelleNia
{
    public class ApplicationViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the view does not
        /// change.
        /// </summary>
        public MainWindowViewType MainWindowView
        {
            get => currentView;
            set
            {
                currentView = value;
                OnPropertyChanged();
            }
        }

        public string AppTitle => Config.AppTitle;
        public string AppVersion => Config.AppVersion;
        public string Localizer => string.Empty;

        public bool IsLoaded { get; private set; }

        /// <summary>
        /// Counts the scan rounds still to run. StartScanner sets it, ScanDevicesProc decrements it
        /// once per round and StopScanner zeroes it. It is read and written from several threads
        /// without a lock.
        /// </summary>
        int scanCount = 0;

        /// <summary>
        /// Bundles the arguments for DeviceItemCommandHandlerProc, because Thread.Start passes a
        /// single object.
        /// </summary>
        private class DeviceItemCommandHandlerProcParams
        {
            public DeviceItem DeviceItem { get; set; }
            public bool ReloadDevice { get; set; }
        }

        public Config Config { get; }

        public Visibility IsSingleDeviceConfigVisibility
            => Config.DefaultConfig == null ? Visibility.Hidden : Visibility.Visible;
        public Device SingleDeviceConfig => Config.DefaultConfig;

        public ObservableCollection<DeviceItem> DeviceItems { get; }
        public DeviceItem CurrentDeviceItem { get; private set; }

        public int UpdateProgress { get; private set; }

        bool filterDevices = true;
        /// <summary>
        /// Held while DeviceItemCommandHandlerProc opens a device. A second request made in the
        /// meantime is dropped, not queued.
        /// </summary>
        private readonly object deviceItemSync = new object();

        bool isBluetoothEnabled = false;
        /// <summary>
        /// IsLoaded starts true, so this reads true until the first CheckBluetoothEnabled run sets
        /// isBluetoothEnabled.
        /// </summary>
        public bool IsBluetoothDisabled => !isBluetoothEnabled && IsLoaded;

        public bool IsScanning => scanCount > 0;
        public bool UseFilter => filterDevices;

        /// <summary>
        /// While the native update thread runs, this holds an action that terminates that thread;
        /// otherwise it is null. BackCommandHandler and the exit handler rely on it.
        /// </summary>
        Action cancellationUpdateAction = null;
        /// <summary>
        /// Stored in a field so the same delegate instance stays referenced by the view model and
        /// is handed to every UpdateFirmware call.
        /// </summary>
        StorageWriteMultipageProgressCallbackDelegate firmwareUpdateCallback = null;

        FirmwareUpdateStep firmwareUpdateStep;
        /// <summary>
        /// The setter notifies only on a real change. Several methods write firmwareUpdateStep
        /// directly and raise FirmwareUpdateStep by hand later, so the UI sees one final step
        /// instead of the intermediate ones.
        /// </summary>
        public FirmwareUpdateStep FirmwareUpdateStep
        {
            get => firmwareUpdateStep;
            set => SetProperty(nameof(FirmwareUpdateStep), ref firmwareUpdateStep, value);
        }

        MainWindowViewType currentView;

        public ICommand BackCommand { get; }
        public ICommand FirmwareUpdateStepCommand { get; }
        public ICommand DeviceItemCommand { get; }
        public ICommand ScanCommand { get; }
        public ICommand EnableBluetooth { get; }

        public ICommand SwitchFilterCommand { get; }
        public ICommand AboutCommand { get; }

        /// <summary>
        /// Uses Equals on the current value; an equal value raises nothing.
        /// </summary>
        private void SetProperty<T>(string name, ref T field, T value)
        {
            if (!field.Equals(value))
            {
                field = value;
                OnPropertyChanged(name);
            }
        }

        public ApplicationViewModel()
        {
            Config = new Config();

            // The handler only starts a dedicated thread, so the Task.Run wrapper returns almost
            // at once.
            DeviceItemCommand = new CommandHandler<DeviceItem>(async d => await Task.Run(() => { DeviceItemCommandHandler(d); }));
            BackCommand = new CommandHandler<object>(BackCommandHandler);
            FirmwareUpdateStepCommand = new CommandHandler<FirmwareUpdateStep>(FirmwareUpdateStepCommandHandler);
            ScanCommand = new CommandHandler<object>(o => StartScanner());
            DeviceItems = new ObservableCollection<DeviceItem>();
            // Launches the ms-settings:bluetooth URI through the shell.
            EnableBluetooth = new CommandHandler<object>(o => { Process.Start("ms-settings:bluetooth"); });
            SwitchFilterCommand = new CommandHandler<bool>(SwitchFilterCommandHandler);
            AboutCommand = new CommandHandler<AboutCommandType>(AboutCommandHandler);
            firmwareUpdateCallback = new StorageWriteMultipageProgressCallbackDelegate(FirmwareUpdateCallback);

            // Marks the view model loaded before OnLoaded runs; OnLoaded later replaces this with
            // whether any devices are configured.
            IsLoaded = true;

            Task.Run(OnLoaded);
        }

        /// <summary>
        /// Open only switches the view. Support, Eula, Policy and FAQ hand the configured link to
        /// the shell, and any other value does nothing.
        /// </summary>
        private void AboutCommandHandler(AboutCommandType type)
        {
            switch (type)
            {
                case AboutCommandType.Open:
                    MainWindowView = MainWindowViewType.AboutView;
                    break;
                case AboutCommandType.Support:
                    Process.Start(Config.SupportLink);
                    break;
                case AboutCommandType.Eula:
                    Process.Start(Config.EulaLink);
                    break;
                case AboutCommandType.Policy:
                    Process.Start(Config.PolicyLink);
                    break;
                case AboutCommandType.FAQ:
                    Process.Start(Config.FAQLink);
                    break;
            }
        }

        /// <summary>
        /// The bool parameter is ignored; each call toggles the filter. Turning it on removes
        /// unconfigured items at once. Turning it off leaves the list as it is until the background
        /// rescan below replaces it.
        /// </summary>
        private void SwitchFilterCommandHandler(bool obj)
        {
            filterDevices = !filterDevices;
            if (filterDevices)
            {
                var dl = DeviceItems.ToList();
                DeviceItems.Clear();
                foreach (var d in dl)
                    if (Config.GetConfig(d.BtDevice.address) != null)
                        DeviceItems.Add(d);
            }

            OnPropertyChanged(nameof(UseFilter));

            Task.Run(() =>
            {
                var l = ScanDevices(Config.TimeoutMultiplier, filterDevices);
                try
                {
                    // Any exception from the dispatcher call is discarded, so a failed rescan
                    // leaves the list unchanged.
                    Application.Current.Dispatcher.Invoke(() => { ResetDeviceItems(l); });
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Does nothing while rounds remain. Otherwise it starts a self-rescheduling chain of scan
        /// threads.
        /// </summary>
        public void StartScanner()
        {
            if (scanCount > 0) return;

            // With ScanRepeats 3, three scan rounds run; the fourth call to ScanDevicesProc raises
            // IsScanning as false.
            scanCount = Config.ScanRepeats;
            OnPropertyChanged(nameof(IsScanning));
            new Thread(ScanDevicesProc).Start();
        }

        /// <summary>
        /// Does not raise IsScanning itself; the next ScanDevicesProc call finds no rounds left and
        /// raises it.
        /// </summary>
        public void StopScanner() => scanCount = 0;

        /// <summary>
        /// The lock is static, so it is shared by every instance of this class.
        /// </summary>
        private static readonly object sync = new object();
        /// <summary>
        /// Replaces the whole collection. Every caller in this class runs it through the
        /// dispatcher, because DeviceItems is bound to the UI.
        /// </summary>
        private void ResetDeviceItems(List<DeviceItem> deviceItems)
        {
            lock (sync)
            {
                DeviceItems.Clear();
                foreach (var item in deviceItems)
                    DeviceItems.Add(item);
            }
        }

        /// <summary>
        /// These attributes let the AccessViolationException thrown by native BtLib calls reach the
        /// catch below, where the library is reloaded.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private List<DeviceItem> ScanDevices(byte tm, bool filterDevices)
        {
            var list = new List<DeviceItem>();
            try
            {
                foreach (var i in BtLib.ScanDevices(tm))
                {
                    var c = Config.GetConfig(i.address);
                    if (c == null)
                    {
                        if (filterDevices) continue;
                        else if ((i.ulClassofDevice & 0xFF00) != 0x400) continue;
                    }
                    else if (filterDevices && !Config.IsMultiDevice && !Config.SupportedDeviceConfigs.Contains(c.DeviceInfo.ProjectName))
                        continue;

                    // Devices without a config get Config.UnknownDevice and Config.CommonPath.
                    list.Add(new DeviceItem
                    {
                        BtDevice = i,
                        DeviceInfo = c?.DeviceInfo ?? Config.UnknownDevice,
                        DataPath = c?.Path ?? Config.CommonPath,
                    });
                }
            }
            catch (AccessViolationException) { BtLib.Reload(); }
            catch(Exception) { }
            return list;
        }

        /// <summary>
        /// Runs one scan round per thread. With scanCount 2, the rounds run at 2 and 1, and the
        /// third call sees 0, raises IsScanning and leaves the count at -1. That still reads as not
        /// scanning and lets StartScanner start again.
        /// </summary>
        private void ScanDevicesProc()
        {
            try
            {
                // Without a dispatcher the chain stops silently, and IsScanning is not raised.
                if (Application.Current?.Dispatcher == null) return;
                if (scanCount-- > 0)
                {
                    var list = ScanDevices(Config.TimeoutMultiplier, filterDevices);

                    Application.Current?.Dispatcher?.Invoke(() => { ResetDeviceItems(list); });

                    // The next round starts on a new thread after Config.ScanTimeout.
                    Task.Delay(Config.ScanTimeout).ContinueWith(t => { new Thread(ScanDevicesProc).Start(); });
                }
                else
                    OnPropertyChanged(nameof(IsScanning));
            }
            catch(Exception) { }
        }

        /// <summary>
        /// Items come from the current list, so they are not rescanned before opening.
        /// </summary>
        private void DeviceItemCommandHandler(DeviceItem deviceItem)
        {
            if (deviceItem == null) return;

            new Thread(DeviceItemCommandHandlerProc)
                .Start(new DeviceItemCommandHandlerProcParams
                {
                    DeviceItem = deviceItem,
                    ReloadDevice = false
                });
        }

        /// <summary>
        /// Runs a quick scan with multiplier 0 and no filtering. If the address is no longer found,
        /// the item passed in is returned unchanged.
        /// </summary>
        private DeviceItem ReloadDevice(DeviceItem di)
            => ScanDevices(0, false).FirstOrDefault(d => d.BtDevice.address == di.BtDevice.address) ?? di;

        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private void DeviceItemCommandHandlerProc(object arg)
        {
            // This early return happens before the try, so neither the finally nor the fallback at
            // the end runs.
            if (!Monitor.TryEnter(deviceItemSync)) return;
            try
            {
                var p = (DeviceItemCommandHandlerProcParams)arg;
                var deviceItem = p.DeviceItem;

                // The view switches and shows Connecting before the slow native calls start.
                FirmwareUpdateStep = FirmwareUpdateStep.Connecting;
                MainWindowView = MainWindowViewType.DeviceView;
                if (p.ReloadDevice)
                    deviceItem = ReloadDevice(p.DeviceItem);
                CurrentDeviceItem = deviceItem;
                OnPropertyChanged(nameof(CurrentDeviceItem));

                // If another thread has left the device view meanwhile, for example through Back,
                // the result is dropped. The return still passes through the finally.
                if (MainWindowView != MainWindowViewType.DeviceView) return;

                if (deviceItem.BtDevice.connected)
                {
                    // A single-device setup falls back to the default config's hardware version
                    // when the device has none.
                    var hwVersion = deviceItem.DeviceInfo?.HwVersion;
                    if (string.IsNullOrEmpty(hwVersion) && !Config.IsMultiDevice)
                        hwVersion = Config.DefaultConfig?.DeviceInfo?.HwVersion;

                    // In multi-device mode the version is read only when a hardware version is
                    // known.
                    if (!string.IsNullOrEmpty(hwVersion) || !Config.IsMultiDevice)
                        deviceItem.CurrentVersion = BtLib.GetVersion(hwVersion, deviceItem.BtDevice.Address);

                    // A device still named "Unknown" is matched to a config by the version it
                    // reports.
                    if (deviceItem.DeviceInfo.Name == "Unknown")
                    {
                        var cfg = Config.FindConfigByVersion(deviceItem.CurrentVersion);
                        if (cfg != null)
                        {
                            deviceItem.DeviceInfo = cfg.DeviceInfo;
                            deviceItem.DataPath = cfg.Path;
                        }
                    }

                    // No version gives UnknownVersion. A version equal to the configured one in
                    // single-device mode gives UpToDate. Anything else offers StartUpdate and
                    // reads the battery.
                    if (string.IsNullOrEmpty(deviceItem.CurrentVersion))
                        firmwareUpdateStep = FirmwareUpdateStep.UnknownVersion;
                    else if (deviceItem.CurrentVersion == deviceItem.DeviceInfo.Version && !Config.IsMultiDevice)
                    {
                        BtLib.Reload();
                        BtLib.CleanNV(deviceItem.DeviceInfo.HwVersion, deviceItem.BtDevice.Address, deviceItem.DeviceInfo.CleanNV);
                        firmwareUpdateStep = FirmwareUpdateStep.UpToDate;
                    }
                    else
                    {
                        BtLib.Reload();
                        BtLib.CleanNV(deviceItem.DeviceInfo.HwVersion, deviceItem.BtDevice.Address, deviceItem.DeviceInfo.CleanNV);
                        firmwareUpdateStep = FirmwareUpdateStep.StartUpdate;

                        if (deviceItem.DeviceInfo.NoBattery) deviceItem.BatteryInfo = new BatteryInfo { level = 100 };
                        else deviceItem.BatteryInfo = BtLib.GetBattery(hwVersion, deviceItem.BtDevice.Address);

                        // For example, a level of 19 switches to UpdateLowBattery, and this raises
                        // the change at once.
                        if (deviceItem.BatteryLevel < 20)
                            FirmwareUpdateStep = FirmwareUpdateStep.UpdateLowBattery;
                    }

                    // These checks override the step chosen above, and the last match wins: no
                    // firmware file gives UpToDate, and an unknown name gives UnknownDevice.
                    if (string.IsNullOrEmpty(deviceItem.DeviceInfo.Firmware)) firmwareUpdateStep = FirmwareUpdateStep.UpToDate;
                    if (deviceItem.DeviceInfo.Name == "Unknown") firmwareUpdateStep = FirmwareUpdateStep.UnknownDevice;
                    else if (deviceItem.BtDevice.connected && string.IsNullOrEmpty(deviceItem.CurrentVersion)) firmwareUpdateStep = FirmwareUpdateStep.UnknownVersion;
                }
                else
                    firmwareUpdateStep = FirmwareUpdateStep.Disconnected;

                CurrentDeviceItem = deviceItem;
                OnPropertyChanged(nameof(CurrentDeviceItem));
                OnPropertyChanged(nameof(FirmwareUpdateStep));
                // A successful pass returns here. Any exception in the try falls through to the
                // UnknownVersion assignment after the finally.
                return;

            }
            catch (AccessViolationException) { BtLib.Reload(); }
            catch (Exception) { }
            finally
            {
                Monitor.Exit(deviceItemSync);
            }

            FirmwareUpdateStep = FirmwareUpdateStep.UnknownVersion;
        }

        /// <summary>
        /// Handles the step shown on the device view's button, so the same command starts, cancels,
        /// leaves or retries an update.
        /// </summary>
        private async void FirmwareUpdateStepCommandHandler(FirmwareUpdateStep step)
        {
            switch (step)
            {
                case FirmwareUpdateStep.StartUpdate:
                    // Check battery first
                    FirmwareUpdateStep = FirmwareUpdateStep.PrepareUpdate;
                    var d = CurrentDeviceItem;
                    // The battery is read again right before updating, because the level may have
                    // dropped since the device was opened. A device without a battery keeps its 100 %.
                    if (!d.DeviceInfo.NoBattery) d.BatteryInfo = await Task.Run(() => BtLib.GetBattery(CurrentDeviceItem.DeviceInfo.HwVersion, CurrentDeviceItem.BtDevice.Address));
                    // Uses the same 20 % threshold as opening the device.
                    if (CurrentDeviceItem.BatteryLevel < 20)
                        FirmwareUpdateStep = FirmwareUpdateStep.UpdateLowBattery;
                    else
                    {
                        // Reset without notification; FirmwareUpdateCallback raises it with the
                        // first written page.
                        UpdateProgress = 0;
                        await Task.Run(() =>
                        {
                            // wSync is shared with WakeOutAudio, which skips its round while an
                            // update holds it.
                            lock (wSync)
                            {
                                try
                                {
                                    Thread.Sleep(2000);

                                    // Returns a handle to the native update thread, which reports
                                    // progress through firmwareUpdateCallback.
                                    var th = BtLib.UpdateFirmware(
                                        CurrentDeviceItem.DeviceInfo.HwVersion,
                                        CurrentDeviceItem.BtDevice.Address,
                                        CurrentDeviceItem.FirmwareSource,
                                        0,
                                        firmwareUpdateCallback);

                                    // A zero handle leaves no cancellation action.
                                    // WaitForSingleObject with -1 blocks until the native thread
                                    // ends.
                                    if (th != IntPtr.Zero)
                                        cancellationUpdateAction = () => { BtLib.TerminateThread(th); };
                                    BtLib.WaitForSingleObject(th, -1);
                                    cancellationUpdateAction = null;
                                    BtLib.CloseHandle(th);
                                }
                                catch (AccessViolationException) { BtLib.Reload(); }
                                catch (Exception) { }
                            }

                            // The outcome depends only on the last progress the callback reported:
                            // 100 or more means a reboot check, a cancelled step re-enters the
                            // handler, and anything else is UpdateFailed.
                            if (UpdateProgress >= 100)
                            {
                                FirmwareUpdateStep = FirmwareUpdateStep.Reboot;
                                new Thread(FirmwareUpdateRebootProc).Start();
                            }
                            else if (FirmwareUpdateStep == FirmwareUpdateStep.UpdateCancelled)
                            {
                                // With UpdateCancelled this reopens the device through a fresh
                                // scan.
                                FirmwareUpdateStepCommandHandler(FirmwareUpdateStep);
                            }
                            else
                                FirmwareUpdateStep = FirmwareUpdateStep.UpdateFailed;
                        });
                    }

                    break;
                case FirmwareUpdateStep.PrepareUpdate:
                case FirmwareUpdateStep.ProcessingUpdate:
                    // The callback returns -1 from its next call. If the native thread is still
                    // running after 10 seconds, it is terminated.
                    FirmwareUpdateStep = FirmwareUpdateStep.UpdateCancelled;
                    await Task.Delay(10000).ContinueWith(t => cancellationUpdateAction?.Invoke());
                    break;
                case FirmwareUpdateStep.UpdateDone:
                case FirmwareUpdateStep.Disconnected:
                case FirmwareUpdateStep.UpToDate:
                case FirmwareUpdateStep.UnknownDevice:
                    // The step is reset so the next device opens at StartUpdate, then the view
                    // returns to the scanner.
                    FirmwareUpdateStep = FirmwareUpdateStep.StartUpdate;
                    BackCommandHandler(null);
                    break;
                case FirmwareUpdateStep.UpdateFailed:
                case FirmwareUpdateStep.UpdateCancelled:
                case FirmwareUpdateStep.UnknownVersion:
                    // Retries by reopening the current device, rescanning it first to refresh its
                    // connection state.
                    new Thread(DeviceItemCommandHandlerProc)
                        .Start(new DeviceItemCommandHandlerProcParams
                        {
                            DeviceItem = CurrentDeviceItem,
                            ReloadDevice = true
                        });
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns -1 once the step is UpdateCancelled or on any exception, and 0 otherwise.
        /// </summary>
        private int FirmwareUpdateCallback(StorageWriteMultipageProgressStep s, int p)
        {
            try
            {
                // A missing dispatcher marks the update cancelled and terminates the native thread
                // after 2 seconds.
                if (Application.Current?.Dispatcher == null)
                {
                    FirmwareUpdateStep = FirmwareUpdateStep.UpdateCancelled;
                    Task.Delay(2000).ContinueWith(t => cancellationUpdateAction?.Invoke());
                }

                if (FirmwareUpdateStep == FirmwareUpdateStep.UpdateCancelled)
                    return -1;

                switch (s)
                {
                    case StorageWriteMultipageProgressStep.Erase:
                        FirmwareUpdateStep = FirmwareUpdateStep.PrepareUpdate;
                        break;
                    case StorageWriteMultipageProgressStep.Write:
                        FirmwareUpdateStep = FirmwareUpdateStep.ProcessingUpdate;
                        // The update task treats a final value of 100 or more as success.
                        UpdateProgress = p;
                        OnPropertyChanged(nameof(UpdateProgress));
                        break;
                    case StorageWriteMultipageProgressStep.Apply:
                        FirmwareUpdateStep = FirmwareUpdateStep.Competing;
                        break;
                    default:
                        break;
                }

                return 0;
            }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Waits 1 second, then makes up to 40 attempts, each an unfiltered scan plus 500 ms. The
        /// device must reappear connected and report a version. Running out of attempts, losing the
        /// dispatcher or any exception ends in UpdateFailed.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private void FirmwareUpdateRebootProc()
        {
            try
            {
                Thread.Sleep(1000);
                const int retries = 40;
                for (int i = 0; i < retries; i++)
                {
                    var list = ScanDevices(0, filterDevices);

                    var dispatcher = Application.Current?.Dispatcher;
                    if (dispatcher == null) break;

                    if (list.Any(d => d.BtDevice.connected && d.BtDevice.address == CurrentDeviceItem.BtDevice.address))
                    {
                        var v = BtLib.GetVersion(
                            CurrentDeviceItem.DeviceInfo.HwVersion,
                            CurrentDeviceItem.BtDevice.Address);
                        if (!string.IsNullOrEmpty(v))
                        {
                            BtLib.Reload();
                            BtLib.CleanNV(
                                CurrentDeviceItem.DeviceInfo.HwVersion,
                                CurrentDeviceItem.BtDevice.Address,
                                CurrentDeviceItem.DeviceInfo.CleanNV);

                            // In single-device mode, an unchanged version means the new firmware
                            // did not take.
                            if (v == CurrentDeviceItem.CurrentVersion && !Config.IsMultiDevice)
                                FirmwareUpdateStep = FirmwareUpdateStep.UpdateFailed;
                            else
                            {
                                FirmwareUpdateStep = FirmwareUpdateStep.UpdateDone;
                                CurrentDeviceItem.CurrentVersion = v;
                                OnPropertyChanged(nameof(CurrentDeviceItem));
                            }

                            dispatcher.Invoke(() => { ResetDeviceItems(list); });

                            return;
                        }
                    }

                    Thread.Sleep(500);
                }
            }
            catch (AccessViolationException) { BtLib.Reload(); }
            catch(Exception) { }

            FirmwareUpdateStep = FirmwareUpdateStep.UpdateFailed;
        }

        /// <summary>
        /// During the preparing, processing and cancelled steps, Back is ignored while the native
        /// update thread can still be terminated. Otherwise it returns to the scanner, and scanning
        /// restarts unless rounds remain.
        /// </summary>
        private void BackCommandHandler(object o)
        {
            switch (firmwareUpdateStep)
            {
                case FirmwareUpdateStep.PrepareUpdate:
                case FirmwareUpdateStep.ProcessingUpdate:
                case FirmwareUpdateStep.UpdateCancelled:
                    if (cancellationUpdateAction != null)
                        return;
                    break;
                default:
                    break;
            }

            MainWindowView = MainWindowViewType.ScannerView;
            StartScanner();
        }

        /// <summary>
        /// When no devices are configured it returns early, so the audio wake, Bluetooth polling
        /// and exit hook never start. After an exception they still start.
        /// </summary>
        private void OnLoaded()
        {
            try
            {
                Config.Load();
                Localization.Localization.Load(Config.LocalizationPath);
                IsLoaded = Config.Devices.Any();
                OnPropertyChanged(nameof(IsLoaded));
                if (!IsLoaded) return;

                // A null name tells bindings that every property changed.
                OnPropertyChanged(null);
                StartScanner();
            }
            catch(Exception)
            {
                IsLoaded = false;
                OnPropertyChanged(nameof(IsLoaded));
            }

            Task.Run(WakeOutAudio);
            new Thread(CheckBluetoothEnabled).Start();

            // The Exit subscription is made on the UI thread, so a running update thread is
            // terminated when the application exits.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Application.Current.Exit += Current_Exit;
            }));
        }

        private void Current_Exit(object sender, ExitEventArgs e)
        {
            cancellationUpdateAction?.Invoke();
        }

        /// <summary>
        /// Polls every 8 seconds, each time on a new thread. An exception ends the polling, because
        /// the next run is scheduled only after a successful check.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private void CheckBluetoothEnabled()
        {
            try
            {
                isBluetoothEnabled = BtLib.IsBluetoothEnabled();
                OnPropertyChanged(nameof(IsBluetoothDisabled));

                Task.Delay(8000).ContinueWith(t => { new Thread(CheckBluetoothEnabled).Start(); });
            }
            catch (AccessViolationException) { BtLib.Reload(); }
            catch(Exception) { }
        }

        static readonly object wSync = new object();
        /// <summary>
        /// Skips the wake while a firmware update holds wSync, then schedules itself again after
        /// Config.WakeAudioDelayMinutes.
        /// </summary>
        private static void WakeOutAudio()
        {
            if (Monitor.TryEnter(wSync))
            {
                try
                {
                    WaveLib.WakeOutAudio();
                }
                finally
                {
                    Monitor.Exit(wSync);
                }
            }

            Task.Delay(TimeSpan.FromMinutes(Config.WakeAudioDelayMinutes))
                .ContinueWith(t => Task.Run(WakeOutAudio));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event synchronously on the UI thread, so the calling thread waits for the
        /// handlers. Without an Application or dispatcher, nothing is raised.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                Application.Current?.Dispatcher?.Invoke(
                    new Action(() => { PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); }));
            }
        }
    }
}
