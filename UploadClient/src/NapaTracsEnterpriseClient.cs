/*
 * Reads invoiced work orders, customers and phones from a NAPA TRACS Enterprise database through
 * NapaTracsEnterpriseConnection and turns them into Transaction objects for upload. Main attaches
 * setup, status and upload handlers to an UploadClient. The hourly upload opens the connection,
 * works out the time window and the permitted shop IDs, and queries work orders. It then fetches
 * only the customers and phones those orders reference. Customers that are not both active and OK
 * to email are dropped, along with their work orders. The query functions are public static
 * delegate fields, so they can be reassigned, and each needs Connect to have run.
 */
using System;
using System.Data.Odbc;
using System.Data;
using System.Linq;
using System.Collections.Generic;

namespace Valdavik
{
    public static class NapaTracsEnterpriseClient
    {
        /// <summary>
        /// Returns every shop row, with ShopId, ShopName and CityState read as text.
        /// </summary>
        public static Func<DataTable> GetShops = () =>
        {
            string queryText = "SELECT ShopId, ShopName, CityState FROM Shops";
            OdbcCommand shopsCommand = NapaTracsEnterpriseConnection.ConstructCommand(queryText);
            return NapaTracsEnterpriseConnection.ExecuteQuery(shopsCommand);
        };

        public static Func<DateTime, DateTime, string, DataTable> GetNapaTracsEnterpriseInvoicedWorkOrders = (fromTimestamp, toTimestamp, shopIds) =>
        {
            // The shop list is written into the SQL as quoted literals rather than bound. For
            // example, shopIds "S1,S2" becomes IN ('S1','S2'), while a null or empty string
            // becomes IN ('') and matches no rows.
            var queryText = @"SELECT   wo.WoNumber, wo.Status, wo.InvoicedOn, 
	                       wo.CustomerId,
	                       wo.ServiceWriterId, e.EmployeeName AS ServiceWriterName,
                           wo.AppointmentId	  
                      FROM WorkOrders wo
                      LEFT JOIN Employees e
		                    ON wo.ServiceWriterId = e.EmployeeId
                      WHERE wo.Status = 'Invoice' 
                      AND wo.InvoicedOn >= ?
                      AND wo.InvoicedOn <= ?
                      AND wo.ShopId IN (" + ToSqlList((shopIds ?? "").Split(',')) + ")";
            OdbcCommand command = NapaTracsEnterpriseConnection.ConstructCommand(queryText);
            // ODBC binds parameters by position, so fromDate fills the first ? and toDate the
            // second; the names themselves are not used for binding.
            command.Parameters.Add("fromDate", OdbcType.DateTime).Value = fromTimestamp;
            command.Parameters.Add("toDate", OdbcType.DateTime).Value = toTimestamp;
            return NapaTracsEnterpriseConnection.ExecuteQuery(command);
        };

        public static Func<IEnumerable<string>, DataTable> GetNapaTracsEnterpriseCustomers = (customerIDs) =>
        {
            // An empty ID list returns an empty table without querying, which avoids building an
            // IN clause with nothing in it.
            if (customerIDs.Count() > 0)
            {
                var customerIdList = ToSqlList(customerIDs);
                var queryText = @"SELECT CustomerId, IsCustomerActive, AddedDate,
                         FirstName, LastName, CustomerName, CompanyName,
                         PrimaryEmail, IsCustomerOKToEmail  
                    FROM Customers 
                    WHERE CustomerId IN (" + customerIdList + ")";
                // The command has no connection yet; ExecuteQuery attaches the shared one.
                OdbcCommand command = new OdbcCommand(queryText);
                return NapaTracsEnterpriseConnection.ExecuteQuery(command);
            }
            else
            {
                return new DataTable();

            }
        };

        /// <summary>
        /// Same shape as the customer query, returning every phone row for the given IDs, so one
        /// customer may have several rows.
        /// </summary>
        public static Func<IEnumerable<string>, DataTable> GetNapaTracsEnterpriseCustomerPhones = (customerIDs) =>
        {
            if (customerIDs.Count() > 0)
            {
                var customerIdList = ToSqlList(customerIDs);
                var queryText = @"SELECT  CustomerId, PhoneNumber, PhoneDescription, IsPrimaryPhone
                    FROM  Phones
                    WHERE CustomerId IN (" + customerIdList + ")";
                OdbcCommand command = new OdbcCommand(queryText);
                return NapaTracsEnterpriseConnection.ExecuteQuery(command);
            }
            else
            {
                return new DataTable();
            }
        };

        // quote each value as an escaped SQL string literal
        private static string ToSqlList(IEnumerable<string> values)
        {
            // Quotes inside a value are doubled, so O'Neil becomes 'O''Neil', and a null value
            // becomes ''. Values are joined with commas and no spaces.
            return string.Join(",", values.Select(value => "'" + (value ?? "").Replace("'", "''") + "'"));
        }

        public static Options GetOptions()
        {
            // The nested initializer source = { ... } sets name on the source object that Options
            // already holds rather than creating a new one. Options must therefore construct
            // source itself.
            return new Options
            {
                source = {
					name = "napaTracsEnterprise"
				}
            };
        }

        public const int CHANGED_SINCE_HOUR_OFFSET = 168; // 7 days * 24 hours

        public static int Main(String[] args)
        {
            // The product version read from TRACS.exe goes into the user agent. It is "(Not
            // Detected)" when the executable is absent.
            HttpConnection.SetUserAgentCms("Napa Tracs Enterprise", NapaTracsEnterpriseLoader.Version);
            UploadClient client = new UploadClient();
            client.options = GetOptions();

            // Handlers are attached before RunCommand, whose return value becomes the process exit
            // code through the loader's Main.
            client.ManagementSystemSetup += Setup;
            client.DisplayStatus += DisplayStatus;
            client.InitialUpload += InitialUpload;
            client.HourlyUpload += HourlyUpload;
            client.DailyUpload += DailyUpload;

            return client.RunCommand(args);
        }

        private static void Setup(object sender, EventArgs e)
        {
            // no need for any configuration for step as the
            // install process populates the current settings
        }

        private static void DisplayStatus(object sender, EventArgs e)
        {
            try
            {
                // The finally block closes the connection even when a count query throws.
                NapaTracsEnterpriseConnection.Connect();
                Console.WriteLine("");
                int customerCount = GetNapaTracsEnterpriseCustomerCount();
                Console.WriteLine("Active customers:                     " + customerCount);
                // For a run at noon, the window starts at noon thirty days earlier. Only invoiced
                // work orders are counted, with no shop filter and no upper bound.
                int transactionCount = GetNapaTracsEnterpriseRecentTransactionCount(DateTime.Now.AddDays(-30));
                Console.WriteLine("Completed transactions last 30 days:  " + transactionCount);
            }
            finally
            {
                NapaTracsEnterpriseConnection.Disconnect();
            }
        }

        private static void InitialUpload(object sender, UploadEventArgs args)
        {
            // Setting Since to now makes the hourly path cover exactly the last
            // CHANGED_SINCE_HOUR_OFFSET hours. The two DateTime.Now reads are separate, so they
            // can differ by a few ticks.
            args.Now = DateTime.Now;
            args.Since = DateTime.Now;
            HourlyUpload(sender, args);
        }

        private static void HourlyUpload(object sender, UploadEventArgs args)
        {
            UploadClient client = (UploadClient)sender;
            try
            {
                NapaTracsEnterpriseConnection.Connect();

                DateTime toTimestamp = args.Now;
                // With Since at 09:00, the window starts at 09:00 seven days earlier and ends at
                // Now, so each run reads a full week of invoices again.
                DateTime fromTimestamp = args.Since.AddHours(-CHANGED_SINCE_HOUR_OFFSET);
                Logger.Log("Uploading all changes between {0} and {1}", fromTimestamp, toTimestamp);

                var shopIds = GetRegistryShopIds();
                // Throws when no shop can be chosen, which skips the upload; the finally block
                // still disconnects.
                var validShopIds = GetValidShopIds(shopIds);

                // Joined with commas and no spaces to match the Split in the work order query.
                var shopIdsString = String.Join(",", validShopIds);

                var recentTransactions = GetRecentTransactions(fromTimestamp, toTimestamp, shopIdsString);
                client.Upload(toTimestamp, recentTransactions);
            }
            finally
            {
                NapaTracsEnterpriseConnection.Disconnect();
            }
        }

        /// <summary>
        /// The rules apply in order. Exactly one shop in the database is used whatever the registry
        /// says, and no shops throws. Several shops with no registry value throws with a list of
        /// all shops. Otherwise the registry IDs found in the database are returned in registry
        /// order without duplicates, and none matching throws. For example, registry S2,S9,S2
        /// against database S1,S2 returns just S2.
        /// </summary>
        public static List<string> GetValidShopIds(List<string> registryShopIds)
        {
            DataTable shops = GetShops();
            if (shops.Rows.Count == 1)
            {
                // single shop is always the correct one
                return new List<string> { shops.Rows[0].Field<string>("ShopId") };
            }

            if (shops.Rows.Count == 0)
            {
                throw new Exception("No shops detected.");
            }

            // multiple shops, must find ID
            if (registryShopIds == null)
            {
                // Each line already ends in \n and the lines are joined with another \n, so the
                // shops are listed with a blank line between them.
                var shopList = shops.AsEnumerable().Select(row => string.Format("  {0} - {1} - {2}\n", row.Field<string>("ShopId"), row.Field<string>("ShopName"), row.Field<string>("CityState")));
                var shopNames = string.Join("\n", shopList);
                throw new Exception("Multiple shops found in the DB, but no shops are specified in the registry.\n" +
                    string.Format("Please add the \"{0}\" registry key with the selected shops.\n", NapaTracsEnterpriseLoader.USERSETTING_SHOP_IDS) +
                    "Shops in the DB include: \n" + shopNames);
            }

            var foundShops = shops.AsEnumerable().Select(row => row.Field<string>("ShopId")).ToList();
            // Intersect compares exactly, so registry IDs must match database IDs character for
            // character, case included. Spaces around commas are already trimmed by
            // GetRegistryShopIds.
            var intersectIds = registryShopIds.Intersect(foundShops).ToList();

            if (intersectIds.Count > 0) 
            {
                return intersectIds;
            }
            
            throw new Exception("Shop IDs in registry to do not match shop IDs in the DB.\n");
        }

        /// <summary>
        /// Reads a comma-separated list from the active location's registry key. Null means the
        /// value is absent, which GetValidShopIds treats differently from a list that matches
        /// nothing. For example, " S1, S2" gives S1 and S2, while an empty string gives one empty
        /// ID.
        /// </summary>
        private static List<string> GetRegistryShopIds() {
            var shopIdsString = RegistryKeyUtil.GetRegistryValue(ClientState.GetActiveState().LocationRegistryKeyName, NapaTracsEnterpriseLoader.USERSETTING_SHOP_IDS);
            if (shopIdsString == null) 
            {
                return null;
            }

            var shopIds = shopIdsString.Split(',').Select(id => id.Trim()).ToList();
            return shopIds;
        }

        private static void DailyUpload(object sender, UploadEventArgs args)
        {
            UploadClient client = (UploadClient)sender;
        }

        public static Transaction[] GetRecentTransactions(DateTime since, DateTime now, string shopIds)
        {
            // since and now are the window bounds from HourlyUpload, and shopIds is the
            // comma-joined list of valid shops.
            var workOrders = GetNapaTracsEnterpriseInvoicedWorkOrders(since, now, shopIds).AsEnumerable();
            return PopulateTransactions(workOrders);
        }

        public static Transaction[] PopulateTransactions(IEnumerable<DataRow> workOrders) {
            // Distinct makes each customer queried once even when they have several work orders.
            var customerIDs = workOrders.Select(row => row.Field<string>("CustomerId")).Distinct().ToList();
            var customers = GetCustomersForTransaction(customerIDs);
            // A work order whose customer is absent from the dictionary is dropped rather than
            // uploaded. That happens when the customer is inactive, not OK to email, or missing
            // from the Customers table.
            var transactions = workOrders.Where(workOrder => customers.ContainsKey(workOrder.Field<string>("CustomerId")))
                                        .Select(workOrder =>
                                        {
                                            var serviceWriterId = workOrder.Field<string>("ServiceWriterId");
                                            var serviceWriterName = workOrder.Field<string>("ServiceWriterName");
                                            // A provider is attached only when both the service
                                            // writer ID and the joined employee name are present.
                                            // An unmatched LEFT JOIN leaves the name null, so no
                                            // provider is set.
                                            var provider = string.IsNullOrWhiteSpace(serviceWriterId) || string.IsNullOrWhiteSpace(serviceWriterName)
                                                       ? null
                                                       : new Provider
                                                         {
                                                             id = serviceWriterId,
                                                             name = serviceWriterName,
                                                         };
                                            var customer = customers[workOrder.Field<string>("CustomerId")]; //important for potential null reference if customer is inactive
                                            return TransactionFromNapaTracsEnterpriseWorkOrder(workOrder, customer, provider);
                                        });

            // ToArray runs the deferred Where and Select once, here, after both customer lookups
            // are finished.
            return transactions.ToArray();
        }

        /// <summary>
        /// Runs two queries, one for customers and one for phones, each with the whole ID list. The
        /// result is keyed by CustomerId exactly as returned, which matches the work order values.
        /// Each entry carries its chosen phone or null.
        /// </summary>
        public static Dictionary<string, Customer> GetCustomersForTransaction(IEnumerable<string> customerIDs)
        {
            var customers = GetNapaTracsEnterpriseCustomers(customerIDs);
            var customersToPhones = GetPhonesForCustomers(customerIDs);
            return customers.AsEnumerable()
                     .Where(IsActiveCustomer)
                     .ToDictionary(customer => customer.Field<string>("CustomerId"),
                                   customer =>
                                   {
                                       var customerId = customer.Field<string>("CustomerId");
                                       string phone = null;
                                       // TryGetValue leaves phone null for a customer with no
                                       // phone rows.
                                       customersToPhones.TryGetValue(customerId, out phone);
                                       return CustomerFromNapaTracsEnterpriseCustomer(customer, phone);
                                   });
        }

        public static Transaction TransactionFromNapaTracsEnterpriseWorkOrder(DataRow transaction, Customer customer, Provider provider)
        {
            // InvoicedOn is read with local kind and passed through FromZoneTimeToUniversalTime,
            // then formatted with the round-trip "o" specifier.
            var timestamp = transaction.FieldAsDateTime("InvoicedOn", DateTimeKind.Local).FromZoneTimeToUniversalTime().ToString("o");
            return new Transaction
            {
                id = transaction.Field<string>("WoNumber"),
                timestamp = timestamp,
                customer = customer,
                provider = provider,
                locationID = null,
                appointment = null
            };
        }

        public static bool IsActiveCustomer(DataRow cust)
        {
            // Values come through ExecuteQuery as text, so a boolean reads as "True". Both flags
            // must be exactly that, and a null flag counts as false.
            bool isActiveCustomer = cust.Field<string>("IsCustomerActive") == "True";
            bool isCustomerOkToEmail = cust.Field<string>("IsCustomerOKToEmail") == "True";
            return isActiveCustomer && isCustomerOkToEmail;
        }

        public static Customer CustomerFromNapaTracsEnterpriseCustomer(DataRow customer, string phone)
        {
            // AddedDate gets the same time handling as the work order InvoicedOn timestamp.
            var timestamp = customer.FieldAsDateTime("AddedDate", DateTimeKind.Local).FromZoneTimeToUniversalTime().ToString("o");

            return new Customer
            {
                id = customer.Field<string>("CustomerId").Trim(),
                given = customer.Field<string>("FirstName"),
                surname = customer.Field<string>("LastName"),
                name = NameFromNapaTracsEnterpriseCustomer(customer),
                preferred = null,
                email = customer.Field<string>("PrimaryEmail"),
                phone = phone,
                since = timestamp
            };
        }

        public static Dictionary<string, string> GetPhonesForCustomers(IEnumerable<string> customerIDs)
        {
            var phones = GetNapaTracsEnterpriseCustomerPhones(customerIDs);

            // ToLookup groups every phone row by customer so each group can be reduced to one
            // number.
            var customerToPhones = phones.AsEnumerable().ToLookup(row => row.Field<string>("CustomerId"));
            var customersToPhones = customerToPhones.ToDictionary(phoneGrouping => phoneGrouping.Key,
                                                                  phoneGrouping =>
                                                                  {
                                                                      return GetPhoneFromNapaTracsEnterprisePhones(phoneGrouping);
                                                                  });
            return customersToPhones;
        }

        public static string GetPhoneFromNapaTracsEnterprisePhones(IEnumerable<DataRow> phones)
        {
            // The projection is lazy, so each FirstOrDefault below walks the rows again.
            // IsPrimaryPhone is text and is compared with "True".
            var phoneItems = phones.Select(row => new
            {
                Phone = row.Field<string>("PhoneNumber"),
                Description = row.Field<string>("PhoneDescription"),
                IsPrimaryPhone = row.Field<string>("IsPrimaryPhone")
            });

            // try to find primary phone of type cell first
            var phone = phoneItems.FirstOrDefault(pi => (pi.Description != null && pi.Description.Contains("Cell")) && pi.IsPrimaryPhone == "True")?.Phone
                        // if this is null, find a phone described exactly as cell
                        ?? phoneItems.FirstOrDefault(pi => pi.Description == "Cell")?.Phone
                        // if this is null, find any phone of type cell
                        ?? phoneItems.FirstOrDefault(pi => pi.Description != null && pi.Description.Contains("Cell"))?.Phone
                        // if this is null, return the primary, non-cell number
                        ?? phoneItems.FirstOrDefault(pi => pi.IsPrimaryPhone == "True")?.Phone;
            // A primary Home row plus a non-primary "Cell Phone" row fails the first two tiers and
            // returns the Cell Phone number. Contains is case sensitive, so "cell" is not treated
            // as a cell phone. A blank number chosen by an earlier tier does not fall through to
            // later tiers; it yields null here.
            if (!string.IsNullOrWhiteSpace(phone))
            {
                return phone;
            }

            // no valid phone numbers were found, so we will just give back null
            return null;
        }

        public static string NameFromNapaTracsEnterpriseCustomer(DataRow customer)
        {
            // Concatenating a null part gives an empty string, so a missing first name still gives
            // "Smith" after Trim. If both parts are missing, the result "" is skipped for
            // CustomerName, then CompanyName, and null is returned if all are blank.
            return new[]
            {
                (customer.Field<string>("FirstName") + " " + customer.Field<string>("LastName")).Trim(),
                customer.Field<string>("CustomerName"),
                customer.Field<string>("CompanyName"),
            }.FirstOrDefault(name => !string.IsNullOrWhiteSpace(name));
        }

        public static int GetNapaTracsEnterpriseCustomerCount()
        {
            string queryText = @"SELECT COUNT(*) AS CustomerCount 
                    FROM Customers 
                    WHERE IsCustomerActive = '1' AND IsCustomerOKToEmail = '1'";
            OdbcCommand command = new OdbcCommand(queryText);
            DataTable result = NapaTracsEnterpriseConnection.ExecuteQuery(command);

            // COUNT returns one row, so FirstOrDefault finds it. The value is stored as text, and
            // Convert.ToInt32 parses it.
            return Convert.ToInt32(result.AsEnumerable().FirstOrDefault().Field<string>("CustomerCount"));
        }

        public static int GetNapaTracsEnterpriseRecentTransactionCount(DateTime since)
        {
            string queryText = @"SELECT COUNT(*) AS TransactionCount 
                                                          FROM WorkOrders
                                                          WHERE Status = 'Invoice'
                                                            AND InvoicedOn >= ?";
            OdbcCommand command = new OdbcCommand(queryText);
            // The single ? is bound to since.
            command.Parameters.Add("since", OdbcType.DateTime).Value = since;
            DataTable result = NapaTracsEnterpriseConnection.ExecuteQuery(command);
            return Convert.ToInt32(result.AsEnumerable().FirstOrDefault().Field<string>("TransactionCount"));
        }
    }
}
