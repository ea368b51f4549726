using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Valdavik.Tests
{
    /// <summary>The Upload Client's own commands, through its start, with the loader that needs no practice system.</summary>
    public class UploadClientTests : IDisposable
    {
        const string NoSystem = "Valdavik.NoSystemLoader";

        public UploadClientTests()
        {
            TestSupport.ResetRegistry();
            ClientState.ClearActiveState();
            DateTimeExtensions.GetDateTimeNow = () => DateTime.Now;
            // As in a new process: the QuickBooks setup turns the hourly task's SYSTEM account off.
            ScheduledTasksInstaller.UseSystemUserAccountHourly = true;
        }

        public void Dispose()
        {
            HttpConnection.webRequestFactory = null;
            ScheduledTasksInstaller.DeleteTasks();
        }

        static List<Dictionary<string, object>> Uploads(long mark)
        {
            return TestSupport.ReceivedSince(mark).Where(r => (string)r["path"] == "/v1/upload").ToList();
        }

        [Fact]
        public void WithNoLoaderConfiguredTheStartSaysSoAndFails()
        {
            string output;
            Assert.Equal(1, TestSupport.RunProgram(out output, "/Status"));
            Assert.Contains("No integration is configured", output);
        }

        [Fact]
        public void HelpPrintsTheOptions()
        {
            TestSupport.ResetRegistry(NoSystem);
            string output;
            Assert.Equal(1, TestSupport.RunProgram(out output, "/Help"));
            Assert.Contains("/Setup=ACCESS_KEY", output);
            Assert.Contains("/Uninstall", output);
        }

        [Fact]
        public void StatusPrintsTheStateAndTheLoadersLines()
        {
            TestSupport.ResetRegistry(NoSystem, TestSupport.Credentials());
            string output;
            Assert.Equal(0, TestSupport.RunProgram(out output, "/Status"));
            Assert.Contains("Client ID:    Upload Client", output);
            Assert.Contains("(NO MANAGEMENT SYSTEM v0)", output);
            Assert.Contains("Business ID:  " + TestSupport.BusinessID, output);
            Assert.Contains("No management system has been configured", output);
        }

        [Fact]
        public void SetupStoresTheKeyAndMakesTheInitialUpload()
        {
            TestSupport.ResetRegistry(NoSystem);
            var mark = TestSupport.CloudMark();
            string output;
            Assert.Equal(0, TestSupport.RunProgram(out output, "/Setup", TestSupport.AccessKey));

            using (var key = Registry.LocalMachine.OpenSubKey(ClientState.REGISTRY_KEY))
            {
                Assert.Equal(TestSupport.BusinessID, key.GetValue("BusinessID"));
                Assert.Equal(TestSupport.ApiKey, key.GetValue("ApiKey"));
                Assert.NotNull(key.GetValue("LastUpload"));
            }
            var upload = Uploads(mark).Single();
            Assert.Equal(TestSupport.BusinessID, upload["user"]);
            Assert.Contains("Upload completed successfully", output);
            Assert.Contains(TestSupport.ReceivedSince(mark), r => (string)r["path"] == "/logger/v1/log");
        }

        [Fact]
        public void SetupWithABadKeyExitsWithOne()
        {
            string output;
            TestSupport.ResetRegistry(NoSystem);
            Assert.Equal(1, TestSupport.RunExe("UploadClient.exe", "/Setup=not-a-key", out output));
            Assert.Contains("Invalid access key: not-a-key", output);
        }

        [Fact]
        public void HourlyUploadsTheChangesSinceTheLastUpload()
        {
            var values = TestSupport.Credentials();
            values["LastUpload"] = DateTime.Now.AddHours(-1).ToString();
            TestSupport.ResetRegistry(NoSystem, values);
            var mark = TestSupport.CloudMark();
            string output;
            Assert.Equal(0, TestSupport.RunProgram(out output, "/Hourly"));
            Assert.Contains("Uploading all changes between", output);
            Assert.Single(Uploads(mark));
        }

        [Fact]
        public void InitialUploadsOnce()
        {
            TestSupport.ResetRegistry(NoSystem, TestSupport.Credentials());
            var mark = TestSupport.CloudMark();
            string output;
            Assert.Equal(0, TestSupport.RunProgram(out output, "/Initial"));
            Assert.Contains("Performing initial upload", output);
            Assert.Single(Uploads(mark));
        }

        [Fact]
        public void DailyReportsRandomizesTheHourlyTaskAndUploads()
        {
            TestSupport.ResetRegistry(NoSystem, TestSupport.Credentials());
            ScheduledTasksInstaller.getExecPath = () => TestSupport.BinFolder + "/UploadClient.exe";
            new ScheduledTasksInstaller().Install(new System.Collections.Hashtable());
            using (var service = new TaskService())
            {
                var task = service.GetTask(@"\Valdavik\Upload Client\HourlyUpload");
                task.Definition.Triggers[0].StartBoundary = DateTime.Today.AddHours(DateTime.Now.Hour + 1);
                service.GetFolder(ScheduledTasksInstaller.UPLOAD_TASK_FOLDER).RegisterTaskDefinition("HourlyUpload", task.Definition);
            }
            var mark = TestSupport.CloudMark();
            string output;
            Assert.Equal(0, TestSupport.RunProgram(out output, "/Daily"));

            Assert.Contains("System report:", output);
            Assert.Contains("Changing HourlyUpload task to run next at", output);
            Assert.Single(Uploads(mark));
        }

        [Fact]
        public void InstallRegistersBothTasksAndUninstallDeletesThem()
        {
            ScheduledTasksInstaller.getExecPath = () => TestSupport.BinFolder + "/UploadClient.exe";
            new ScheduledTasksInstaller().Install(new System.Collections.Hashtable());
            using (var service = new TaskService())
            {
                var hourly = service.GetTask(@"\Valdavik\Upload Client\HourlyUpload");
                Assert.Equal("/Hourly", ((ExecAction)hourly.Definition.Actions[0]).Arguments);
                Assert.Equal("SYSTEM", hourly.Definition.Principal.UserId);
                Assert.NotNull(service.GetTask(@"\Valdavik\Upload Client\DailyUpload"));
            }
            new ScheduledTasksInstaller().Uninstall(new System.Collections.Hashtable());
            using (var service = new TaskService())
                Assert.Null(service.GetFolder(ScheduledTasksInstaller.UPLOAD_TASK_FOLDER));
        }

        [Fact]
        public void UninstallRuns()
        {
            TestSupport.ResetRegistry(NoSystem, TestSupport.Credentials());
            string output;
            Assert.Equal(0, TestSupport.RunProgram(out output, "/Uninstall"));
            Assert.Contains("Uninstalling Upload Client", output);
        }

        [Fact]
        public void ARunForALocationUsesItsSubkey()
        {
            TestSupport.ResetRegistry();
            using (var key = Registry.LocalMachine.CreateSubKey(ClientState.REGISTRY_KEY + @"\Site2"))
            {
                key.SetValue("IntegrationDllLoader", NoSystem);
                key.SetValue("BusinessID", TestSupport.BusinessID);
                key.SetValue("ApiKey", TestSupport.ApiKey);
            }
            var mark = TestSupport.CloudMark();
            string output;
            Assert.Equal(0, TestSupport.RunProgram(out output, "/Location=Site2", "/Initial"));
            Assert.Single(Uploads(mark));
            using (var key = Registry.LocalMachine.OpenSubKey(ClientState.REGISTRY_KEY + @"\Site2"))
                Assert.NotNull(key.GetValue("LastUpload"));
        }

        [Fact]
        public void RunAsUsersRunItAnUploadStopsAtTheLicenceCheck()
        {
            TestSupport.ResetRegistry(NoSystem, TestSupport.Credentials());
            string output;
            Assert.Equal(1, TestSupport.RunExe("UploadClient.exe", "/Initial", out output));
            Assert.Contains("Chilkat library is not licensed.", output);
        }
    }
}
