/*
 * Serves as the loader entry for the Mitchell Manager SE integration. Main hands its arguments to
 * MitchellManagerSEClient and returns that client's exit code. Source reports the name from that
 * client's options, and InstallPath locates the installation folder.
 */
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;

namespace Valdavik
{
    [IntegrationDllLoader(DisplayName = "Mitchell Manager SE")]
    public class MitchellManagerSELoader
    {
        public const string REGISTRY_KEY_INSTALL_LOCATION = @"SOFTWARE\M1-SK\ShopStreamXt\Host";
        public const string KNOWN_INSTALL_PATH_1 = @"C:\Program Files (x86)\M1-SK\Teamworks";

        public const string USERSETTING_DATE_TRIGGER = "MitchellManagerDateTrigger";
        public const string USERSETTING_DATE_TRIGGER_DEFAULT = "TimeOut";

        public static int Main(string[] args)
        {
            return MitchellManagerSEClient.Main(args);
        }

        public static string Source
        {
            get
            {
                return MitchellManagerSEClient.GetOptions().source.name;
            }
        }

        public static string InstallPath
        {
            get
            {
                var knownPaths = new List<string>()
                {
                    KNOWN_INSTALL_PATH_1
                };

                var registryKeys = new List<string>()
                {
                    REGISTRY_KEY_INSTALL_LOCATION
                };

                // A non-blank registry InstallLocation wins. Otherwise the first listed path that
                // exists on disk is returned, or null when none does, because List.Find returns
                // the default value on no match.
                foreach (var registryKey in registryKeys)
                {
                    var location = RegistryKeyUtil.FindRegistryValue(registryKey, "InstallLocation");
                    if (!string.IsNullOrWhiteSpace(location))
                    {
                        return location;
                    }
                }

                return knownPaths.Find(Directory.Exists);
            }
        }
    }
}
