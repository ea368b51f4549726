/*
 * Serves as the loader entry for NAPA TRACS Enterprise. Main passes its arguments to
 * NapaTracsEnterpriseClient and returns that client's exit code, and Source gives that client's
 * options name. InstallPath finds the TRACS client folder under Program Files (x86). Version reads
 * the file version of TRACS.exe, which the client puts into its user agent.
 */
using System.IO;
using System.Diagnostics;
using System;

namespace Valdavik
{
    [IntegrationDllLoader(DisplayName = "NAPA TRACS Enterprise (use if both NAPA TRACS are detected)")]
    public class NapaTracsEnterpriseLoader
    {
        /// <summary>
        /// Cached result of Version; null until the first read.
        /// </summary>
        private static string version;

        public const string USERSETTING_SHOP_IDS = "NapaTracsEnterpriseShopIds";

        public static int Main(string[] args)
        {
            return NapaTracsEnterpriseClient.Main(args);
        }

        public static string Source
        {
            get
            {
                return NapaTracsEnterpriseClient.GetOptions().source.name;
            }
        }

		public static string InstallPath
		{
			get
			{
				// Only this one folder is checked, and null is returned when it does not exist.
				var standardPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "NAPA\\TRACS\\Client");
				if (Directory.Exists(standardPath))
				{
					return standardPath;
				}

				return null;
			}
		}

		public static string Version
		{
			get
			{
                // The lookup runs once per process. "(Not Detected)" is cached too, so an install
                // made later in the same process is not picked up.
                if (version == null)
                {
                    if (InstallPath != null)
                    {
                        var exePath = Path.Combine(InstallPath, "TRACS.exe");
                        if (File.Exists(exePath))
                        {
                            // Reads the file version resource of TRACS.exe.
                            version = FileVersionInfo.GetVersionInfo(exePath).FileVersion;
                        }
                        else
                        {
                            version = "(Not Detected)";
                        }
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
