using Valdavik.DentrixAPIServiceReference;
using Valdavik.Properties;
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;

namespace Valdavik
{
    /// <summary>
    /// Custom extension for Dentrix developer network
    /// https://www.dentalprogress.org/
    /// </summary>
    public static class DentrixAPI
    {
        [DllImport("Dentrix.API.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern void DENTRIXAPI_GetConnectionString([MarshalAs(UnmanagedType.LPStr)]string szUserId, [MarshalAs(UnmanagedType.LPStr)]string szPassword, StringBuilder szConnectionsString, int ConnectionStringSize);

        /// <summary>
        /// Registers the developer user with Dentrix: through the helper service when IsG62OrHigher
        /// holds, otherwise by running an extracted utility.
        /// </summary>
        public static void CreateUser()
        {
            if (IsG62OrHigher)
            {
                RegisterDentrixAPIUser();
            }
            else
            {
                ExtractAndRunCreateUserUtility();
            }
        }
        
        // This method is used for 6.2 or higher, which uses a x64 service instance to avoid Dentrix API
        // limitations on 32-bit clients
        internal static void RegisterDentrixAPIUser()
        {
            var exeFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string keyFilePath = Path.Combine(exeFolder, "YOUR_DDP_USER_ID.dtxkey");

            // The helper service is given this path and reads the key from it, so the file must
            // exist before RegisterUser is called.
            File.WriteAllBytes(keyFilePath, Resources.yRtpfxD1);

            Process process = null;
            try
            {
                var processInfo = new ProcessStartInfo
                {
                    FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "BririVo.exe"),
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    // BririVo serves until its standard input gives a line, and says when it listens.
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                process = new Process { StartInfo = processInfo };
                // The helper hosts the service at the fixed localhost endpoint. It is started for
                // this one call and killed in the finally block, even when the call throws.
                process.Start();
                process.StandardOutput.ReadLine();
                int result;
                using (var client = GetDentrixAPIServiceClient())
                    result = client.RegisterUser(keyFilePath);

                // Any non-zero return code counts as failure. The helper process is still killed
                // on the way out.
                if (result != 0)
                {
                    throw new Exception("Dentrix API register user failed with return code: " + result);
                }
            }
            finally
            {
                if(process != null)
                {
                    // kill the dtx API
                    process.Kill();
                }
            }
        }

        // This method is used for <6.2 to avoid extra netfx dependency
        internal static void ExtractAndRunCreateUserUtility()
        {
            // write to temp dir
            var tempDir = Path.GetTempPath();

            // The fixed file name means each run overwrites the previously extracted utility.
            string exeName = Path.Combine(tempDir, "CreateUser-YOUR_DDP_USER_ID.exe");

            File.WriteAllBytes(exeName, Resources.CreateUser_yRtpfxD1);

            using (var process = new Process
            {
                StartInfo =
                {
                    FileName = exeName
                }
            })
            {
                process.Start();
                // This waits only for the extracted utility. The DDPCreateUser process it starts can
                // outlive it and keep the file locked.
                process.WaitForExit();
            }

            // Cant clean up the extracted executable due to a file locking issue with the process register with Dentrix.
            // Wait until that process terminates, then delete the temp executable
            var dentrixHostProc = Process.GetProcessesByName("DDPCreateUser").FirstOrDefault();
            // If no DDPCreateUser process is running, the file is deleted straight away.
            if (dentrixHostProc != null)
            {
                dentrixHostProc.WaitForExit();
            }
            File.Delete(exeName);
        }

        public static string GetConnectionString(string userId, string password)
        {
            string result = "";
            if (IsG62OrHigher)
            {
                result = GetDentrixAPIConnectionString(userId, password);
            }
            else
            {
                // The native call writes into this buffer and is told its capacity of 512, which
                // caps the length of the returned connection string.
                var builder = new StringBuilder(512);
                lock (builder)
                {
                    DENTRIXAPI_GetConnectionString(userId, password, builder, 512);
                    result = builder.ToString();
                }
            }
            return result;
        }

        // for v6.2 or higher, this uses an x64 utility to avoid API limitations (Client cannot be 32-bit)
        internal static string GetDentrixAPIConnectionString(string userId, string password)
        {
            string connectionString = "";

            Process process = null;
            try
            {
                var processInfo = new ProcessStartInfo
                {
                    FileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "BririVo.exe"),
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    // BririVo serves until its standard input gives a line, and says when it listens.
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                process = new Process { StartInfo = processInfo };
                // Same start-call-kill pattern as RegisterDentrixAPIUser. An exception from the
                // service call propagates after the process is killed.
                process.Start();
                process.StandardOutput.ReadLine();

                using (var client = GetDentrixAPIServiceClient())
                    connectionString = client.GetConnectionString(userId, password);
            }
            finally
            {
                if (process != null)
                {
                    // kill the DTX api process
                    process.Kill();
                }
            }

            return connectionString;
        }

        internal static DentrixAPIServiceClient GetDentrixAPIServiceClient()
        {
            // This must be the address BririVo.exe listens on. A new client is built on
            // every call, and its caller disposes it.
            string address = "http://localhost:9157/DentrixAPIService/";
            BasicHttpBinding binding = new BasicHttpBinding
            {
                Name = "BasicHttpBinding_DentrixAPIService"
            };
            EndpointAddress endpoint = new EndpointAddress(address);

            return new DentrixAPIServiceClient(binding, endpoint);
        }

        internal static bool IsG62OrHigher {
            get
            {
                // An undetected version takes the older path. Version.Parse throws on a
                // non-numeric string. For example, "16.2.1" is at least 16.2, but "16.1" is not.
                if (String.IsNullOrEmpty(DentrixLoader.Version))
                    return false;
                return (Version.Parse(DentrixLoader.Version) >= Version.Parse("16.2"));
            }
        }
    }
}
