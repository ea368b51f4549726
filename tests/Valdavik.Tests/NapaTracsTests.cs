using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

namespace Valdavik.Tests
{
    /// <summary>NAPA TRACS on its Firebird stand-in database, from the start of the Upload Client, behind the licence check.</summary>
    public class NapaTracsTests : IDisposable
    {
        public const string ConnectString = "Server=localhost;User=VALDAVIK;Password=napatracs-1001;Database=/var/lib/firebird/3.0/data/napatracs.fdb";

        public NapaTracsTests()
        {
            var values = TestSupport.Credentials();
            values["LastUpload"] = new DateTime(2025, 6, 10, 12, 0, 0).ToString();
            values["ConnectString"] = ConnectString;
            TestSupport.ResetAccount("Valdavik.NapaTracsLoader", values);
            DateTimeExtensions.GetDateTimeNow = () => new DateTime(2025, 6, 11, 12, 0, 0);
        }

        public void Dispose()
        {
            DateTimeExtensions.GetDateTimeNow = () => DateTime.Now;
            HttpConnection.webRequestFactory = null;
        }

        static List<Dictionary<string, object>> Transactions(long mark)
        {
            var body = (Dictionary<string, object>)TestSupport.ReceivedSince(mark).Single(r => (string)r["path"] == "/v1/upload")["body"];
            return body.ContainsKey("transactions") ? ((System.Collections.IEnumerable)body["transactions"]).Cast<Dictionary<string, object>>().OrderBy(t => t["id"]).ToList() : new List<Dictionary<string, object>>();
        }

        [Fact]
        public void HourlyUploadsInvoicedRepairOrdersOfActiveCustomers()
        {
            var mark = TestSupport.CloudMark();
            string output;
            Assert.True(TestSupport.RunProgram(out output, "/Hourly") == 0, output);
            var transactions = Transactions(mark);
            Assert.Equal(new[] { "R1", "R4" }, transactions.Select(t => t["id"]));
            Assert.Equal("K1", ((Dictionary<string, object>)transactions[0]["customer"])["id"]);
            Assert.Equal("Tom Wrench", ((Dictionary<string, object>)transactions[0]["provider"])["name"]);
            Assert.False(transactions[1].ContainsKey("provider"));
        }

        [Fact]
        public void InitialTakesTheLastWeekAndStatusCounts()
        {
            var mark = TestSupport.CloudMark();
            string output;
            Assert.True(TestSupport.RunProgram(out output, "/Initial") == 0, output);
            Assert.Equal(new[] { "R6" }, Transactions(mark).Select(t => t["id"]));
            Assert.True(TestSupport.RunProgram(out output, "/Status") == 0, output);
            Assert.Contains("Active customers:                     2", output);
            Assert.Contains("Completed transactions last 30 days:  1", output);
            TestSupport.InstallTasks();
            Assert.True(TestSupport.RunProgram(out output, "/Daily") == 0, output);
        }

        static DataRow Customer(string active, string okToContact, string first = "Kim", string last = "Park")
        {
            var table = new DataTable();
            foreach (var column in new[] { "CUSTID", "CUSTACTIVE", "OKTOCONTACT", "FIRSTNAME", "LASTNAME", "CONTACTNAME", "CUSTNAME", "COMPANY", "CELLNUM", "CONTACTPHONE", "DAYNUM", "ALTPHONE1", "ALTPHONE2", "EVENINGNUM" })
                table.Columns.Add(column);
            return table.Rows.Add("K", active, okToContact, first, last, null, "Cust Name", "Company");
        }

        [Fact]
        public void AnActiveCustomerIsActiveAndNotRefusingContact()
        {
            Assert.True(NapaTracsClient.IsActiveCustomer(Customer("Y", null)));
            Assert.True(NapaTracsClient.IsActiveCustomer(Customer("Y", "Y")));
            Assert.False(NapaTracsClient.IsActiveCustomer(Customer("Y", "N")));
            Assert.False(NapaTracsClient.IsActiveCustomer(Customer(null, "Y")));
        }

        [Fact]
        public void TheNameAndPhoneAreTheFirstNotBlank()
        {
            Assert.Equal("Kim Park", NapaTracsClient.NameFromNapaTracsCustomer(Customer("Y", null)));
            Assert.Equal("Kim ", NapaTracsClient.NameFromNapaTracsCustomer(Customer("Y", null, last: null)));
            Assert.Equal("Cust Name", NapaTracsClient.NameFromNapaTracsCustomer(Customer("Y", null, null, null)));
            var customer = Customer("Y", null);
            Assert.Null(NapaTracsClient.PhoneFromNapaTracsCustomer(customer));
            customer["CONTACTPHONE"] = " ";
            customer["ALTPHONE2"] = "alt2";
            customer["EVENINGNUM"] = "evening";
            Assert.Equal("alt2", NapaTracsClient.PhoneFromNapaTracsCustomer(customer));
        }

        [Fact]
        public void AProviderIsLookedUpByItsTrimmedCode()
        {
            var providers = new Dictionary<string, Provider> { { "TOM", new Provider { id = "TOM" } } };
            Assert.Equal("TOM", NapaTracsClient.LookupProvider("TOM", providers).id);
            Assert.Null(NapaTracsClient.LookupProvider("SUE", providers));
            Assert.Null(NapaTracsClient.LookupProvider(null, providers));
        }
    }
}
