/*
 * Connects the UploadClient's scheduled events to the NAPA TRACS database. Main registers handlers
 * that open the shared NapaTracsConnection, query invoiced repair orders completed within a time
 * window, and turn each row into a Transaction with its customer and provider. Rows flow from
 * GetNapaTracsCompletedRepairOrders through PopulateTransactions, which loads the matching
 * customers and every employee, drops orders whose customer is inactive or marked not-to-contact,
 * and maps the rest. Each handler that queries opens the connection first and closes it in a
 * finally block, because ExecuteQuery runs on whatever connection is currently open. The three
 * query members are public static delegates, so they can be reassigned to replace the database
 * source.
 */
namespace Valdavik {
  using System.Linq;
  using System;
  using System.Collections.Generic;
  using System.Data;

  public static class NapaTracsClient {

    /// <summary>
    /// Hours subtracted from the upload's Since time, so each hourly upload also resends orders
    /// completed up to a week earlier (7 × 24 = 168).
    /// </summary>
    public const int CHANGED_SINCE_HOUR_OFFSET = 168;  // one week

    public static int Main(string[] args) {
      // Reading NapaTracsLoader.Version here can trigger a file check for TRACS.exe in the install
      // folder.
      HttpConnection.SetUserAgentCms("Napa Tracs", NapaTracsLoader.Version);
      UploadClient client = new UploadClient {options = GetOptions()};
      client.ManagementSystemSetup += Setup;
      client.DisplayStatus += DisplayStatus;
      client.InitialUpload += InitialUpload;
      client.HourlyUpload += HourlyUpload;
      client.DailyUpload += DailyUpload;
      return client.RunCommand(args);
    }

    public static Options GetOptions() {
      var options = new Options();
      // NapaTracsLoader.Source reads this name back from here.
      options.source.name = "napaTracs";
      return options;
    }
    
    static void Setup(object sender, EventArgs e) {
      UploadClient client = (UploadClient) sender;
    }
    
    static void DisplayStatus(object sender, EventArgs e) {
      try {
        NapaTracsConnection.Connect();
        Console.WriteLine();
        int activeCustCnt = GetNapaTracsCustomerCount();
        Console.WriteLine("Active customers:                     " + activeCustCnt);
        // Counts invoiced orders from a point 30 days back on the local clock.
        int recentTransCnt = GetNapaTracsRecentTransactionCount(DateTime.Now.AddDays(-30));
        Console.WriteLine("Completed transactions last 30 days:  " + recentTransCnt);
      }
      finally {
        // This runs even when a query throws, and Disconnect does nothing when no connection is
        // open, so a failed Connect also ends here without a second error.
        NapaTracsConnection.Disconnect();
      }
    }

    /*
     * Delegate function that will be passed to the UploadClient to do the 
     * Initial Upload.  Starts the upload window now and lets the hourly upload
     * reach back by the changed-since offset.
     */
    static void InitialUpload(object sender, UploadEventArgs args) {
      // Since is set equal to Now, so the offset in HourlyUpload makes the first upload cover
      // exactly the previous 168 hours; run at 10:00 on a Monday, it sends orders completed from
      // 10:00 the Monday before.
      args.Now = DateTime.Now;
      args.Since = DateTime.Now;
      HourlyUpload(sender, args);
    }

    /*
     * Delegate function that will be passed to the UploadClient to do the 
     * Hourly Upload.  This includes all transaction changes since the last upload,
     * reaching back an extra CHANGED_SINCE_HOUR_OFFSET hours.
     */
    static void HourlyUpload(object sender, UploadEventArgs args) {
      UploadClient client = (UploadClient) sender;
      try {
        NapaTracsConnection.Connect();
        DateTime now = args.Now;
        // The widened lower bound means orders that were already sent are sent again; for example,
        // Since 09:00 becomes 09:00 seven days earlier.
        DateTime since = args.Since.AddHours(-CHANGED_SINCE_HOUR_OFFSET);
        Logger.Log("Uploading all changes between {0} and {1}", since, now);
        // All queries finish and the whole array is built while the connection is still open,
        // before Upload is called.
        client.Upload(now,
                      GetRecentTransactions(since, now));
      }
      finally {
        NapaTracsConnection.Disconnect();
      }
    }

    /*
     * Delegate function that will be passed to the UploadClient to do the 
     * Daily Upload.  Nothing to do on a daily basis for this workbench.
     */
    static void DailyUpload(object sender, UploadEventArgs args) {
      UploadClient client = (UploadClient)sender;
    }


    public static Transaction[] GetRecentTransactions(DateTime since, DateTime now) {
      // AsEnumerable yields DataRow items so the later steps can read fields by column name.
      var transactions = GetNapaTracsCompletedRepairOrders(since, now).AsEnumerable();
      return PopulateTransactions(transactions);
    }

    public static Func<DateTime, DateTime, DataTable> GetNapaTracsCompletedRepairOrders = (fromTimestamp, toTimestamp) => {
      DataTable repairOrder = NapaTracsConnection.ExecuteQuery(@"SELECT ROID, COMPLETEDATE, CUSTID, AUTHOR
                    FROM ROH 
                WHERE COMPLETEDATE >= @arg1 AND COMPLETEDATE <= @arg2
                    AND ROSTATUS = 'Invoice'
                    AND COMPLETEYN = 'Y'", fromTimestamp, toTimestamp);

      return repairOrder;
    };

    public static Transaction[] PopulateTransactions(IEnumerable<DataRow> transactions) {
      // Distinct keeps repeated IDs out of the IN list when one customer has several orders.
      var custIDs = transactions.Select(row => row.Field<string>("CUSTID")).Distinct().ToList();
      var customers = GetCustomersForTransaction(custIDs);
      // GetProviders ignores the IDs it is given and loads every employee.
      var providers = GetProviders(transactions.Select(trans => trans.Field<string>("AUTHOR")));
      // An order whose customer is missing from the dictionary is dropped rather than uploaded
      // without a customer. A customer is missing if the row was filtered out as inactive or
      // not-to-contact, or was never found in CUSTOMER.
      return transactions
        .Where(transaction => customers.ContainsKey(transaction.Field<string>("CUSTID")))
        .Select(transaction => 
          {
            // AUTHOR is trimmed before the lookup, but the provider keys are untrimmed EMPCODE
            // values; a blank or unmatched author gives a null provider.
            Provider provider = LookupProvider(transaction.Field<string>("AUTHOR")?.Trim(), providers);
            Customer customer = customers[transaction.Field<string>("CUSTID")];
            return TransactionFromNapaTracsRepairOrder(transaction, customer, provider);
          }
         ).ToArray();
    }

    /// <summary>
    /// Returns null instead of throwing when the ID is null, empty, whitespace or has no entry.
    /// </summary>
    public static Provider LookupProvider(string provID, Dictionary<string, Provider> providers) {
      Provider provider = null;
      if (!string.IsNullOrWhiteSpace(provID) && providers.ContainsKey(provID)) {
        return providers[provID];
      }
      else { 
        return provider;
      }
    }

    public static Dictionary<string, Customer> GetCustomersForTransaction(IEnumerable<string> custIDs) {
      var customerRows = GetNapaTracsCustomers(custIDs).AsEnumerable().Where(IsActiveCustomer);
      // Keys stay untrimmed so they match CUSTID on the order rows. A repeated CUSTID among the
      // returned rows would make ToDictionary throw.
      return customerRows.ToDictionary(cust => cust.Field<string>("CUSTID"), CustomerFromNapaTracsCustomer);
    }

    public static Func<IEnumerable<string>, DataTable> GetNapaTracsCustomers = (custIDs) => {
      // With no IDs, an empty table is returned without querying, because an IN () list with
      // nothing in it is not valid SQL. The caller then gets an empty dictionary.
      if (custIDs.Count() > 0) {
        string[] ids = custIDs.ToArray();
        // Builds one placeholder per ID, named @arg1 to @argN to match the names ExecuteQuery
        // gives its params in order; three IDs produce IN (@arg1,@arg2,@arg3). The string[]
        // converts to object[], so each ID becomes its own parameter.
        var paramNames = ids.Select((s, i) => "@arg" + (i + 1)).ToArray();
        return NapaTracsConnection.ExecuteQuery(@"SELECT CUSTID, CUSTACTIVE, OKTOCONTACT, CREATEDDATE,
                    FIRSTNAME, LASTNAME, CONTACTNAME, CUSTNAME, COMPANY, 
                    EMAIL,  
                    CELLNUM, CONTACTPHONE, DAYNUM, ALTPHONE1, ALTPHONE2, EVENINGNUM
                  FROM CUSTOMER
                   WHERE CUSTID IN (" + String.Join(",", paramNames) + ")", ids);
      }
      return new DataTable();
    };

    public static Customer CustomerFromNapaTracsCustomer(DataRow cust) {
      // CREATEDDATE is read as local time, converted to UTC and written in the round-trip "o"
      // format.
      return new Customer {
        id = cust.Field<String>("CUSTID").Trim(),
        given = cust.Field<String>("FIRSTNAME"),
        surname = cust.Field<String>("LASTNAME"),
        name = NameFromNapaTracsCustomer(cust),
        preferred = null,
        email = cust.Field<String>("EMAIL"),
        phone = PhoneFromNapaTracsCustomer(cust),
        since = cust.FieldAsDateTime("CREATEDDATE", DateTimeKind.Local).FromZoneTimeToUniversalTime().ToString("o"),
      };
    }

    public static string PhoneFromNapaTracsCustomer(DataRow cust) {
      // Returns the first phone column that is not null or whitespace, in this priority order, or
      // null if every column is blank.
      return new[] { cust.Field<String>("CELLNUM"), cust.Field<String>("CONTACTPHONE"), cust.Field<String>("DAYNUM"),
        cust.Field<String>("ALTPHONE1"), cust.Field<String>("ALTPHONE2"), cust.Field<String>("EVENINGNUM")}
      .FirstOrDefault(phoneNum => !String.IsNullOrWhiteSpace(phoneNum));
    }

    public static string NameFromNapaTracsCustomer(DataRow cust) {
      // If FIRSTNAME and LASTNAME are both null, the first candidate is a single space. That
      // counts as whitespace, so the choice falls through to CONTACTNAME, then CUSTNAME, then
      // COMPANY.
      return new[] { 
        cust.Field<String>("FIRSTNAME") + " " + cust.Field<String>("LASTNAME"),
        cust.Field<String>("CONTACTNAME"),
        cust.Field<String>("CUSTNAME"),
        cust.Field<String>("COMPANY")
      }.FirstOrDefault(name => !String.IsNullOrWhiteSpace(name));
    }

    public static bool IsActiveCustomer(DataRow cust) {
      // Active requires an explicit Y, while a null OKTOCONTACT or any value other than N counts
      // as allowed. This matches the WHERE clause in GetNapaTracsCustomerCount.
      bool active = cust.Field<String>("CUSTACTIVE") == "Y";
      bool okToContact = cust.Field<String>("OKTOCONTACT") != "N";
      return active && okToContact;
    }

    public static Dictionary<string, Provider> GetProviders(IEnumerable<string> providerIDs) {
      var providers = GetNapaTracsProviders().AsEnumerable();
      // Keys are raw EMPCODE values, so two employees with the same code would make ToDictionary
      // throw.
      return providers.ToDictionary(provider => provider.Field<string>("EMPCODE"),
                                    provider => new Provider {
                                      id = provider.Field<string>("EMPCODE"),
                                      name = provider.Field<string>("NAME")
                                    });
    }

    public static Func<DataTable> GetNapaTracsProviders = () => {
        return NapaTracsConnection.ExecuteQuery(@"SELECT EMPCODE, NAME FROM EMPLOYEE");
    };

    public static Transaction TransactionFromNapaTracsRepairOrder(DataRow transaction, Customer customer, Provider provider) {
      // The completion time is taken as local, converted to UTC and used as the transaction
      // timestamp.
      string lastUpdated = transaction.FieldAsDateTime("COMPLETEDATE", DateTimeKind.Local).FromZoneTimeToUniversalTime().ToString("o");
      return new Transaction {
        id = transaction.Field<String>("ROID"),
        timestamp = lastUpdated,
        customer = customer,
        provider = provider,
        locationID = null,
        appointment = null
      };
    }

    public static int GetNapaTracsCustomerCount() {
      DataTable customerCountResult = NapaTracsConnection.ExecuteQuery(@"SELECT COUNT(*) AS CUST_COUNT FROM CUSTOMER WHERE CUSTACTIVE = 'Y' AND (OKTOCONTACT IS NULL OR OKTOCONTACT != 'N')");
      // The value is read as a string because ExecuteQuery builds its columns without a declared
      // type, and DataColumn defaults to String. If the result has no rows, FirstOrDefault returns
      // null.
      return Convert.ToInt32((customerCountResult.AsEnumerable().FirstOrDefault()).Field<String>("CUST_COUNT"));
    }

    public static int GetNapaTracsRecentTransactionCount(DateTime since) {
      DataTable transactionCountResult = NapaTracsConnection.ExecuteQuery(@"SELECT COUNT(*) AS TRANS_COUNT 
                                                          FROM ROH
                                                          WHERE COMPLETEYN >= 'Y' AND ROSTATUS = 'Invoice'
                                                            AND COMPLETEDATE >= @arg1", since);
      return Convert.ToInt32((transactionCountResult.AsEnumerable().FirstOrDefault()).Field<String>("TRANS_COUNT"));
    }
  }
}
