using System;
using System.Diagnostics;
using System.IO;

namespace Valdavik
{
    [IntegrationDllLoader(DisplayName = "R.O. Writer")]
    public class ROWriterLoader
    {
        private static string version;

        public static int Main(string[] args)
        {
            return ROWriterClient.Main(args);
        }

        public static string Source
        {
            get
            {
                return ROWriterClient.GetOptions().source.name;
            }
        }

        /// <summary>
        /// The ROWriter folder under the 32-bit Program Files directory, else null.
        /// </summary>
        public static string InstallPath
        {
            get
            {
                var standardPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "ROWriter");
                return Directory.Exists(standardPath) ? standardPath : null;
            }
        }

        /// <summary>
        /// The file version of ROWriter.exe, cached after the first read, including "(Not Detected)".
        /// </summary>
        public static string Version
        {
            get
            {
                if (version == null)
                {
                    var exePath = InstallPath == null ? null : Path.Combine(InstallPath, "ROWriter.exe");
                    version = File.Exists(exePath) ? FileVersionInfo.GetVersionInfo(exePath).FileVersion : "(Not Detected)";
                }
                return version;
            }
        }
    }
}
