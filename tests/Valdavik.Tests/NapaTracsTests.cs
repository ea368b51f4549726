using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

namespace Valdavik.Tests
{
    /// <summary>NAPA TRACS on its Firebird stand-in database, from the start of the Upload Client, behind the licence check.</summary>
    public class NapaTracsTests : LoaderTestBase
    {
        public NapaTracsTests() : base("Valdavik.NapaTracsLoader", new Dictionary<string, string>
            { { "ConnectString", "Server=localhost;User=VALDAVIK;Password=napatracs-1001;Database=/var/lib/firebird/3.0/data/napatracs.fdb" } }) { }

        [Fact]
        public void HourlyUploadsInvoicedRepairOrdersOfActiveCustomers()
        {
            var transactions = Items(Upload("/Hourly"), "transactions").OrderBy(t => t["id"]).ToList();
            Assert.Equal(new[] { "R1", "R4" }, transactions.Select(t => t["id"]));
            Assert.Equal("K1", ((Dictionary<string, object>)transactions[0]["customer"])["id"]);
            Assert.Equal("Tom Wrench", ((Dictionary<string, object>)transactions[0]["provider"])["name"]);
            Assert.False(transactions[1].ContainsKey("provider"));
        }

        [Fact]
        public void InitialTakesTheLastWeekAndStatusCounts()
        {
            Assert.Equal(new[] { "R6" }, Ids(Upload("/Initial"), "transactions"));
            var output = Output("/Status");
            Assert.Contains("Active customers:                     2", output);
            Assert.Contains("Completed transactions last 30 days:  1", output);
            TestSupport.InstallTasks();
            Output("/Daily");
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

        [Fact]
        public void QueryArgumentsAreTypedByTheirValue()
        {
            Assert.Equal(FirebirdSql.Data.FirebirdClient.FbDbType.Date, NapaTracsConnection.MapObjectTypeToDbType(DateTime.Now));
            Assert.Equal(FirebirdSql.Data.FirebirdClient.FbDbType.Integer, NapaTracsConnection.MapObjectTypeToDbType(7));
            Assert.Equal(FirebirdSql.Data.FirebirdClient.FbDbType.Text, NapaTracsConnection.MapObjectTypeToDbType("K"));
        }
    }
}
