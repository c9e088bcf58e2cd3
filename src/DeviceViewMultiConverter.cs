/*
 * Converts the current FirmwareUpdateStep into visibility, text alignment or an enabled flag for
 * the device view. The ConverterParameter is a FirmwareUpdateStepParam that picks which element is
 * asked about. The multi-binding form adds a device and config check for the update button and
 * otherwise falls back to the single-value mapping. Converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WelleNia
{
    public class DeviceViewMultiConverter : IValueConverter, IMultiValueConverter
    {
        /// <summary>
        /// The value must be a FirmwareUpdateStep and the parameter a FirmwareUpdateStepParam, or
        /// the casts throw. Any parameter not handled here returns null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var s = (FirmwareUpdateStep)value;
            var p = (FirmwareUpdateStepParam)parameter;
            switch (p)
            {
                // Collapsed frees the element's layout space, while Hidden keeps it. So the
                // version line disappears entirely on failure or low battery but keeps its space
                // in the other steps.
                case FirmwareUpdateStepParam.Version:
                    switch (s)
                    {
                        case FirmwareUpdateStep.StartUpdate:
                        case FirmwareUpdateStep.UpdateDone:
                            return Visibility.Visible;
                        case FirmwareUpdateStep.UpdateFailed:
                        case FirmwareUpdateStep.UpdateLowBattery:
                            return Visibility.Collapsed;
                        default:
                            return Visibility.Hidden;
                    }
                // The spinner shows in every step where work is in progress or a cancellation is
                // pending.
                case FirmwareUpdateStepParam.Spinner:
                    switch (s)
                    {
                        case FirmwareUpdateStep.Connecting:
                        case FirmwareUpdateStep.PrepareUpdate:
                        case FirmwareUpdateStep.ProcessingUpdate:
                        case FirmwareUpdateStep.ApplyUpdate:
                        case FirmwareUpdateStep.Reboot:
                        case FirmwareUpdateStep.Competing:
                        case FirmwareUpdateStep.UpdateCancelled:
                            return Visibility.Visible;
                        default:
                            return Visibility.Hidden;
                    }
                case FirmwareUpdateStepParam.Error:
                    switch (s)
                    {
                        case FirmwareUpdateStep.Disconnected:
                        case FirmwareUpdateStep.UnknownDevice:
                        case FirmwareUpdateStep.UpdateFailed:
                        case FirmwareUpdateStep.UnknownVersion:
                        case FirmwareUpdateStep.UpdateLowBattery:
                            return Visibility.Visible;
                        default:
                            return Visibility.Hidden;
                    }
                case FirmwareUpdateStepParam.Warning:
                    if (s == FirmwareUpdateStep.StartUpdate)
                        return Visibility.Visible;
                    else
                        return Visibility.Hidden;
                case FirmwareUpdateStepParam.Done:
                    if (s == FirmwareUpdateStep.UpToDate || s == FirmwareUpdateStep.UpdateDone)
                        return Visibility.Visible;
                    else
                        return Visibility.Hidden;
                case FirmwareUpdateStepParam.BatteryLevel:
                    if (s == FirmwareUpdateStep.UpdateLowBattery) return Visibility.Visible;
                    else return Visibility.Collapsed;
                case FirmwareUpdateStepParam.ProgressLevel:
                    if (s == FirmwareUpdateStep.ProcessingUpdate) return Visibility.Visible;
                    else return Visibility.Collapsed;
                // Only the failure hint is left-aligned; every other step centres it.
                case FirmwareUpdateStepParam.HintAlign:
                    if (s == FirmwareUpdateStep.UpdateFailed) return TextAlignment.Left;
                    else return TextAlignment.Center;
                // The button is disabled while the app is busy or the battery is low. Steps not
                // listed, such as Disconnected or UpdateFailed, keep it enabled so the user can
                // leave or retry.
                case FirmwareUpdateStepParam.ButtonEnabled:
                    switch (s)
                    {
                        case FirmwareUpdateStep.Connecting:
                        case FirmwareUpdateStep.Reboot:
                        case FirmwareUpdateStep.Competing:
                        case FirmwareUpdateStep.Updating:
                        case FirmwareUpdateStep.UpdateCancelled:
                        case FirmwareUpdateStep.UpdateLowBattery:
                            return false;
                        default:
                            return true;
                    }
                default:
                    break;
            }

            return null;
        }

        /// <summary>
        /// Expects the step in values[0], then a DeviceItem and a Config.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var s = (FirmwareUpdateStep)values[0];
            var p = (FirmwareUpdateStepParam)parameter;
            switch (p)
            {
                case FirmwareUpdateStepParam.ButtonEnabled:
                    // Only the StartUpdate step with a device gets the extra rule; every other
                    // case uses the single-value mapping.
                    if (s == FirmwareUpdateStep.StartUpdate && values[1] is DeviceItem item)
                    {
                        // For example, a single-device config whose supported list lacks the
                        // device's project name disables the button. Otherwise it needs a firmware
                        // file and a connected device.
                        if (values[2] is Config config && !config.IsMultiDevice && !config.SupportedDeviceConfigs.Contains(item.DeviceInfo.ProjectName))
                            return false;
                        else
                            return !string.IsNullOrEmpty(item.DeviceInfo.Firmware) && item.BtDevice.connected;
                    }
                    else return Convert(values[0], targetType, parameter, culture);
                default:
                    break;
            }
            return Convert(values[0], targetType, parameter, culture);
        }

        /// <summary>
        /// Both bindings are one-way, so converting back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
