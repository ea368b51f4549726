using System;
using Microsoft.Win32;
using System.Linq;

using System.Security.AccessControl;
using System.Security.Permissions;

namespace Valdavik
{
    public static class RegistryKeyUtil
    {
        /// <summary>
        /// Get a specific registry value from either 32bit or 64bit registry hive
        /// </summary>
        /// <param name="RegKey"></param>
        /// <param name="ValueName"></param>
        /// <returns></returns>
        public static string GetRegistryValue(String RegKey, String ValueName)
        {
           // The 32-bit view is read first, so a value present in both views comes from the 32-bit
           // one.
           return GetRegistryValue(RegKey, ValueName, RegistryView.Registry32) ?? GetRegistryValue(RegKey, ValueName, RegistryView.Registry64);
        }

        private static string GetRegistryValue(string regKey, string valueName, RegistryView view)
        {
            try
            {
                using (RegistryKey localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey key = localMachine.OpenSubKey(regKey))
                    return key != null ? key.GetValue(valueName).ToString() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Find a RegistryKey in HKLM, HKCU or HKU.
        /// 
        /// First tries LocalMachine, then CurrentUser. Failing that, loops through all other users.
        /// Take a look at https://stackoverflow.com/questions/10303242/hkey-current-user-doesnt-contain-correct-registry-for-current-user-when-running for more explanation
        /// </summary>
        /// <param name="keyName"></param>
        public static RegistryKey FindKeyInHKLMOrUser(string keyName, string valueName = null)
        {
            //try to open a key in HKLM first
            RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName);
            // With valueName given, a key only counts when that value is non-blank; otherwise the
            // next location is tried.
            if (key == null || RegistryValueSearchedAndNotFound(key, valueName))
            {
                //if it doesn't exist, open it in HKCU
                key?.Dispose();
                key = Registry.CurrentUser.OpenSubKey(keyName);
                if (key == null || RegistryValueSearchedAndNotFound(key, valueName))
                {
                    //if it still doesn't exist, then get the ProfileList of all user SIDs
                    //take a look at https://stackoverflow.com/questions/10303242/hkey-current-user-doesnt-contain-correct-registry-for-current-user-when-running for more explanation
                    string[] userSIDArray;
                    using (var profileList = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList"))
                        userSIDArray = profileList.GetSubKeyNames();

                    foreach (string userSID in userSIDArray)
                    {

                        // Only profiles whose hives are loaded appear under HKEY_USERS; others
                        // open as null.
                        key?.Dispose();
                        key = Registry.Users.OpenSubKey(userSID + "\\" + keyName);

                        // If no profile matches, the key from the last SID tried is returned,
                        // which may be null or lack the value.
                        if (key != null && RegistryValueNotSearchedOrFound(key, valueName))
                        {
                            break;
                        }
                    }
                }
            }

            // The returned key is left open for the caller.
            return key;
        }

        /// <summary>
        /// RegistryValueNotSearchedOrFound is the exact negation of this.
        /// </summary>
        private static bool RegistryValueSearchedAndNotFound(RegistryKey key, string valueName)
        {
            return valueName != null && string.IsNullOrWhiteSpace(GetRegistryValue(key, valueName));
        }

        private static bool RegistryValueNotSearchedOrFound(RegistryKey key, string valueName)
        {
            return valueName == null || !string.IsNullOrWhiteSpace(GetRegistryValue(key, valueName));
        }

        /// <summary>
        /// Find a registry value under either HKLM or HKU
        /// </summary>
        public static string FindRegistryValue(string keyName, string valueName)
        {
            using (RegistryKey key = FindKeyInHKLMOrUser(keyName, valueName))
            {
                // Null when no key was found or the value is missing.
                return GetRegistryValue(key, valueName);
            }
        }

        /// <summary>
        /// Get a registry value and return null if no key or value found
        /// </summary>
        public static string GetRegistryValue(RegistryKey key, string valueName)
        {
            return key?.GetValue(valueName)?.ToString();
        }

        /// <summary>
        /// Allow the given user to write to a registry key, for our limited use case.
        /// </summary>
        public static void AllowUserPermissionsForKey(string user, string regKey, RegistryView view = RegistryView.Default)
        {
            // Throws SecurityException before any change if the code lacks full access to regKey.
            RegistryPermission registryPermission = new RegistryPermission(RegistryPermissionAccess.AllAccess, regKey);
            registryPermission.Demand();

            // Grants reading and setting values, creating and enumerating subkeys, notify and
            // reading permissions, but not delete or changing permissions; inherited by subkeys.
            RegistryAccessRule rule = new RegistryAccessRule(user,
                                                        RegistryRights.QueryValues | RegistryRights.SetValue | RegistryRights.CreateSubKey | RegistryRights.EnumerateSubKeys | RegistryRights.Notify |
                                                        RegistryRights.ReadPermissions,
                                                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                        PropagationFlags.None,
                                                        AccessControlType.Allow);

            // Set the new access control list on the registry key,
            // overwriting any existing access control list.
            RegistrySecurity security = new RegistrySecurity();
            security.AddAccessRule(rule);

            // view picks the 32- or 64-bit HKLM view, and Default follows the process's bitness.
            // The key is created if missing.
            using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey createdKey = localMachine.CreateSubKey(regKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                createdKey.SetAccessControl(security);
            }
        }
    }
}
