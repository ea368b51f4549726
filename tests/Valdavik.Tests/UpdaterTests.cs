extern alias updater;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace Valdavik.Tests
{
    using Updater = updater::Valdavik.Updater;
    using UpdaterState = updater::Valdavik.UpdaterState;

    /// <summary>
    /// The Updater's commands, run as the Setup Wizard and the scheduled task run the exe, in an
    /// install root of the test's own: root/Upload Client holds the client, root/Updater the Updater.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "valdavik-updater-" + Guid.NewGuid().ToString("N"));
        string ClientFolder { get { return Path.Combine(root, "Upload Client"); } }
        string UpdaterFolder { get { return Path.Combine(root, "Updater"); } }
        const string Etag = "\"upload-client-2\"";

        public UpdaterTests()
        {
            TestSupport.ResetRegistry();
            Directory.CreateDirectory(ClientFolder);
            File.Copy(Path.Combine(TestSupport.BinFolder, "Updater.exe"), Path.Combine(ClientFolder, "Updater.exe"));
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
            using (var service = new TaskService())
                if (service.GetFolder(@"\Valdavik\Updater") != null)
                    updater::Valdavik.ScheduledTasksInstaller.DeleteTasks();
        }

        int Run(string exe, string arguments, out string output)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables["MSIEXEC_INSTALL_DIR"] = ClientFolder;
            using (var process = Process.Start(info))
            {
                var stderr = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + stderr.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        static void SaveUpdaterState(string etag)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(UpdaterState.REGISTRY_KEY))
            {
                key.SetValue("BusinessID", TestSupport.BusinessID);
                key.SetValue("ApiKey", TestSupport.ApiKey);
                key.SetValue("StartingUrl", UpdaterState.DEFAULT_STARTING_URL);
                if (etag != null)
                    key.SetValue("LastETag", etag);
            }
        }

        [Fact]
        public void InstallAsTheWizardSendsItCopiesItselfAndSetsUpTheHourlyTask()
        {
            TestSupport.ResetRegistry("Valdavik.NoSystemLoader");
            string output;
            Assert.Equal(0, Run(Path.Combine(ClientFolder, "Updater.exe"), "/install:" + TestSupport.AccessKey, out output));

            Assert.Contains("SETUP: INFO: Update download tested successfully.", output);
            Assert.True(File.Exists(Path.Combine(UpdaterFolder, "Updater.exe")));
            using (var key = Registry.LocalMachine.OpenSubKey(UpdaterState.REGISTRY_KEY))
            {
                Assert.Equal(TestSupport.BusinessID, key.GetValue("BusinessID"));
                Assert.Equal(TestSupport.ApiKey, key.GetValue("ApiKey"));
            }
            using (var service = new TaskService())
            {
                var action = (ExecAction)service.GetTask(@"\Valdavik\Updater\HourlyAutoUpdate").Definition.Actions[0];
                Assert.Equal(Path.Combine(UpdaterFolder, "Updater.exe"), action.Path);
                Assert.Equal("/update", action.Arguments);
            }
        }

        [Fact]
        public void SetupFailsWhenItCannotLogToTheApi()
        {
            string output;
            Assert.Equal(1, Run(Path.Combine(ClientFolder, "Updater.exe"), "/setup", out output));
            Assert.Contains("Failed to log to API.", output);
        }

        [Fact]
        public void UpdateWithTheSavedEtagSaysThereIsNoUpdate()
        {
            SaveUpdaterState(Etag);
            string output;
            Assert.Equal(0, Run(Path.Combine(ClientFolder, "Updater.exe"), "/update", out output));
            Assert.DoesNotContain("Update downloaded", output);
            Assert.Contains("/update command completed successfully", output);
        }

        [Fact]
        public void UpdateInstallsTheNewPackageAndReplacesTheUpdater()
        {
            SaveUpdaterState(null);
            Directory.CreateDirectory(UpdaterFolder);
            var running = Path.Combine(UpdaterFolder, "Updater.exe");
            File.Copy(Path.Combine(ClientFolder, "Updater.exe"), running);
            string output;
            // Mono 6.8 at times aborts at shutdown while the /replace process it started runs, after
            // the command completed: the exit code is not asserted here, the completion is.
            Run(running, "/update", out output);

            Assert.Contains("/update command completed successfully.", output);
            Assert.Contains("Installer exited successfully.", output);
            Assert.Contains("launching /replace process", output);
            Assert.True(File.Exists(Path.Combine(ClientFolder, "UploadClient.exe")));
            var expected = Updater.CalculateHash(Path.Combine(ClientFolder, "Updater.exe"));
            for (int i = 0; i < 100 && Updater.CalculateHash(running) != expected; i++)
                Thread.Sleep(200);
            Assert.Equal(expected, Updater.CalculateHash(running));
            using (var key = Registry.LocalMachine.OpenSubKey(UpdaterState.REGISTRY_KEY))
                Assert.Equal(Etag, key.GetValue("LastETag"));
        }

        [Fact]
        public void UninstallRemovesTheFolderTheTasksAndTheKey()
        {
            SaveUpdaterState(Etag);
            Directory.CreateDirectory(UpdaterFolder);
            var installed = Path.Combine(UpdaterFolder, "Updater.exe");
            File.Copy(Path.Combine(ClientFolder, "Updater.exe"), installed);
            updater::Valdavik.ScheduledTasksInstaller.Install();
            string output;
            Assert.Equal(0, Run(installed, "/uninstall", out output));

            Assert.False(Directory.Exists(UpdaterFolder));
            Assert.Null(Registry.LocalMachine.OpenSubKey(UpdaterState.REGISTRY_KEY));
            using (var service = new TaskService())
                Assert.Null(service.GetFolder(@"\Valdavik\Updater"));
        }

        [Fact]
        public void TheEarlierUpdaterStopsAtTheLicenceCheck()
        {
            string output;
            Assert.NotEqual(0, TestSupport.RunExe("ValdavikUpdater/Valdavik Updater.exe", "", out output));
            Assert.Contains("Chilkat library is not licensed.", output);
            // Its state, read from its key without a starting URL, keeps the default one.
            using (var key = Registry.LocalMachine.CreateSubKey(UpdaterState.OLD_REGISTRY_KEY))
                key.SetValue("LastETag", "\"e1\"");
            var stateType = System.Reflection.Assembly.LoadFrom(Path.Combine(TestSupport.BinFolder, "ValdavikUpdater", "Valdavik Updater.exe")).GetType("Valdavik.UpdaterState");
            Assert.StartsWith("https://", (string)stateType.GetProperty("StartingUrl").GetValue(Activator.CreateInstance(stateType)));
        }

        [Fact]
        public void HelpPrintsTheOptions()
        {
            string output;
            Assert.Equal(1, Run(Path.Combine(ClientFolder, "Updater.exe"), "/help", out output));
            Assert.Contains("/install[:ACCESS_KEY]", output);
        }
    }
}
