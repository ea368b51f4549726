/*
 * Keeps the updater's last ETag and starting URL in a local-machine registry key, reading them
 * once in the constructor and writing both back on Save. Properties keep their defaults when the
 * key or a value is absent.
 */
using System.Security.Permissions;
using Microsoft.Win32;

namespace Valdavik
{
    public class UpdaterState
    {
        public const string REGISTRY_KEY = @"SOFTWARE\Valdavik\Upload Client\Updater";

        public string LastETag { get; set; } = "";
        public string StartingUrl { get; set; } = "https://clients.upload.vendor.example/stable/Upload_Client_Installer.msi";

        private RegistryPermission registryPermission = new RegistryPermission(RegistryPermissionAccess.AllAccess, @"HKEY_LOCAL_MACHINE\" + REGISTRY_KEY);

        public UpdaterState()
        {
            registryPermission.Demand();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY))
            {
                if (key != null)
                {
                    // GetValue falls back to the property's current default when a value is
                    // missing, so only stored values replace defaults.
                    LastETag = (string)key.GetValue("LastETag", LastETag);
                    StartingUrl = (string)key.GetValue("StartingUrl", StartingUrl);
                }
            }
        }

        public void Save()
        {
            // CreateSubKey opens the key or creates it, and the finally block closes it even if a
            // write throws.
            RegistryKey key = Registry.LocalMachine.CreateSubKey(REGISTRY_KEY, RegistryKeyPermissionCheck.ReadWriteSubTree);
            try
            {
                key.SetValue("LastETag", LastETag);
                key.SetValue("StartingUrl", StartingUrl);
            }
            finally
            {
                key.Close();
            }
        }
    }
}
