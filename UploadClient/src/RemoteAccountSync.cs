/*
 * Copies one account's settings between a key under HKLM and an admin endpoint addressed by
 * business id and integration name. SyncFromCloud reads the id and loader name from the key,
 * fetches an Account and writes it back through SaveAccountToRegistry. SyncToCloud builds an
 * Account with GetAccountFromRegistry and posts it. Upload dates move between the registry's local
 * string form and UTC ISO-8601, and a fixed table maps loader names to integration names and back.
 * Both sync methods report any exception through Logger.Notify instead of throwing it.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Net;

namespace Valdavik
{
    /// <summary>
    /// Sync the account to/from the cloud, and have a local copy of this in the registry
    /// </summary>
    public static class RemoteAccountSync
    {
        /// <summary>
        /// The endpoint that we send the config updates to.
        /// </summary>
        private const string ADMIN_ACCOUNT_BASE_URL = "https://connect-api.vendor.example/admin/account";

        /// <summary>
        /// Full sync process from cloud to registry
        /// </summary>
        /// <param name="registryLocation">What registry location to sync to</param>
        public static void SyncFromCloud(string registryLocation)
        {
            // Any failure ends in the catch below and is reported rather than rethrown. That
            // includes a missing BusinessID or IntegrationDllLoader value, the HTTP call, or a key
            // mismatch in SaveAccountToRegistry.
            try
            {
                Logger.Log($@"Starting remote config sync to {Environment.MachineName}\{Environment.UserName} {registryLocation}");

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryLocation))
                {
                    // When the key does not exist, nothing is fetched and only the start message
                    // is logged.
                    if (key != null)
                    {
                        string businessId = key.GetValue("BusinessID").ToString();
                        // The stored value is a loader type name such as
                        // Valdavik.QuickbooksLoader, which the table turns into the URL segment
                        // QBD.
                        string platform = GetIntegrationName(key.GetValue("IntegrationDllLoader").ToString());
                        string url = $"{ADMIN_ACCOUNT_BASE_URL}/{businessId}/{platform}";
                        string credentials = UploadClient.RequestPassword("admin", "api");
                        Account account = HttpConnection.SendGetRequest<Account>(url, credentials);

                        //opening a new reg key here as administrator to modify
                        SaveAccountToRegistry(account, registryLocation);
                        Logger.Log($"Remote config sync complete");
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message is reported here, while SyncToCloud reports the whole
                // exception.
                Logger.Notify("{0}", e.Message);
            }
        }

        /// <summary>
        /// Full sync process from registry to cloud
        /// </summary>
        /// <param name="registryLocation"></param>
        public static void SyncToCloud(string registryLocation)
        {
            try
            {
                Logger.Log($@"Starting remote config sync from {Environment.MachineName}\{Environment.UserName} {registryLocation}");
                //opening key as administrator
                Account accountFromRegistry = GetAccountFromRegistry(registryLocation);

                // GetAccountFromRegistry returns null only when the key is absent; an existing key
                // still gives an Account even if every value in it is missing.
                if (accountFromRegistry != null)
                {
                    string url = $"{ADMIN_ACCOUNT_BASE_URL}/{accountFromRegistry.BusinessID}/{accountFromRegistry.IntegrationName}";
                    string credentials = UploadClient.RequestPassword("admin", "api");

                    HttpConnection.SendPostRequest(url, accountFromRegistry, HttpStatusCode.OK, credentials);
                    Logger.Log($"Remote config sync complete");
                }
                else
                {
                    Logger.Log($"Nothing to sync. No settings found at registry location {registryLocation}");
                }
            }
            catch (Exception e)
            {
               // Passes the exception itself, so more than its message reaches the log.
               Logger.Notify("{0}", e);
            }
        }

        /// <summary>
        /// Translate the stored DateTime string => API-specific DateTime format
        /// </summary>
        /// <param name="registryDate"></param>
        /// <returns></returns>
        public static string RegistryDateToAccountDate(string registryDate)
        {
            // Null, empty or whitespace input gives null, so a missing registry value stays absent
            // from the Account.
            if (!string.IsNullOrWhiteSpace(registryDate))
            {
                // Parsing uses the current culture, and a string it cannot parse throws, which the
                // sync methods catch. A zone-less value is treated as local time, so 10:00 on a
                // machine two hours ahead of UTC comes out as 08:00 with a Z suffix and seven
                // fraction digits.
                DateTime date = DateTime.Parse(registryDate);
                date = date.ToUniversalTime();
                return date.ToString("o"); //use "o" for ISO-8601 formatting
            }

            return null;
        }

        /// <summary>
        /// Fetch an account from the registry
        /// </summary>
        public static Account GetAccountFromRegistry(string registryLocation)
        {
            //opening key as administrator
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryLocation, true))
            {
                // Opening with write access means the caller needs write permission on the key
                // even though it is only read here; without it the open throws.
                if (key != null)
                {
                    var apiKey = key.GetValue("ApiKey")?.ToString();
                    var businessId = key.GetValue("BusinessID")?.ToString();
                    // An unknown or missing loader name gives a null IntegrationName.
                    var integrationName = GetIntegrationName(key.GetValue("IntegrationDllLoader")?.ToString());
                    var locationId = key.GetValue("LocationID")?.ToString();
                    // Only LastUpload and LastTransactionHistoryUpload are converted to UTC
                    // ISO-8601; the customer and vehicle upload values are sent exactly as stored.
                    var lastUpload = RegistryDateToAccountDate(key.GetValue("LastUpload")?.ToString());
                    var lastCustomerUpload = key.GetValue("LastCustomerUpload")?.ToString();
                    var lastVehicleUpload = key.GetValue("LastVehicleUpload")?.ToString();
                    var lastHistoryUpload = RegistryDateToAccountDate(key.GetValue("LastTransactionHistoryUpload")?.ToString());

                    // Every read uses ?. so a missing value becomes null instead of throwing.
                    var data = new Data
                    {
                        ConnectString = key.GetValue("ConnectString")?.ToString(),
                        Server = key.GetValue("Server")?.ToString(),
                        Database = key.GetValue("Database")?.ToString(),
                        DataString = key.GetValue("DataString")?.ToString(),
                        QuickbooksFileName = key.GetValue("QuickbooksFileName")?.ToString()
                    };

                    var userSettings = new UserSettings
                    {
                        MitchellManagerDateTrigger = key.GetValue("MitchellManagerDateTrigger")?.ToString(),
                        NapaTracsEnterpriseShopIds = key.GetValue("NapaTracsEnterpriseShopIds")?.ToString(),
                        QuickbooksZeroBalanceOnly = key.GetValue("QuickbooksZeroBalanceOnly")?.ToString(),
                        QuickbooksUploadableClasses = key.GetValue("QuickbooksUploadableClasses")?.ToString(),
                        UninstallMachineName = key.GetValue("UninstallMachineName")?.ToString(),
                        customersEnabled = key.GetValue("CustomersEnabled")?.ToString(),
                        vehiclesEnabled = key.GetValue("VehiclesEnabled")?.ToString(),
                        appointmentsEnabled = key.GetValue("AppointmentsEnabled")?.ToString(),
                        confirmationsEnabled = key.GetValue("ConfirmationsEnabled")?.ToString(),
                    };

                    //we only want to send data if it exists
                    if (data.ConnectString == null && data.Server == null && data.Database == null && data.DataString == null && data.QuickbooksFileName == null)
                    {
                        // The group is dropped only when all five values are missing. One value
                        // that exists, even as an empty string, keeps the whole Data object.
                        data = null;
                    }

                    //we only want to send user_settings if it exists
                    if (userSettings.QuickbooksZeroBalanceOnly == null &&
                        userSettings.QuickbooksUploadableClasses == null &&
                        userSettings.MitchellManagerDateTrigger == null &&
                        userSettings.NapaTracsEnterpriseShopIds == null &&
                        userSettings.UninstallMachineName == null &&
                        userSettings.customersEnabled == null &&
                        userSettings.vehiclesEnabled == null &&
                        userSettings.appointmentsEnabled == null &&
                        userSettings.confirmationsEnabled == null
                        )
                    {
                        // A null settings group is also what SaveAccountToRegistry treats as
                        // removing every setting, because its ?. reads then give null for each
                        // one.
                        userSettings = null;
                    }

                    // ApiKey, BusinessID and the integration name are the three values
                    // AssertKeysMatch compares when an account is written back.
                    return new Account
                    {
                        ApiKey = apiKey,
                        BusinessID = businessId,
                        IntegrationName = integrationName,
                        LocationID = locationId,
                        LastUpload = lastUpload,
                        LastCustomerUpload = lastCustomerUpload,
                        LastVehicleUpload = lastVehicleUpload,
                        LastTransactionHistoryUpload = lastHistoryUpload,
                        Data = data,
                        UserSettings = userSettings
                    };
                }

                // A missing key gives null, which SyncToCloud logs as nothing to sync.
                return null;
            }
        }

        /// <summary>
        /// Reverses RegistryDateToAccountDate
        /// </summary>
        public static string AccountDateToRegistryDate(string accountDate)
        {
            // Null or blank input gives null, which UpdateRegistryValue turns into deleting the
            // stored value.
            if (!string.IsNullOrWhiteSpace(accountDate))
            {
                // Parsing an ISO string with a Z suffix yields local time. The parameterless
                // ToString then writes it in the current culture's general form without fractions
                // of a second, so a round trip through RegistryDateToAccountDate matches only to
                // the second.
                return DateTime.Parse(accountDate).ToString();
            }

            return null;
        }

        /// <summary>
        /// Properly save an account to the registry, including values *NOT* editable
        /// remotely, by checking for existing values in the registry
        /// </summary>
        public static void SaveAccountToRegistry(Account account, string registryLocation)
        {
            // CreateSubKey makes the key if it is absent, but a new key has no BusinessID, so
            // AssertKeysMatch throws before anything is written. This method can only update an
            // account that is already in the registry.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(registryLocation))
            {
                if (key != null)
                {
                    // Runs before any write, so a mismatched account leaves the key untouched.
                    // ApiKey, BusinessID and IntegrationDllLoader are never written here, which
                    // keeps them from being changed remotely.
                    AssertKeysMatch(key, account);

                    // Each call below writes only when the value differs, and deletes the registry
                    // value when the account value is null or blank.
                    UpdateRegistryValue(key, "LastUpload", AccountDateToRegistryDate(account.LastUpload));
                    UpdateRegistryValue(key, "LastCustomerUpload", account.LastCustomerUpload);
                    UpdateRegistryValue(key, "LastVehicleUpload", account.LastVehicleUpload);
                    UpdateRegistryValue(key, "LastTransactionHistoryUpload", AccountDateToRegistryDate(account.LastTransactionHistoryUpload));

                    UpdateRegistryValue(key, "LocationID", account.LocationID);

                    //specific/editable per integration here
                    UpdateRegistryValue(key, "ConnectString", account.Data?.ConnectString);
                    // A null Data group removes all five of these values from the key.
                    UpdateRegistryValue(key, "Server", account.Data?.Server);
                    UpdateRegistryValue(key, "Database", account.Data?.Database);
                    UpdateRegistryValue(key, "DataString", account.Data?.DataString);
                    UpdateRegistryValue(key, "QuickbooksFileName", account.Data?.QuickbooksFileName);

                    //user settings
                    UpdateRegistryValue(key, "MitchellManagerDateTrigger", account.UserSettings?.MitchellManagerDateTrigger);
                    // A null UserSettings group removes every one of these setting values.
                    UpdateRegistryValue(key, "NapaTracsEnterpriseShopIds", account.UserSettings?.NapaTracsEnterpriseShopIds);
                    UpdateRegistryValue(key, "QuickbooksZeroBalanceOnly", account.UserSettings?.QuickbooksZeroBalanceOnly);
                    UpdateRegistryValue(key, "QuickbooksUploadableClasses", account.UserSettings?.QuickbooksUploadableClasses);
                    UpdateRegistryValue(key, "UninstallMachineName", account.UserSettings?.UninstallMachineName);
                    UpdateRegistryValue(key, "CustomersEnabled", account.UserSettings?.customersEnabled);
                    UpdateRegistryValue(key, "VehiclesEnabled", account.UserSettings?.vehiclesEnabled);
                    UpdateRegistryValue(key, "AppointmentsEnabled", account.UserSettings?.appointmentsEnabled);
                    UpdateRegistryValue(key, "ConfirmationsEnabled", account.UserSettings?.confirmationsEnabled);
                }
            }
        }

        /// <summary>
        /// Update a registry value if the given account value is valid, or delete it it's defined, but
        /// the account value is null or empty
        /// </summary>
        /// <param name="key"></param>
        /// <param name="valueName"></param>
        /// <param name="accountValue"></param>
        public static void UpdateRegistryValue(RegistryKey key, string valueName, string accountValue)
        {
            // Only the connection string is masked in the log; every other old and new value is
            // logged as it is.
            bool hideValues = valueName == "ConnectString";
            // Whitespace counts as no value: an account value of " " deletes an existing registry
            // value instead of storing the spaces.
            if (!string.IsNullOrWhiteSpace(accountValue))
            {
                // Compares against the stored value's string form, so stored "1" against account
                // "1" writes and logs nothing, while "1" against "true" overwrites. A string
                // passed to SetValue is stored as a string value, whatever kind was there before.
                if (key.GetValue(valueName) == null || (key.GetValue(valueName) != null && key.GetValue(valueName).ToString() != accountValue))
                {
                    Logger.Warning($"Updating registry value {valueName} from \"{(hideValues ? "***" : key.GetValue(valueName)?.ToString())}\" to \"{(hideValues ? "***" : accountValue)}\"");
                    key.SetValue(valueName, accountValue);
                }
            } else if(key.GetValue(valueName) != null) {
                Logger.Warning($"Deleting registry value {valueName} \"{(hideValues ? "***" : key.GetValue(valueName).ToString())}\"");
                // Passing false means a value that disappeared after the check above does not
                // throw.
                key.DeleteValue(valueName, false);
            }
        }

        /// <summary>
        /// A little bit of key validation
        /// </summary>
        public static void AssertKeysMatch(RegistryKey key, Account account)
        {
            // Each check treats a missing registry value as a mismatch, so all three identity
            // values must already exist in the key.
            if(key.GetValue("BusinessID") == null || key.GetValue("BusinessID").ToString() != account.BusinessID)
            {
                throw new Exception("Sync to registry failed: business ids don't match or null.");
            }

            if (key.GetValue("ApiKey") == null || key.GetValue("ApiKey").ToString() != account.ApiKey)
            {
                throw new Exception("Sync to registry failed: api keys don't match or null.");
            }

            // The account's integration name is first mapped back to a loader name, for example
            // QBD to Valdavik.QuickbooksLoader. An unknown name maps to null, which never equals
            // the stored value, so the check fails.
            if (key.GetValue("IntegrationDllLoader") == null || key.GetValue("IntegrationDllLoader").ToString() != GetIntegrationDllLoader(account.IntegrationName))
            {
                throw new Exception("Sync to registry failed: integration names don't match or null.");
            }
        }

        /// <summary>
        /// from DLL loader name to integration names
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> loaderNameToIntegrationName = new System.Collections.Generic.Dictionary<string, string>
        {
            { "Valdavik.DentrixLoader", "Dentrix" },
            { "Valdavik.DentrixEnterpriseLoader", "DentrixEnterprise" },
            { "Valdavik.EaglesoftLoader", "Eaglesoft" },
            { "Valdavik.LankarLoader", "LANKAR" },
            { "Valdavik.MitchellManagerSELoader", "MitchellManager" },
            { "Valdavik.NapaTracsLoader", "NapaTracs" },
            { "Valdavik.NapaTracsEnterpriseLoader", "NapaTracsEnterprise" },
            { "Valdavik.OpenDentalLoader", "OpenDentalDesktop" },
            { "Valdavik.QuickbooksLoader", "QBD" },
            { "Valdavik.ROWriterLoader", "ROWriter" }
        };

        /// <summary>
        /// Returns null for a null or unlisted loader name instead of throwing.
        /// </summary>
        public static string GetIntegrationName(string integrationDllLoader)
        {
            if(integrationDllLoader == null || !loaderNameToIntegrationName.ContainsKey(integrationDllLoader)){
                return null;
            }
            
            return loaderNameToIntegrationName[integrationDllLoader];
        }

        public static string GetIntegrationDllLoader(string integrationName)
        {
            try
            {
                // Searches the table by value, and First throws when nothing matches, which the
                // catch turns into null. The match is case-sensitive, so "qbd" gives null. The
                // table's values are unique, so at most one entry can match.
                var ret = loaderNameToIntegrationName.First((System.Collections.Generic.KeyValuePair<string, string> kvp) => kvp.Value == integrationName);
                return ret.Key;
            }
            catch
            {
                return null;
            }
        }
    }
}
