/*
 * Tells the host how the QuickBooks Desktop integration is shown and configured: its display name
 * and its two per-account settings. It also says how to find the install folder and version on
 * this machine. Main and Source hand off to QuickbooksClient. InstallPath checks the registry and
 * file system, and Version reuses InstallPath and caches its answer for the life of the process.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using Valdavik;

namespace Valdavik
{
    [IntegrationDllLoader(DisplayName = "Quickbooks (Desktop)")]
    public class QuickbooksLoader
    {
        public const string REGISTRY_KEY = @"SOFTWARE\Intuit\QuickbooksCommon";
        public const string USERSETTING_ZERO_BALANCE = "QuickbooksZeroBalanceOnly";
        public const string USERSETTING_UPLOADABLE_CLASSES = "QuickbooksUploadableClasses";

        private static string version = null;
        /// <summary>
        /// Each spec gives the registry value name, the prompt text, the type and the default. The
        /// names match the setting values RemoteAccountSync reads and writes.
        /// </summary>
        public static readonly List<UserSettingSpec> userSettings = new List<UserSettingSpec>
        {
            new UserSettingSpec(USERSETTING_ZERO_BALANCE, "Only upload invoices with a $0 Balance", typeof(bool), false),
            new UserSettingSpec(USERSETTING_UPLOADABLE_CLASSES, "Upload invoices/sales receipts of the specified Quickbooks Class.\n  --For multiple Classes, separate with a comma.\n  --Leave blank to ignore Class when uploading.", typeof(string), "")
        };

        public static int Main(String[] args)
        {
            return QuickbooksClient.Main(args);
        }

        public static string Source => QuickbooksClient.GetOptions().source.name;
        
        public static string InstallPath
        {
            get
            {
                var drivePaths = DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed).Select(k => k.Name).ToList();
                var partialPathList = new List<string>
                {
                    @"Program Files (x86)\Common Files\Intuit\QuickBooks",
                    @"Program Files\Common Files\Intuit\QuickBooks"
                };

                // Pairs each drive with each folder in drive order. With drives C:\ and D:\ this
                // gives C:\ with the x86 folder, then C:\ with the plain folder, then the same two
                // for D:\.
                var paths = drivePaths.SelectMany(
                    drive => partialPathList.Select(path => Path.Combine(drive, path))
                ).ToList();

                var registryPath = RegistryKeyUtil.GetRegistryValue(REGISTRY_KEY, "CommonFilesPath");

                if (!string.IsNullOrWhiteSpace(registryPath))
                {
                    // When the registry gives a path, it is tried before any drive guess.
                    paths.Insert(0, registryPath);
                }

                // Returns the first candidate that exists on disk, or null when none does.
                return paths.Find(Directory.Exists);
            }
        }

        public static string Version
        {
            get
            {
                // The first result is kept, even "(Not Detected)", so an install made later is not
                // seen until the process restarts.
                if (version == null)
                {
                    if (File.Exists(InstallPath + @"\QBLaunch.exe"))
                    {
                        version = System.Diagnostics.FileVersionInfo.GetVersionInfo(InstallPath + @"\QBLaunch.exe").FileVersion;
                    }
                    else
                    {
                        version = "(Not Detected)";
                    }
                }
                return version;
            }
        }

        public static List<UserSettingSpec> UserSettings => userSettings;
    }
}
