extern alias bririvo;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Valdavik.DentrixAPIServiceReference;
using Xunit;

namespace Valdavik.Tests
{
    /// <summary>
    /// Dentrix through the Dentrix stand-in (bin/Dentrix, the native API) and its MariaDB database,
    /// from the start of the Upload Client, behind the licence check.
    /// </summary>
    public class DentrixTests : LoaderTestBase
    {
        static readonly string Registrations = Environment.GetEnvironmentVariable("DENTRIX_API_STATE") ?? "/var/lib/dentrix-api";

        /// <summary>The developer user is registered unless a test takes that back.</summary>
        public DentrixTests() : base("Valdavik.DentrixLoader", new Dictionary<string, string>())
        {
            Registry.LocalMachine.CreateSubKey(DentrixLoader.REGISTRY_KEY).SetValue("ExePath", Path.Combine(TestSupport.BinFolder, "Dentrix"));
            Directory.CreateDirectory(Registrations);
            File.WriteAllText(Path.Combine(Registrations, DentrixConnection.UserName + ".registered"), "");
        }

        public override void Dispose()
        {
            DentrixConnection.Disconnect();
            base.Dispose();
        }

        [Fact]
        public void BririVoAnswersThroughItsClient()
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(TestSupport.BinFolder, "BririVo.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(info))
            {
                Assert.Equal("Service started", process.StandardOutput.ReadLine());
                var listeners = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Where(endpoint => endpoint.Port == 9157);
                Assert.NotEmpty(listeners);
                Assert.All(listeners, endpoint => Assert.True(System.Net.IPAddress.IsLoopback(endpoint.Address), endpoint.ToString()));
                var client = new DentrixAPIServiceClient(new System.ServiceModel.BasicHttpBinding(), new System.ServiceModel.EndpointAddress("http://localhost:9157/DentrixAPIService/"));
                Assert.Equal("Received: hello", client.Ping("hello"));
                var key = Path.Combine(Path.GetTempPath(), "DEV_USER.dtxkey");
                File.WriteAllText(key, "");
                Assert.Equal(0, client.RegisterUser(key));
                Assert.NotEqual(0, client.RegisterUser(key + ".missing"));
                Assert.Contains("Uid=DEV_USER;Pwd=secret;", client.GetConnectionString("DEV_USER", "secret"));
                Assert.Equal("", client.GetConnectionString("NOBODY", "secret"));
                process.StandardInput.WriteLine();
                process.WaitForExit(10000);
            }
        }

        [Fact]
        public void SetupRegistersTheDeveloperUserThroughBririVo()
        {
            File.Delete(Path.Combine(Registrations, DentrixConnection.UserName + ".registered"));
            string output;
            Assert.Equal(0, TestSupport.RunProgram(out output, "/Setup", TestSupport.AccessKey));
            Assert.Contains("Installing Valdavik's Dentrix DDP Credentials to database...", output);
            Assert.Contains("Dentrix DDP Credentials installed.", output);
            Assert.Contains("Upload completed successfully", output);
        }

        [Fact]
        public void HourlyUploadsTheCompletedVisitsWithTheirContacts()
        {
            var transactions = Items(Upload("/Hourly"), "transactions").OrderBy(t => t["id"]).ToList();
            Assert.Equal(new[] { "A1", "A2" }, transactions.Select(t => t["id"]));
            Assert.Equal("Faye", ((Dictionary<string, object>)transactions[1]["customer"])["given"]);
            Assert.Equal("Carl Moss", ((Dictionary<string, object>)transactions[1]["provider"])["name"]);
        }

        [Fact]
        public void InitialDailyAndStatusRun()
        {
            Assert.Contains("Performing initial upload, past 30 days", Output("/Initial"));
            TestSupport.InstallTasks();
            Output("/Daily");
            Assert.Contains("Existing patients:", Output("/Status"));
        }

        static DataRow Patient(string birth, string flags = "0", string status = "1", string mobile = "5550001", string work = "", string ext = "")
        {
            var table = new DataTable();
            foreach (var column in new[] { "patient_id", "first_name", "last_name", "preferred_name", "email", "mobile_phone", "home_phone", "work_phone", "work_ext", "other_phone", "birth_date", "first_visit_date", "privacy_flags", "status" })
                table.Columns.Add(column);
            return table.Rows.Add("P", "Gail", "Hart", null, "g@example.com", mobile, "0000000000", work, ext, null, birth, "2020-05-05", flags, status);
        }

        static string YearsAgo(int years)
        {
            return DateTime.Today.AddYears(-years).AddDays(-1).ToString();
        }

        [Fact]
        public void TheContactIsThePatientOrTheGuarantorByAgePrivacyAndStatus()
        {
            var guarantor = Patient(YearsAgo(40));
            Assert.Same(guarantor, DentrixClient.GetPatientToContact(Patient(YearsAgo(15)), guarantor));
            var adult = Patient(YearsAgo(30));
            Assert.Same(adult, DentrixClient.GetPatientToContact(adult, guarantor));
            var teen = Patient(YearsAgo(15));
            Assert.Same(teen, DentrixClient.GetPatientToContact(teen, Patient(YearsAgo(40), DentrixClient.PRIVACY_FLAG_NO_COMMUNICATION)));
            Assert.Null(DentrixClient.GetPatientToContact(Patient(YearsAgo(10)), Patient(YearsAgo(40), DentrixClient.PRIVACY_FLAG_NO_COMMUNICATION)));
            Assert.Null(DentrixClient.GetPatientToContact(Patient(YearsAgo(30), status: "2"), guarantor));
            Assert.True(DentrixClient.IsValidPatient(Patient(YearsAgo(30), DentrixClient.PRIVACY_FLAG_NO_EMAIL)));
            // 9 is no phone and no email together.
            Assert.False(DentrixClient.IsValidPatient(Patient(YearsAgo(30), "9")));
        }

        [Fact]
        public void ACustomerTakesTheFirstRealPhoneTheSurnameInitialAndTheFirstVisit()
        {
            var customer = DentrixClient.CustomerFromPatient(Patient(YearsAgo(30), mobile: " ", work: "5550100", ext: "12"));
            Assert.Equal("5550100 12", customer.phone);
            Assert.Equal("H", customer.surname);
            Assert.StartsWith("2020-05-05", customer.since);
            Assert.Null(DentrixClient.CustomerUpdateFromPatient(Patient(YearsAgo(30))).since);
            var patient = Patient(YearsAgo(30));
            patient["last_name"] = "";
            Assert.Equal("", DentrixClient.CustomerFromPatient(patient).surname);
        }

        [Fact]
        public void AFormalNameHasItsMiddleInitialAndSuffix()
        {
            var formal = typeof(DentrixClient).GetMethod("GetFormalName", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal("Ann B. Lee, DDS", formal.Invoke(null, new object[] { "Ann", "B", "Lee", "DDS" }));
            Assert.Equal("Ann Lee", formal.Invoke(null, new object[] { "Ann", "", "Lee", "" }));
            Assert.Equal("Ann Bea Lee", formal.Invoke(null, new object[] { "Ann", "Bea", "Lee", "" }));
            Assert.Equal("Ann Lee", formal.Invoke(null, new object[] { "Ann", null, "Lee", null }));
        }

        [Fact]
        public void BothCompletedStatusCodesCount()
        {
            var appointments = DentrixClient.GetDentrixAppointments;
            var patients = DentrixClient.GetDentrixPatients;
            var providers = DentrixClient.GetDentrixProviders;
            try
            {
                var table = new DataTable();
                foreach (var column in new[] { "appointment_id", "status_id", "patient_id", "provider_id", "appointment_date", "start_hour", "start_minute" })
                    table.Columns.Add(column);
                table.Rows.Add("1", "150", "P", "D", "2026-12-10", "9", "0");
                table.Rows.Add("2", "-106", "P", "D", "2026-12-10", "9", "0");
                table.Rows.Add("3", "100", "P", "D", "2026-12-10", "9", "0");
                DentrixClient.GetDentrixAppointments = (from, to, since) => table;
                var patient = Patient(YearsAgo(30));
                patient.Table.Columns.Add("guar_id").DefaultValue = "P";
                patient["guar_id"] = "P";
                DentrixClient.GetDentrixPatients = ids => patient.Table;
                DentrixClient.GetDentrixProviders = () => new DataTable();
                Assert.Equal(new[] { "1", "2" }, DentrixClient.GetRecentTransactions(DateTime.Now, DateTime.Now).Select(t => t.id));
            }
            finally
            {
                DentrixClient.GetDentrixAppointments = appointments;
                DentrixClient.GetDentrixPatients = patients;
                DentrixClient.GetDentrixProviders = providers;
            }
        }
    }
}
