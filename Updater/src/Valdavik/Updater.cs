using Valdavik;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using NDesk.Options;
using System.IO.Pipes;

namespace Valdavik
{
    public partial class Updater
    {
        public static string exePath = Assembly.GetAssembly(typeof(Updater)).Location;

        public static string exeName = Assembly.GetAssembly(typeof(Updater)).GetName().Name + ".exe";

        /// <summary>
        /// Expected time for another process of this program to close when the other asks it to.
        /// </summary>
        private const int MS_TO_WAIT_FOR_SIMILAR_PROCESS_EXIT = 1000;

        /// <summary>
        /// Expected time for another program to complete its task at setup.
        /// </summary>
        private const int MS_TO_WAIT_FOR_SETUP = 120000;

        /// <summary>
        /// Expected time for an installer to complete its installation in an update.
        /// </summary>
        private const int MS_TO_WAIT_FOR_INSTALLER_AT_UPDATE = 300000;

        public const string UPDATER_HASH_URL = "https://clients.upload.vendor.example/updater/stable/UpdaterHash.txt";

        /// <summary>
        /// The SHA256 hash value of the Updater.exe file that is allowed to perform updates.
        /// The live Updater is restricted from downloading and running an Uploader update
        /// unless that update also includes its own Updater.exe that matches this Hash.
        /// </summary>
        public static Func<string> GetVerifiedHash = () => {
            var state = UpdaterState.GetActiveState();
            return HttpConnection.RequestHash(
                string.IsNullOrWhiteSpace(state.UpdaterHashUrl) ? UPDATER_HASH_URL : state.UpdaterHashUrl
            ).Trim();};

        private static int Main(string[] args)
        {
            Costura.AssemblyLoader.Attach();
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            int result = 0;
            try
            {
                result = RunCommand(args);
            }
            catch (Exception e)
            {
                Logger.Notify(e.ToString());
                result = 1;
            }
            return result;
        }

        private delegate void Command();

        public static int RunCommand(string[] args)
        {
            Command cmd = null;
            var p = new OptionSet
            {
                {"update", "Obtains and installs available updates from Valdavik servers", _ => cmd = UpdateCommand},
                {"install:", "Install to permanent folder and registry with {ACCESS_KEY}", key => cmd = () => InstallCommand(key)},
                {"setup", "Set up first-time installation items", _ => cmd = SetupCommand},
                {"replace", "Replaces Updater folder exe with this version", _ => cmd = ReplaceCommand},
                {"uninstall", "Uninstalls the Updater", _ => cmd = UninstallCommand},
                {"help", "Show this message and exit", v => cmd = null},
            };
            p.Parse(args);
            if (cmd != null)
            {
                cmd();
                return 0;
            }
            else
            {
                p.WriteOptionDescriptions(Console.Out);
                return 1;
            }
        }

        public static void ReplaceCommand()
        {
            Logger.Log("Running {0} /replace command.", exePath);
            EnsureSimilarProcessesExited(Process.GetCurrentProcess(), MS_TO_WAIT_FOR_SIMILAR_PROCESS_EXIT);
            CopySelfToUpdatePath();
            Logger.Log(exeName + " /replace command completed successfully.");
        }

        public static void InstallCommand(string accessKey)
        {
            Logger.Log("Running {0} /install command.", exePath);
            UpdaterState.SetupActiveState(accessKey);

            CopySelfToUpdatePath();
            Logger.Log("Successfully copied self to sibling Updater folder. Running /setup...");

            WaitForSuccessfulExit(RunUpdaterSetupProcess(), MS_TO_WAIT_FOR_SETUP);
            Logger.Log(exeName + " /install command completed successfully.");
        }

        public static void SetupCommand()
        {
            Logger.Log("Running {0} /setup command.", exePath);

            // If the Updater cannot log to the API, kill setup
            if (!Logger.LoggedToApi)
                throw new Exception("Failed to log to API.");

            // Test downloading an "update", which is just the same package as currently installed
            VerifySuccessfulUpdateDownload();

            Logger.Log("Update download tested successfully.  Installing scheduled task.");
            ScheduledTasksInstaller.Install();
            Logger.Log(exeName + " /setup command completed successfully.");
        }

        public static void UpdateCommand()
        {
            Logger.Log("Running {0} /update command.", exePath);

            Process process = null;
            var updateResult = HttpConnection.RequestUpdate();
            if (updateResult.DownloadedUpdate)
            {
                // The server gives an update for download.
                Logger.Log("Update downloaded, starting installer.");
                using (process = LaunchNewInstallerProcess(updateResult.FileName))
                {
                    Logger.Log("Launched installer.");
                    WaitForSuccessfulExit(process, MS_TO_WAIT_FOR_INSTALLER_AT_UPDATE, killProcessIfNoExit: true);
                }
                Logger.Log("Installer exited successfully.");
            }

            var newUpdaterPath = GetSiblingFolderFilePath(exePath, "Upload Client");
            if (NewFileIsChangedAndVerified(exePath, newUpdaterPath))
            {
                Logger.Log("Updater in install matches verified hash, launching /replace process.");
                Process.Start(newUpdaterPath, "/replace");
            }

            Logger.Log(exeName + " /update command completed successfully.");
        }

        public static void UninstallCommand()
        {
            Logger.Log("Running {0} /uninstall command.", exePath);

            var exeDestPath = GetSiblingFolderFilePath(exePath, "Updater");
            // Delete the Updater folder which contains us
            var exeDestFolder = Path.GetDirectoryName(exeDestPath);
            if (Directory.Exists(exeDestFolder))
                Directory.Delete(exeDestFolder, true);
            Logger.Log($"Deleted {exeDestPath}.");

            // Remove scheduled tasks
            ScheduledTasksInstaller.Uninstall();
            Logger.Log("Removed scheduled tasks.");

            // Remove registry entries
            UpdaterState.Uninstall();
            Logger.Log("Removed registry entries.");

            Logger.Log(exeName + " /uninstall command completed successfully.");
        }

        /// <summary>
        /// Returns true if the new file has a different file hash from the old one,
        /// and has a matching file hash to the hash verified host-side.
        /// </summary>
        public static bool NewFileIsChangedAndVerified(string oldFilePath, string newFilePath)
        {
            var hostVerifiedHash = GetVerifiedHash();
            var oldFileHash = CalculateHash(oldFilePath);
            var newFileHash = CalculateHash(newFilePath);

            bool filesAreDifferent = Equals(oldFileHash, newFileHash) == false;
            bool hashesMatch = Equals(hostVerifiedHash, newFileHash) == true;
            return filesAreDifferent && hashesMatch;
        }

        public static string CalculateHash(string filePathName)
        {
            using (FileStream fs = File.OpenRead(filePathName))
            {
                // Conduct a SHA256 Cryptographic Hash on the file to compare between the exe file and last update
                using (SHA256 mySHA256 = SHA256.Create())
                {
                    byte[] hashBytes = mySHA256.ComputeHash(fs);
                    // Convert the hashBytes into a string
                    StringBuilder formatted = new StringBuilder();
                    for (int index = 0; index < hashBytes.Length; index++)
                        formatted.Append(hashBytes[index].ToString("x2"));
                    fs.Close();
                    return formatted.ToString().ToUpper();
                }
            }
        }

        private static Process LaunchNewInstallerProcess(string fileName)
        {
            var setupProcessInfo = new ProcessStartInfo
            {
                FileName = "msiexec.exe",
                Arguments = "/i \"" + fileName + "\" /qn /norestart",
                CreateNoWindow = true,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            Process setupProcess = new Process { StartInfo = setupProcessInfo };
            setupProcess.Start();
            return setupProcess;
        }

        /// <summary>
        /// Test that the Updater can connect to a Valdavik server and receive an update.
        /// Note the test does not install the update.
        /// </summary>
        private static void VerifySuccessfulUpdateDownload()
        {
            var updateResult = HttpConnection.RequestUpdate(isVerificationRequest: true);
            if (updateResult.FileName == null)
                throw new Exception("Requesting a file update did not download the file.");
            File.Delete(updateResult.FileName);
        }

        /// <summary>
        /// Ensures that any process with the same name as the running process that's not actually the
        /// running process exits. This prevents the ability to run multiple instances of any similarly-named
        /// programs. If there is an existing similar process running, before killing it, this function waits
        /// a maximum of msToWait milliseconds for the other process to exit on its own.
        /// </summary>
        public static void EnsureSimilarProcessesExited(Process process, int msToWait)
        {
            WaitForSimilarProcessesToExit(process, msToWait);
            GetSimilarProcesses(process).ForEach(similarProcess => similarProcess.Kill());
        }

        public static List<Process> GetSimilarProcesses(Process process)
        {
            // List Processes with the same name
            // Exclude the one running now
            return Process.GetProcessesByName(process.ProcessName)
                .Where(similarProcess => similarProcess.Id != process.Id)
                .ToList();
        }

        public static void CopySelfToUpdatePath()
        {
            var currentPath = exePath;
            WarnIfUnexpectedReplacePath(currentPath);

            var programFiles = GetSiblingFolderFilePath(currentPath, "Updater");
            if (currentPath == programFiles)
                throw new Exception($"replace command cannot replace self.");

            var targetDir = Path.GetDirectoryName(programFiles);
            if (!Directory.Exists(targetDir))
                Directory.CreateDirectory(targetDir);
            File.Copy(currentPath, programFiles, true);
        }

        private static void WarnIfUnexpectedReplacePath(string runtimePath)
        {
            var programFiles86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var expectedPath = Path.Combine(programFiles86, "Valdavik", "Upload Client");
            var actualPath = Path.GetDirectoryName(runtimePath);
            if (expectedPath != actualPath)
                Logger.Warning($"Unexpected runtime folder.{Environment.NewLine}" +
                               $" Expected: {expectedPath}{Environment.NewLine}" +
                               $"   Actual: {actualPath}");
        }

        public static string GetSiblingFolderFilePath(string folderPath, string siblingName)
        {
            var exeName = Path.GetFileName(folderPath);
            var grandparentFolder = Path.GetDirectoryName(Path.GetDirectoryName(folderPath));
            var targetFolder = Path.Combine(grandparentFolder, siblingName);
            return Path.Combine(targetFolder, exeName);
        }

        public static Process RunUpdaterSetupProcess()
        {
            var setupProcessInfo = new ProcessStartInfo
            {
                FileName = GetSiblingFolderFilePath(exePath, "Updater"),
                Arguments = "/setup",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            Process setupProcess = new Process { StartInfo = setupProcessInfo };
            setupProcess.OutputDataReceived += setupProcess_OutputDataReceived;
            setupProcess.ErrorDataReceived += setupProcess_OutputDataReceived;
            setupProcess.Start();

            // Begin async reads so the two output streams are flushed separately.
            setupProcess.BeginOutputReadLine();
            setupProcess.BeginErrorReadLine();

            return setupProcess;
        }

        private static void setupProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            Console.WriteLine("SETUP: " + e.Data);
        }

        /// <summary>
        /// Wait for the process to exit, and throw if its exit code was not zero.
        /// </summary>
        public static void WaitForSuccessfulExit(Process process, int msToWait, bool killProcessIfNoExit = false)
        {
            if (!process.WaitForExit(msToWait))
            {
                if (killProcessIfNoExit)
                    process.Kill();

                throw new Exception(
                    $"Child process \"{process.StartInfo.FileName}\" did not complete within {msToWait / 1000} seconds.");
            }
            if (process.ExitCode != 0)
                throw new Exception(
                    $"Child process \"{process.StartInfo.FileName}\" failed with exit code {process.ExitCode}.");
        }
    }
}
