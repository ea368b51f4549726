using Microsoft.Win32;
using QBFC13Lib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Valdavik.QuickbooksDesktop.Models;
using Xunit;

namespace Valdavik.Tests
{
    /// <summary>
    /// QuickBooks Desktop through the QBFC13Lib stand-in and its company file (bin/QuickBooks), from
    /// the start of the Upload Client, behind the licence check.
    /// </summary>
    public class QuickbooksTests : IDisposable
    {
        static readonly string CompanyFile = Path.Combine(TestSupport.BinFolder, "QuickBooks", "Company.xml");
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\QBFC13";

        public QuickbooksTests()
        {
            Reset(null, null);
            DateTimeExtensions.GetDateTimeNow = () => new DateTime(2026, 12, 11, 12, 0, 0);
        }

        public void Dispose()
        {
            DateTimeExtensions.GetDateTimeNow = () => DateTime.Now;
            HttpConnection.webRequestFactory = null;
            Environment.SetEnvironmentVariable("QUICKBOOKS_OPEN_FILE", null);
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
        }

        static void Reset(string zeroBalanceOnly, string classes)
        {
            var values = TestSupport.Credentials();
            values["LastUpload"] = new DateTime(2026, 12, 9, 12, 0, 0).ToString();
            values["QuickbooksFileName"] = CompanyFile;
            if (zeroBalanceOnly != null)
                values[QuickbooksLoader.USERSETTING_ZERO_BALANCE] = zeroBalanceOnly;
            if (classes != null)
                values[QuickbooksLoader.USERSETTING_UPLOADABLE_CLASSES] = classes;
            TestSupport.ResetAccount("Valdavik.QuickbooksLoader", values);
        }

        static List<string> HourlyTransactionIds()
        {
            var mark = TestSupport.CloudMark();
            string output;
            Assert.True(TestSupport.RunProgram(out output, "/Hourly") == 0, output);
            var body = (Dictionary<string, object>)TestSupport.ReceivedSince(mark).Single(r => (string)r["path"] == "/v1/upload")["body"];
            return ((System.Collections.IEnumerable)body["transactions"]).Cast<Dictionary<string, object>>().Select(t => (string)t["id"]).OrderBy(id => id).ToList();
        }

        [Fact]
        public void HourlyUploadsChangedInvoicesAndReceiptsOfActiveTopCustomers()
        {
            var mark = TestSupport.CloudMark();
            Assert.Equal(new[] { "I1", "I2", "S1" }, HourlyTransactionIds());
            var body = (Dictionary<string, object>)TestSupport.ReceivedSince(mark).Single(r => (string)r["path"] == "/v1/upload")["body"];
            var job = ((System.Collections.IEnumerable)body["transactions"]).Cast<Dictionary<string, object>>().Single(t => (string)t["id"] == "I2");
            Assert.Equal("C1", ((Dictionary<string, object>)job["customer"])["id"]);
        }

        [Fact]
        public void TheZeroBalanceAndClassSettingsFilterInvoices()
        {
            Reset("True", null);
            Assert.Equal(new[] { "I1", "S1" }, HourlyTransactionIds());
            Reset(null, "Service");
            Assert.Equal(new[] { "I2" }, HourlyTransactionIds());
        }

        [Fact]
        public void InitialRunsTheHourlyTaskAndRelaysItsLog()
        {
            TestSupport.InstallTasks();
            string output;
            Assert.Equal(1, TestSupport.RunProgram(out output, "/Initial"));
            Assert.Contains("Running hourly upload from task scheduler.", output);
            Assert.Contains("Running hourly upload at", output);
            Assert.Contains("Chilkat library is not licensed.", output);
            Assert.Contains("Scheduled task execution failed.", output);
        }

        [Fact]
        public void DailyAndStatusRun()
        {
            TestSupport.InstallTasks();
            string output;
            Assert.True(TestSupport.RunProgram(out output, "/Daily") == 0, output);
            Assert.True(TestSupport.RunProgram(out output, "/Status") == 0, output);
            Assert.Contains("Existing customers:", output);
        }

        [Fact]
        public void SetupInstallsQbfcThenCannotGrantKeyRightsUnderMono()
        {
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
            string output;
            Assert.Equal(1, TestSupport.RunProgram(out output, "/Setup", TestSupport.AccessKey));
            Assert.Contains("Quickbooks QBFC installer completed.", output);
            Assert.Contains("Ready to install Upload Client.", output);
            Assert.Equal("QBFC 13.0", Registry.LocalMachine.OpenSubKey(UninstallKey).GetValue("DisplayName"));
            // Under Mono the access rule for the logged-in user can't be made: the step after QBFC fails here.
            Assert.Contains("IdentityNotMappedException", output);
        }

        [Fact]
        public void AnInvoiceIsOldByItsDateOrWithZeroBalanceByItsDueDate()
        {
            var from = new DateTime(2026, 12, 1);
            var to = new DateTime(2026, 12, 11);
            Assert.True(QuickbooksClient.IsntOldInvoice(null, new DateTime(2026, 12, 1, 18, 0, 0), from, to, false));
            Assert.False(QuickbooksClient.IsntOldInvoice(null, new DateTime(2026, 11, 30), from, to, false));
            Assert.False(QuickbooksClient.IsntOldInvoice(null, new DateTime(2026, 12, 12), from, to, false));
            Assert.True(QuickbooksClient.IsntOldInvoice(new DateTime(2026, 12, 5), new DateTime(2026, 11, 1), from, to, true));
            Assert.False(QuickbooksClient.IsntOldInvoice(null, new DateTime(2026, 11, 1), from, to, true));
        }

        [Fact]
        public void ACustomerTakesTheMobileThenPhoneAndANameOnlyWithoutAFirstName()
        {
            var customer = QuickbooksClient.CustomerFromCustomerRet(new CustomerRet
            {
                ListID = "C1", FirstName = "Ann", LastName = "Acme", Name = "Acme", Phone = "phone", AltPhone = "alt",
                AdditionalContactRef = new[] { new AdditionalContactRef { ContactName = "Mobile", ContactValue = " " } },
                TimeCreated = "2020-01-01T10:00:00",
            });
            Assert.Equal("phone", customer.phone);
            Assert.Null(customer.name);
            Assert.StartsWith("2020-01-01", customer.since);
            var company = QuickbooksClient.CustomerFromCustomerRet(new CustomerRet { ListID = "C4", Name = "Bolt Co", AltPhone = "alt" });
            Assert.Equal("Bolt Co", company.name);
            Assert.Equal("alt", company.phone);
            Assert.Null(company.since);
        }

        [Fact]
        public void ConnectRetriesWithTheOpenFileAndRefusesAnother()
        {
            ClientState.InitializeNewActiveState();
            Registry.LocalMachine.OpenSubKey(ClientState.REGISTRY_KEY, true).SetValue("QuickbooksFileName", CompanyFile.ToUpperInvariant());
            Environment.SetEnvironmentVariable("QUICKBOOKS_OPEN_FILE", CompanyFile);
            QuickbooksConnection.Connect();
            QuickbooksConnection.Disconnect();

            var other = Path.Combine(Path.GetTempPath(), "Other.xml");
            File.Copy(CompanyFile, other, true);
            Environment.SetEnvironmentVariable("QUICKBOOKS_OPEN_FILE", other);
            Assert.Contains("did not match the expected company file", Assert.Throws<Exception>(() => QuickbooksConnection.Connect()).Message);
            QuickbooksConnection.Disconnect();

            Registry.LocalMachine.OpenSubKey(ClientState.REGISTRY_KEY, true).DeleteValue("QuickbooksFileName");
            QuickbooksConnection.Connect();
            QuickbooksConnection.Disconnect();
            Assert.Equal(other, Registry.LocalMachine.OpenSubKey(ClientState.REGISTRY_KEY).GetValue("QuickbooksFileName"));
        }
    }
}
