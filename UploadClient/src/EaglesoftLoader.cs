/*
 * Gives the Eaglesoft integration its entry point and install details: Main forwards to
 * EaglesoftClient, Source reports the name set in its options, and InstallPath and Version locate
 * the Eaglesoft install and read the file version of its server executable.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;

namespace Valdavik
{
    [IntegrationDllLoader(DisplayName = "Eaglesoft")]
    public class EaglesoftLoader
    {
        public static int Main(string[] args)
        {
            return EaglesoftClient.Main(args);
        }

        public static string Source
        {
            get
            {
                return EaglesoftClient.GetOptions().source.name;
            }
        }

        public const string REGISTRY_KEY = @"SOFTWARE\Eaglesoft\Paths";
        public static string InstallPath
        {
            get
            {
                // A path from the registry is tried before the fixed default; the first that
                // exists as a directory wins, and null comes back if neither does.
                var paths = new List<string>() { @"C:\Eaglesoft\Shared Files" };
                var registryPath = RegistryKeyUtil.GetRegistryValue(REGISTRY_KEY, "Shared Files");
                if (!string.IsNullOrWhiteSpace(registryPath))
                {
                    paths.Insert(0, registryPath);
                }
                return paths.Find(Directory.Exists);
            }
        }

        /// <summary>
        /// Cached after the first read, including the "(Not Detected)" result, so a later install
        /// is not seen while the process runs.
        /// </summary>
        static string version;
        
        public static string Version
        {
            get
            {
                if (version == null)
                {
                    var filePath = InstallPath + @"\PattersonAppServer.exe";
                    if (File.Exists(filePath))
                    {
                        // FileVersion is the version text stored in the executable's version
                        // resource.
                        version = FileVersionInfo.GetVersionInfo(filePath).FileVersion;
                    }
                    else
                    {
                        version = "(Not Detected)";
                    }
                }
                return version;
            }
        }
    }
}
