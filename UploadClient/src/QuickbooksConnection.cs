using QBFC13Lib;
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Valdavik
{
    /// <summary>
    /// A static class to hold on to a static reference to a Quickbooks session manager,
    /// so that multiple threads can use it
    /// </summary>
    public static class QuickbooksConnection
    {
        /// <summary>
        /// Shared by all callers and replaced on each Connect; null after Disconnect, so
        /// CreateMsgSetRequest and MakeRequest need a prior Connect.
        /// </summary>
        private static IQBSessionManager sessionManager;

        public const string REGISTRY_VAL_FILENAME = "QuickbooksFileName";

        /// <summary>
        /// Connect to quickbooks client, based on whether it's open or not.
        /// </summary>
        public static void Connect()
        {
            string registryKey = ClientState.GetActiveState().LocationRegistryKeyName;
            string fileName = RegistryKeyUtil.GetRegistryValue(registryKey, REGISTRY_VAL_FILENAME);
            //Connect to QuickBooks and begin a session
            sessionManager = new QBSessionManager();
            sessionManager.OpenConnection2(" ", "Valdavik Upload Client", ENConnectionType.ctLocalQBD);
            // Set before BeginSession, so the session is requested read-only.
            sessionManager.QBAuthPreferences.PutIsReadOnly(true);

            try
            {
                sessionManager.BeginSession(fileName, ENOpenMode.omDontCare);
            }
            catch (COMException e)
            {
                // The retry only runs when a file name was configured; with none, the original
                // COMException is rethrown unchanged.
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    Logger.Notify(e.InnerException != null ? e.InnerException.ToString() : e.ToString());
                    Logger.Log("Connect to company file in account settings failed. Attempting to connect with empty company file");
                    Disconnect();
                    sessionManager = new QBSessionManager();
                    sessionManager.OpenConnection2(" ", "Valdavik Upload Client", ENConnectionType.ctLocalQBD);
                    sessionManager.QBAuthPreferences.PutIsReadOnly(true);
                    // A null file name attaches to whichever company file the desktop client
                    // currently has open.
                    sessionManager.BeginSession(null, ENOpenMode.omDontCare);
                    var actualFileName = sessionManager.GetCurrentCompanyFileName();
                    // Compared case-insensitively, so "C:\Books\Co.QBW" and "c:\books\co.qbw"
                    // match; a different company file throws instead of being used.
                    if (fileName.ToUpper() != actualFileName.ToUpper())
                    {
                        Disconnect();
                        throw new Exception($"Attempted to connect with empty company file, it connected successfully but did not match the expected company file, so aborting. Expected {fileName} Actual {actualFileName}");
                    }
                }
                else
                {
                    sessionManager.CloseConnection();
                    sessionManager = null;
                    throw;
                }
            }

            // With no configured name, the file the client opened is written back so later
            // connects ask for the same file. The write uses the process's default registry view,
            // while the read tried the 32-bit view first.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = sessionManager.GetCurrentCompanyFileName();
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(registryKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    key.SetValue(REGISTRY_VAL_FILENAME, fileName);
                }
            }
        }

        /// <summary>
        /// Close the current session
        /// </summary>
        public static void Disconnect()
        {
            if(sessionManager != null)
            {
                sessionManager.EndSession();
                sessionManager.CloseConnection();
                sessionManager = null;
            }
        }

        /// <summary>
        /// Get the latest version of QBXML spec, cap it at 13.0
        /// </summary>
        /// <returns></returns>
        private static Version latestVersion;
        /// <summary>
        /// The result is cached for the life of the process, across reconnects. The loop keeps the
        /// largest listed entry above 1.0: a list of 1.0, 13.0, 12.0 yields 13.0.
        /// </summary>
        private static Version GetLatestVersion()
        {
            if (latestVersion == null)
            {
                // The host query itself is built at version 1.0, because the supported list is not
                // yet known.
                IMsgSetRequest getLatestVersionRq = sessionManager.CreateMsgSetRequest("US", 1, 0);
                getLatestVersionRq.AppendHostQueryRq();

                IMsgSetResponse response = sessionManager.DoRequests(getLatestVersionRq);
                IHostRet hostRet = (IHostRet)response.ResponseList.GetAt(0).Detail;

                IBSTRList supportedVersions = hostRet.SupportedQBXMLVersionList;
                for (int i = 0; i < supportedVersions.Count; i++)
                {
                    Version versionNumber = Version.Parse(supportedVersions.GetAt(i));
                    if (versionNumber > (latestVersion ?? new Version(1, 0)))
                    {
                        latestVersion = versionNumber;
                    }
                }
            }

            Version max = new Version(13, 0);
            // The cap is applied on every call, not stored in the cache: a host reporting 16.0
            // gives 13.0, one reporting 12.0 gives 12.0.
            return latestVersion <= max ? latestVersion : max;
        }

        /// <summary>
        /// Create a CDO message set request to perform some action
        /// </summary>
        /// <returns></returns>
        public static IMsgSetRequest CreateMsgSetRequest()
        {
            Version version = GetLatestVersion();
            short major = Convert.ToInt16(version.Major);
            short minor = Convert.ToInt16(version.Minor);
            return sessionManager.CreateMsgSetRequest("US", major, minor);
        }

        /// <summary>
        /// Make a request to the quickbooks desktop client, blocking
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static IMsgSetResponse MakeRequest(IMsgSetRequest request)
        {
            return sessionManager.DoRequests(request);
        }
    }
}
