using Microsoft.Win32;
using OpenDentBusiness;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Valdavik.Tests
{
    /// <summary>
    /// Open Dental through the OpenDentBusiness stand-in in its install folder (bin/OpenDental) and
    /// its MariaDB database, from the start of the Upload Client, behind the licence check.
    /// </summary>
    public class OpenDentalTests : LoaderTestBase
    {
        const string InstallKey = @"SOFTWARE\MakeMSI\PersistingProperties\OpenDental";

        public OpenDentalTests() : base("Valdavik.OpenDentalLoader", new Dictionary<string, string>())
        {
            Registry.LocalMachine.CreateSubKey(InstallKey).SetValue("INSTALLDIR", Path.Combine(TestSupport.BinFolder, "OpenDental"));
        }

        public override void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(InstallKey, false);
            base.Dispose();
        }

        /// <summary>Open Dental's types load once the loader's resolver is in place, as its Main puts it.</summary>
        static void Resolve()
        {
            string output;
            TestSupport.RunProgram(out output);
        }

        [Fact]
        public void HourlyUploadsCompletedAppointmentsAndChangedPatients()
        {
            var body = Upload("/Hourly");
            var transactions = Items(body, "transactions").OrderBy(t => t["id"]).ToList();
            Assert.Equal(new[] { "100", "102" }, transactions.Select(t => t["id"]));
            Assert.Equal("Iris J. King, DMD", ((Dictionary<string, object>)transactions[0]["provider"])["name"]);
            Assert.False(transactions[1].ContainsKey("provider"));
            var customers = (Dictionary<string, object>)body["customers"];
            Assert.Equal(new[] { "10" }, Ids(customers, "active"));
            Assert.Equal(new[] { "11", "13" }, Ids(customers, "inactive"));
        }

        [Fact]
        public void InitialDailyAndStatusRun()
        {
            Assert.Equal(new[] { "100", "102", "105" }, Ids(Upload("/Initial"), "transactions"));
            TestSupport.InstallTasks();
            Output("/Daily");
            var output = Output("/Status");
            Assert.Contains("Existing patients:          4", output);
            Assert.Contains("Transactions all time:      5", output);
        }

        [Fact]
        public void WithNoInstallTheLoaderFails()
        {
            Registry.LocalMachine.DeleteSubKeyTree(InstallKey, false);
            string output;
            Assert.Equal(1, TestSupport.RunProgram(out output, "/Status"));
            Assert.Contains("Could not find path to OpenDental installation", output);
        }

        /// <summary>Open Dental's types stay out of the signatures, so the tests are found before they load.</summary>
        static object NewPatient(int age, int method = (int)ContactMethod.None, int status = (int)PatientStatus.Patient)
        {
            Resolve();
            return new Patient { PatNum = 7, FName = "Amy", LName = "Adams", Birthdate = age == 0 ? DateTime.MinValue : DateTime.Today.AddYears(-age).AddDays(-1), PatStatus = (PatientStatus)status, PreferContactMethod = (ContactMethod)method };
        }

        [Fact]
        public void OnlyPatientsOverThirteenOrOfUnknownAgeAreValid()
        {
            Assert.True(OpenDentalClient.IsValidPatient((Patient)NewPatient(14)));
            Assert.True(OpenDentalClient.IsValidPatient((Patient)NewPatient(0)));
            Assert.False(OpenDentalClient.IsValidPatient((Patient)NewPatient(13)));
        }

        [Fact]
        public void AnActivePatientIsAPatientWhoMayBeCalled()
        {
            var active = typeof(OpenDentalClient).GetMethod("IsActivePatient", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            Assert.True((bool)active.Invoke(null, new object[] { NewPatient(30) }));
            Assert.False((bool)active.Invoke(null, new object[] { NewPatient(30, (int)ContactMethod.DoNotCall) }));
            Assert.False((bool)active.Invoke(null, new object[] { NewPatient(30, status: (int)PatientStatus.Inactive) }));
            Assert.False((bool)active.Invoke(null, new object[] { NewPatient(10) }));
        }

        [Fact]
        public void TheCustomersPhoneIsThePreferredOneThenWirelessHomeWork()
        {
            var patient = (Patient)NewPatient(30, (int)ContactMethod.WkPhone);
            patient.WkPhone = "work";
            patient.HmPhone = "home";
            patient.WirelessPhone = "cell";
            Assert.Equal("work", OpenDentalClient.CustomerFromPatient(patient).phone);
            patient.PreferContactMethod = ContactMethod.Email;
            Assert.Equal("cell", OpenDentalClient.CustomerFromPatient(patient).phone);
            patient.WirelessPhone = null;
            Assert.Equal("home", OpenDentalClient.CustomerFromPatient(patient).phone);
            patient.PreferContactMethod = ContactMethod.WirelessPh;
            Assert.Equal("home", OpenDentalClient.CustomerFromPatient(patient).phone);
            Assert.Equal("A", OpenDentalClient.CustomerFromPatient(patient).surname);
            // Open Dental keeps a missing number or name as empty text.
            patient.PreferContactMethod = ContactMethod.Email;
            patient.WirelessPhone = "";
            patient.LName = "";
            Assert.Equal("home", OpenDentalClient.CustomerFromPatient(patient).phone);
            Assert.Equal("", OpenDentalClient.CustomerFromPatient(patient).surname);
        }
    }
}
