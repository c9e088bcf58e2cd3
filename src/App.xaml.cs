/*
 * Starts the WPF application when run without arguments and otherwise acts as a command-line tool.
 * The "encode" and "encode-all" commands rewrite firmware files in place with each byte's nibbles
 * swapped, for one named file or for every firmware the loaded device configs list. The "publish"
 * command writes a new config.xml into a release folder, then deletes device folders and library
 * files that its supported device list does not keep.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;

namespace WelleNia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// WPF needs a single-threaded apartment UI thread; any argument at all selects command
        /// mode, and no window is shown.
        /// </summary>
        [System.STAThread]
        public static void Main(string[] args) {
            if (args.Length > 0) {// commands
                RunCmd(args);
            } else {
                App app = new App();
                app.InitializeComponent();
                app.Run();
            }
        }

        /// <summary>
        /// Unknown commands match nothing and leave the list empty. An exception is written to
        /// standard error and sets exit code 1; files written before the failure stay changed.
        /// </summary>
        static void RunCmd(string[] args) {
            try {
                List<string> files = new List<string>();
                string patharg = args.Length > 1 ? args[1] : string.Empty;
                // The command name is matched case-insensitively; a missing path becomes an empty
                // string, which File.Exists rejects and encode-all replaces with the application
                // directory.
                switch (args[0].ToLower()) {
                case "encode":
                    if (File.Exists(patharg)) files.Add(patharg);
                    break;
                case "encode-all":
                    // Each device contributes its folder joined with its firmware file name;
                    // devices without a firmware name are skipped.
                    files.AddRange(Config.LoadDevices(string.IsNullOrEmpty(patharg) ? Config.AppDirectory : patharg)
                        .Where(d => !string.IsNullOrEmpty(d.DeviceInfo.Firmware))
                        .Select(d => Path.Combine(d.Path, d.DeviceInfo.Firmware)));
                    break;
                case "publish":
                    PublishCmd(args);
                    return;
                }
                foreach (string file in files) {
                    byte[] data = File.ReadAllBytes(file);
                    // encode by swapping nibbles
                    for (int i = 0; i < data.Length; i++) {
                        // Swapping the halves turns 0x3C into 0xC3, and a second pass restores
                        // 0x3C, so encoding a file twice returns its first contents.
                        data[i] = (byte)(((data[i] >> 4) & 0xF) | ((data[i] << 4) & 0xF0));
                    }
                   File.WriteAllBytes(file, data);
                }
            } catch (System.Exception e) {
                System.Console.Error.WriteLine(e.Message);
                System.Environment.ExitCode = 1;
            }
        }

        /// <summary>
        /// Expects publish, the folder, then flags; -v, -t, -s and -faq each take the next
        /// argument, while -d takes every argument after it.
        /// </summary>
        static void PublishCmd(string[] args) {
            if (args.Length < 2) return;
            string path = args[1];
            if (!Directory.Exists(path)) return;
            var flags = new HashSet<string>() { "-v", "-t", "-d", "-s", "-faq" };
            int v = System.Array.IndexOf(args, "-v");
            int t = System.Array.IndexOf(args, "-t");
            int d = System.Array.IndexOf(args, "-d");
            int s = System.Array.IndexOf(args, "-s");
            int f = System.Array.IndexOf(args, "-faq");
            string last = args.LastOrDefault();
            // Gives up when the last argument is a flag or a value flag is followed by another
            // flag. Testing the last argument first keeps args[i + 1] inside the array, and an
            // absent flag (index -1) reads args[0], the command name. Example: publish out -v 1.2
            // -d A B gives v 2, d 4 and the device list A, B.
            if (last is null || flags.Contains(last) || new[] { v, t, s, f }.Any(i => flags.Contains(args[i + 1]))) return;
            if (d > -1 && (d <= s || d <= t || d <= v || d <= f)) return;

            var config = new Config();
            if (v > 1) config.AppVersion = args[v + 1];
            if (t > 1) config.AppTitle = args[t + 1];
            if (s > 1) config.SupportLink = args[s + 1];
            if (d > 1) config.SupportedDeviceConfigs.AddRange(args.Skip(d + 1));
            if (f > 1) config.FAQLink = args[f + 1];

            string configpath = Path.Combine(path, "Data", "Common", "config.xml");
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(Config));
            using (TextWriter textWriter = new StreamWriter(configpath)) {
                xmlSerializer.Serialize(textWriter, config);
            }
            // remove unsupported device folders and libs
            HashSet<string> libNames = new HashSet<string>();
            var devices = Config.LoadDevices(Path.Combine(path, "Data", "Devices"));
            foreach (var dev in devices) {
                string libFamily = BtLib.GetLibFamily(dev.DeviceInfo.HwVersion);
                if (config.SupportedDeviceConfigs.Contains(dev.DeviceInfo.ProjectName)) {
                    if (!string.IsNullOrEmpty(libFamily)) {// add lib to list
                        libNames.Add(libFamily);
                    }
                } else { // delete it
                    Directory.Delete(Path.Combine(path, "Data", "Devices", dev.DeviceInfo.ProjectName), true);
                }
            }
            // A library file survives only if its base name contains a family of a kept device, so
            // an empty family set deletes every file in Data\Lib.
            foreach (var lib in Directory.EnumerateFiles(Path.Combine(path, "Data", "Lib"))) {// excess lib deletion
                if (!libNames.Any(family => Path.GetFileNameWithoutExtension(lib).Contains(family))) {
                    File.Delete(lib);
                }
            }
        }
    }
}
