using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace Valdavik.Tests
{
    public class DentrixEnterpriseTests : LoaderTestBase
    {
        public DentrixEnterpriseTests() : base("Valdavik.DentrixEnterpriseLoader", new Dictionary<string, string>
            { { "ConnectString", Odbc("dentrix_enterprise") }, { "LocationID", "1" } }) { }

        [Fact]
        public void HourlyUploadsTheLocationsCompletedVisitsOfContactablePatients()
        {
            var body = Upload("/Hourly");
            var transaction = Items(body, "transactions").Single();
            Assert.Equal("40_1", transaction["id"]);
            Assert.Equal("1", transaction["locationID"]);
            Assert.Equal("Olga Ortiz", ((Dictionary<string, object>)transaction["provider"])["name"]);
            Assert.Equal("2025-06-10T09:15:00.0000000", transaction["timestamp"]);
        }

        [Fact]
        public void TheVersionComesFromTheDatabaseAndTheOtherCommandsRun()
        {
            Assert.Contains("(Dentrix Enterprise 9.1.0.200)", Output("/Status"));
            Assert.Null(DentrixEnterpriseLoader.InstallPath);
            // The initial upload passes the locations on, as the hourly one does not.
            Assert.True(Upload("/Initial").ContainsKey("locations"));
            TestSupport.InstallTasks();
            Assert.Empty(Items(Upload("/Daily"), "transactions"));
        }

        [Fact]
        public void IdsJoinTheRecordAndItsDatabase()
        {
            Assert.Equal("12_3", DentrixEnterpriseClient.ToValdavikID("12", "3"));
            Assert.Equal("12", DentrixEnterpriseClient.ToDentrixEnterpriseID("12_3"));
            Assert.Equal("3", DentrixEnterpriseClient.ToDentrixEnterpriseDB("12_3"));
        }
    }

    public class EaglesoftTests : LoaderTestBase
    {
        static readonly Func<DateTime, DateTime, DateTime, DataTable> query = EaglesoftClient.GetEaglesoftTransactionAppointments;

        /// <summary>The database is reached through the DataString, encrypted by openssl with the passphrase the cloud keeps.</summary>
        public EaglesoftTests() : base("Valdavik.EaglesoftLoader", new Dictionary<string, string> { { "DataString", Encrypt(Odbc("eaglesoft"), "eaglesoft-passphrase-1001") } })
        {
            // The transaction query is SQL Anywhere's: rows with its columns stand in for it.
            EaglesoftClient.GetEaglesoftTransactionAppointments = (from, to, since) => Table("appointment_id, start_time, patient_id, walkout_time, provider_id, practice_id",
                new object[] { "60", "2025-06-10 09:00:00", "50", "2025-06-10 10:00:00", "DDS1", "1" },
                new object[] { "61", "2025-06-10 11:00:00", "51", "2025-06-10 12:00:00", "", "1" },
                new object[] { "62", "2025-06-10 13:00:00", "52", "2025-06-10 14:00:00", "HYG1", "1" });
        }

        public override void Dispose()
        {
            EaglesoftClient.GetEaglesoftTransactionAppointments = query;
            base.Dispose();
        }

        static string Encrypt(string text, string passphrase)
        {
            var info = new ProcessStartInfo("openssl", "enc -aes-256-cbc -pbkdf2 -a -pass pass:" + passphrase)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(info))
            {
                process.StandardInput.Write(text);
                process.StandardInput.Close();
                return process.StandardOutput.ReadToEnd().Trim();
            }
        }

        [Fact]
        public void HourlyUploadsCompletedVisitsWithPatientsOrTheirResponsibleParty()
        {
            var transactions = Items(Upload("/Hourly"), "transactions").OrderBy(t => t["id"]).ToList();
            Assert.Equal(new[] { "60", "61" }, transactions.Select(t => t["id"]));
            Assert.Equal("Uma Vance", ((Dictionary<string, object>)transactions[0]["provider"])["name"]);
            Assert.Equal("50", ((Dictionary<string, object>)transactions[1]["customer"])["id"]);
            Assert.False(transactions[1].ContainsKey("provider"));
        }

        [Fact]
        public void TheOtherCommandsRunAndAWrongPassphraseFailsTheDecryption()
        {
            Assert.Contains("Performing initial upload, past 30 days", Output("/Initial"));
            TestSupport.InstallTasks();
            Output("/Daily");
            Assert.Contains("Existing patients:", Output("/Status"));
            Assert.Equal("(Not Detected)", EaglesoftLoader.Version);
            Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => Encryption.DecryptString(Encrypt("x", "right"), "wrong"));
        }

        [Fact]
        public void AConnectionStringThatFailsGivesWayToTheNextAndSurnamesMayBeEmpty()
        {
            EaglesoftConnection.Disconnect();
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ClientState.REGISTRY_KEY, true))
            {
                key.SetValue("DataString", Encrypt(Odbc("no_such_database"), "eaglesoft-passphrase-1001"));
                key.SetValue("ConnectString", Odbc("eaglesoft"));
            }
            EaglesoftConnection.Connect("eaglesoft-passphrase-1001");
            Assert.Equal(1, EaglesoftClient.GetEaglesoftPatients(new[] { "50" }).Rows.Count);
            var patient = Table("patient_id, first_name, last_name, preferred_name, email_address, cell_phone, home_phone, work_phone, ext, first_visit_date",
                new object[] { "5", "Ida", "", null, null, "5550005", null, null, null, null }).Rows[0];
            Assert.Equal("", EaglesoftClient.CustomerFromPatient(patient).surname);
        }

        [Fact]
        public void AMinorIsReachedThroughAValidResponsibleParty()
        {
            const string columns = "patient_id, birth_date, receive_email, patient_status";
            var adult = Table(columns, new object[] { "1", "1980-01-01", "Y", "Y" }).Rows[0];
            var minor = Table(columns, new object[] { "2", DateTime.Today.AddYears(-15).ToString(), "N", "Y" }).Rows[0];
            var child = Table(columns, new object[] { "3", DateTime.Today.AddYears(-9).ToString(), "N", "Y" }).Rows[0];
            Assert.Same(adult, EaglesoftClient.GetPatientToContact(minor, adult));
            Assert.Same(minor, EaglesoftClient.GetPatientToContact(minor, null));
            Assert.Null(EaglesoftClient.GetPatientToContact(child, null));
            Assert.Null(EaglesoftClient.GetPatientToContact(Table(columns, new object[] { "4", "1980-01-01", "Y", "N" }).Rows[0], adult));
        }
    }

    public class MitchellManagerSETests : LoaderTestBase
    {
        const string CustomerColumns = "CustId, FirstName, LastName, EmailAddress, FirstVisited, IsDeleted, IncludeInCRMCampaign, WorkPhone, HomePhone, CellPhone";
        static readonly object[] Max = { "MC1", "Max", "Mills", "max@example.com", "2018-02-02", "False", "True", "", "", "5556001" };
        static readonly object[] Nia = { "MC2", "Nia", "Noel", "", "2019-03-03", "False", "False", "5556003 12", "5556002", "" };
        static readonly object[] Old = { "MC3", "Old", "Ones", "old@example.com", "2010-01-01", "True", "True", "", "", "" };
        readonly Func<DateTime, DateTime, DataTable> repairOrders = MitchellManagerSEClient.GetMitchellManagerSECompletedRepairOrders;
        readonly Func<string, DataTable> customersSince = MitchellManagerSEClient.GetMitchellManagerSECustomersUpdatedSince;
        readonly Func<IEnumerable<string>, DataTable> customers = MitchellManagerSEClient.GetMitchellManagerSECustomers;
        readonly Func<string, DataTable> vehiclesSince = MitchellManagerSEClient.GetMitchellManagerSEVehiclesUpdatedSince;

        /// <summary>The queries in SQL Server's dialect give rows with their columns; the rest run on the stand-in database.</summary>
        public MitchellManagerSETests() : base("Valdavik.MitchellManagerSELoader", new Dictionary<string, string> { { "ConnectString", Odbc("SM") }, { "LastCustomerUpload", "1000" } })
        {
            Scalar(Odbc("SM"), "UPDATE Schedule SET StatusId = 1 WHERE ScheduleId = 5001");
            MitchellManagerSEClient.GetMitchellManagerSECompletedRepairOrders = (from, to) => Table("RepairOrderId, TimeOut, OrderTotal, CustId, TechnicianId",
                new object[] { "RO1", "2025-06-10 10:00:00", "120.50", "MC1", "EM1" });
            MitchellManagerSEClient.GetMitchellManagerSECustomersUpdatedSince = since => Table(CustomerColumns + ", LastUpdate",
                Max.Concat(new object[] { "1001" }).ToArray(), Old.Concat(new object[] { "1003" }).ToArray());
            MitchellManagerSEClient.GetMitchellManagerSECustomers = ids => Table(CustomerColumns, Max, Nia);
            MitchellManagerSEClient.GetMitchellManagerSEVehiclesUpdatedSince = since => Table("CustId, VehicleID, Year, Make, Model, VIN, Color, MilesPerDay, Odometer1, LastinDate, LastUpdate",
                new object[] { "MC1", "V1", "2015", "Ford", "F-150", "1FTEX1", "Blue", "30", "45000", "2025-06-10", "2001" },
                new object[] { "MC2", "V2", "", "Ford", "", "", "Red", "20", "1000", "2025-06-10", "2002" });
        }

        public override void Dispose()
        {
            MitchellManagerSEClient.GetMitchellManagerSECompletedRepairOrders = repairOrders;
            MitchellManagerSEClient.GetMitchellManagerSECustomersUpdatedSince = customersSince;
            MitchellManagerSEClient.GetMitchellManagerSECustomers = customers;
            MitchellManagerSEClient.GetMitchellManagerSEVehiclesUpdatedSince = vehiclesSince;
            base.Dispose();
        }

        [Fact]
        public void HourlyConfirmsAppointmentsAndUploadsOrdersCustomersVehiclesAndAppointments()
        {
            var body = Upload("/Hourly");
            Assert.Equal(3, Convert.ToInt32(Scalar(Odbc("SM"), "SELECT StatusId FROM Schedule WHERE ScheduleId = 5001")));
            var transaction = Items(body, "transactions").Single();
            Assert.Equal("120.50", transaction["amount"]);
            Assert.Equal("Ned Nash", ((Dictionary<string, object>)transaction["provider"])["name"]);
            var appointments = Items((Dictionary<string, object>)body["appointments"], "items").OrderBy(a => a["id"]).ToList();
            Assert.Equal(new[] { "confirmed", "confirmed" }, appointments.Select(a => a["status"]));
            var customers = (Dictionary<string, object>)body["customers"];
            Assert.Equal(new[] { "MC1" }, Ids(customers, "active"));
            Assert.Equal(new[] { "MC3" }, Ids(customers, "inactive"));
            var vehicle = Items(body, "vehicles").Single();
            Assert.Equal(new[] { 45000 }, Items(vehicle, "mileageHistory").Select(m => (int)m["mileage"]).Where(m => m == 45000));
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ClientState.REGISTRY_KEY))
            {
                Assert.Equal("1003", key.GetValue("LastCustomerUpload"));
                Assert.Equal("2002", key.GetValue("LastVehicleUpload"));
            }
        }

        [Fact]
        public void TheOtherCommandsRunAndTheDateTriggerIsAnIdentifier()
        {
            Assert.Contains("(Mitchell Manager SE 7.3.1)", Output("/Status"));
            Assert.Contains("Performing initial upload, past 30 days", Output("/Initial"));
            TestSupport.InstallTasks();
            Output("/Daily");
            Assert.Equal("TimeOut", MitchellManagerSEClient.GetMitchellManagerDateTrigger());
            Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ClientState.REGISTRY_KEY, true).SetValue("MitchellManagerDateTrigger", "DatePosted");
            Assert.Equal("DatePosted", MitchellManagerSEClient.GetMitchellManagerDateTrigger());
            Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ClientState.REGISTRY_KEY, true).SetValue("MitchellManagerDateTrigger", "TimeOut; DROP TABLE x");
            Assert.Equal("TimeOut", MitchellManagerSEClient.GetMitchellManagerDateTrigger());
        }

        [Fact]
        public void AConnectionStringThatFailsGivesWayToTheNext()
        {
            MitchellManagerSEConnection.Disconnect();
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ClientState.REGISTRY_KEY, true))
                key.SetValue("ConnectString", Odbc("no_such_database"));
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(MitchellManagerSEConnection.REGISTRY_KEY_BOT_M1SK))
                    key.SetValue("ConnectString", Odbc("SM"));
                MitchellManagerSEConnection.Connect();
                Assert.True(MitchellManagerSEConnection.IsConnected);
            }
            finally
            {
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(MitchellManagerSEConnection.REGISTRY_KEY_BOT_M1SK, false);
            }
        }

        [Fact]
        public void AFullPageOfUnusableVehiclesTurnsToTheNextPage()
        {
            var pages = new List<string>();
            MitchellManagerSEClient.GetMitchellManagerSEVehiclesUpdatedSince = since =>
            {
                pages.Add(since);
                var rows = Enumerable.Range(1, since == "0" ? MitchellManagerSEClient.MAX_VEHICLES_PER_UPLOAD : 0)
                    .Select(i => new object[] { "MC1", "B" + i, "", "", "", "", "", "", "", "", i.ToString() }).ToArray();
                return Table("CustId, VehicleID, Year, Make, Model, VIN, Color, MilesPerDay, Odometer1, LastinDate, LastUpdate", rows);
            };
            MitchellManagerSEConnection.Connect();
            var response = MitchellManagerSEClient.GetVehicles("0");
            Assert.Equal(new[] { "0", "100" }, pages);
            Assert.Equal("100", response.LastUpdate);
        }

        [Fact]
        public void StatusesMileageAndCustomersFollowTheirRules()
        {
            Assert.Equal("cancelled", MitchellManagerSEClient.AppointmentStatusFromMitchellAppointmentStatus("CANCELLED"));
            Assert.Equal("confirmed", MitchellManagerSEClient.AppointmentStatusFromMitchellAppointmentStatus("CONFIRMED BY VALDAVIK"));
            Assert.Equal("scheduled", MitchellManagerSEClient.AppointmentStatusFromMitchellAppointmentStatus("confirmed"));
            var ro = Table("TimeOut, TimeIn, DatePosted, PrintedDate, OdometerIn, OdometerOut", new object[] { null, "2025-06-09 08:00:00", null, null, "900", "0" }).Rows[0];
            var mileage = MitchellManagerSEClient.MileageFromMitchellRepairOrder(ro);
            Assert.Equal(900, mileage.mileage);
            Assert.StartsWith("2025-06-09", mileage.timestamp);
            Assert.True(MitchellManagerSEClient.IsActiveCustomer(Table(CustomerColumns, Max).Rows[0]));
            Assert.False(MitchellManagerSEClient.IsActiveCustomer(Table(CustomerColumns, Nia).Rows[0]));
            Assert.Equal("5556002", MitchellManagerSEClient.CustomerFromMitchellCustomer(Table(CustomerColumns, Nia).Rows[0]).phone);
        }
    }

    public class NapaTracsEnterpriseTests : LoaderTestBase
    {
        public NapaTracsEnterpriseTests() : base("Valdavik.NapaTracsEnterpriseLoader", new Dictionary<string, string>
            { { "ConnectString", Odbc("napa_enterprise") }, { NapaTracsEnterpriseLoader.USERSETTING_SHOP_IDS, "S1, S9" } }) { }

        [Fact]
        public void HourlyUploadsTheChosenShopsInvoicesOfCustomersWhoMayBeEmailed()
        {
            var transaction = Items(Upload("/Hourly"), "transactions").Single();
            Assert.Equal("WO1", transaction["id"]);
            Assert.Equal("Pam Writer", ((Dictionary<string, object>)transaction["provider"])["name"]);
            Assert.Equal("5557002", ((Dictionary<string, object>)transaction["customer"])["phone"]);
        }

        [Fact]
        public void InitialTakesTheLastWeekAndStatusCounts()
        {
            Assert.Equal(new[] { "WO5" }, Ids(Upload("/Initial"), "transactions"));
            var status = Output("/Status");
            Assert.Contains("Active customers:                     2", status);
            Assert.Contains("Completed transactions last 30 days:  1", status);
            TestSupport.InstallTasks();
            Output("/Daily");
        }

        [Fact]
        public void TheShopsAreTheOneThereIsOrThoseChosenThatExist()
        {
            NapaTracsEnterpriseConnection.Connect();
            Assert.Equal(new[] { "S2" }, NapaTracsEnterpriseClient.GetValidShopIds(new List<string> { "S2", "S3" }));
            Assert.Contains("no shops are specified", Assert.Throws<Exception>(() => NapaTracsEnterpriseClient.GetValidShopIds(null)).Message);
            Assert.Contains("do not match", Assert.Throws<Exception>(() => NapaTracsEnterpriseClient.GetValidShopIds(new List<string> { "S9" })).Message);
            var shops = NapaTracsEnterpriseClient.GetShops;
            try
            {
                NapaTracsEnterpriseClient.GetShops = () => Table("ShopId, ShopName, CityState", new object[] { "S7", "Only", "Here" });
                Assert.Equal(new[] { "S7" }, NapaTracsEnterpriseClient.GetValidShopIds(new List<string> { "S1" }));
            }
            finally
            {
                NapaTracsEnterpriseClient.GetShops = shops;
            }
        }
    }

    public class ROWriterTests : LoaderTestBase
    {
        public ROWriterTests() : base("Valdavik.ROWriterLoader", new Dictionary<string, string> { { "ConnectString", Odbc("rowriter", "InitStmt=SET sql_mode='MSSQL';") } }) { }

        [Fact]
        public void HourlyUploadsOrdersCustomersVehiclesAndAppointments()
        {
            var body = Upload("/Hourly");
            var transactions = Items(body, "transactions").OrderBy(t => t["id"]).ToList();
            Assert.Equal(new[] { "RO1", "RO2" }, transactions.Select(t => t["id"]));
            Assert.Equal("Rex Writer", ((Dictionary<string, object>)transactions[0]["provider"])["name"]);
            var customers = Items((Dictionary<string, object>)body["customers"], "active").OrderBy(c => c["id"]).ToList();
            Assert.Equal(new[] { "101", "102" }, customers.Select(c => c["id"]));
            Assert.Equal("5558001001", customers[0]["phone"]);
            Assert.Equal("sid2@example.com", customers[0]["email"]);
            Assert.Equal(false, customers[1]["followUp"]);
            Assert.Equal(new[] { "VH1" }, Ids(body, "vehicles"));
            // AP3 is later on the day of the upload.
            Assert.Equal(new[] { "AP1", "AP3" }, Ids((Dictionary<string, object>)body["appointments"], "items"));
            var appointment = Items((Dictionary<string, object>)body["appointments"], "items").First();
            Assert.Equal("Tia Tech", ((Dictionary<string, object>)((System.Collections.IEnumerable)appointment["providers"]).Cast<object>().Single())["name"]);
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ClientState.REGISTRY_KEY))
                Assert.Equal("103", key.GetValue("LastCustomerUpload"));
        }

        [Fact]
        public void TheOtherCommandsRunAndTheDatabaseIsNotSqlServer()
        {
            Assert.Contains("Existing customers:               3", Output("/Status"));
            Assert.False(ROWriterConnection.IsSQLServerConnection);
            Assert.Null(ROWriterLoader.InstallPath);
            Assert.Equal("(Not Detected)", ROWriterLoader.Version);
            Output("/Initial");
            TestSupport.InstallTasks();
            Output("/Daily");
        }

        [Fact]
        public void PhonesNeedTenDigitsAndTimesReadTheirHalfOfTheDay()
        {
            Assert.Equal("5558001001", ROWriterClient.ConcatAreaCodeAndPhone("(555)", "800-1001"));
            var customer = Table("AC1, PHONE1, AC2, PHONE2, AC3, PHONE3, AC4, PHONE4, AC5, PHONE5, AC6, PHONE6",
                new object[] { "", "12", "555", "800100" }).Rows[0];
            Assert.Null(ROWriterClient.PhoneFromROWriterCustomer(customer));
            var appointment = Table("DATE, TIME", new object[] { "2025-06-12", "P02:45" }).Rows[0];
            Assert.StartsWith(new DateTime(2025, 6, 12, 14, 45, 0).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm"), ROWriterClient.TimestampFromROWriterAppointmentDateTime(appointment));
        }
    }
}
