/*
 * Reads repair orders, customers, vehicles, appointments and service writers from an R.O. Writer
 * database over ODBC and turns them into the upload client's Transaction, Customer, Vehicle and
 * Appointment objects. Main attaches static handlers to the UploadClient's events. The initial and
 * hourly handlers share one path: it connects, reads each enabled data set and sends everything in
 * a single Upload call. The daily handler sends only locations. Customers and vehicles are read in
 * batches of at most 100 rows from a string cursor that is returned with each batch, so successive
 * runs move forward through those tables. Their queries branch on whether the connection is SQL
 * Server: there the database sorts and limits the rows, and otherwise the code sorts and trims
 * them in memory; timestamps on uploaded objects are read as local time and sent as round-trip UTC
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Linq;

namespace Valdavik
{
    public static class ROWriterClient
    {
        /// <summary>
        /// A vehicle is uploaded only if at least one mileage reading falls within this many years
        /// of now, and the same span is the fallback start of the vehicle cursor.
        /// </summary>
        public const int VEHICLE_HISTORY_YEARS_BACK= 2;
        /// <summary>
        /// Batch size for one customer read, applied as TOP on SQL Server and as Take in memory
        /// otherwise.
        /// </summary>
        public const int MAX_CUSTOMERS_PER_UPLOAD = 100;
        /// <summary>
        /// Batch size for one vehicle read; a batch of exactly this size that yields no usable
        /// vehicle makes GetVehicles read the next batch.
        /// </summary>
        public const int MAX_VEHICLES_PER_UPLOAD = 100;

        /// <summary>
        /// Days subtracted from the event's Since before repair orders are queried, so consecutive
        /// hourly windows overlap and reread the same closed orders. For example, Since at 10:00 on
        /// the 15th gives a query start of 10:00 on the 8th.
        /// </summary>
        public static int SinceOffset { get; set; } = DEFAULT_SINCE_OFFSET;
        public const int DEFAULT_SINCE_OFFSET = 7;

        /// <summary>
        /// Sets the user agent, builds a client with this system's options and attaches all five
        /// handlers before RunCommand, which acts on args; its result becomes the process exit
        /// code.
        /// </summary>
        public static int Main(string[] args)
        {
            HttpConnection.SetUserAgentCms("R.O. Writer", ROWriterLoader.Version);
            var client = new UploadClient()
            {
                options = GetOptions()
            };
            client.ManagementSystemSetup += Setup;
            client.DisplayStatus += DisplayStatus;
            client.InitialUpload += InitialUpload;
            client.HourlyUpload += HourlyUpload;
            client.DailyUpload += DailyUpload;
            return client.RunCommand(args);
        }

        /// <summary>
        /// The SQL Server branches in the query helpers below all call this, so query text and
        /// in-memory trimming follow the connection's kind.
        /// </summary>
        public static bool IsSQLVersion() {
            return ROWriterConnection.IsSQLServerConnection;
        }

        public static Options GetOptions()
        {
            var options = new Options();
            // Only the source name is set here; every other option keeps the defaults of Options.
            options.source.name = "roWriter";
            return options;
        }

        private static void Setup(object sender, EventArgs e)
        {
            var client = (UploadClient)sender;
            // Nothing to do here.
        }

        /// <summary>
        /// Connects first because both count queries run through ROWriterConnection, then prints
        /// the customer count and the all-time count of completed repair orders.
        /// </summary>
        private static void DisplayStatus(object sender, EventArgs e)
        {
            // Connect to ROWriter db
            ROWriterConnection.Connect();

            Console.WriteLine();

            var numCust = GetROWriterCustomerCount();
            Console.WriteLine("Existing customers:               " + numCust);
            var numTransactions = GetROWriterTransactionCount();
            Console.WriteLine("Completed transactions all time:  " + numTransactions);
        }

        /// <summary>
        /// Asynchronous Customer upload provided by the UploadClient.
        /// </summary>
        /// <param name="sender">UploadClient object.</param>
        /// <param name="args">UploadEventArgs with null Since and ResetState set to true.</param>
        private static void InitialUpload(object sender, UploadEventArgs args)
        {
            // Both ends of the window are set to now, so after HourlyUpload subtracts SinceOffset
            // the first upload covers the last SinceOffset days of closed repair orders; the
            // customer and vehicle cursors in args pass through unchanged.
            args.Now = DateTime.Now;
            args.Since = DateTime.Now;

            HourlyUpload(sender, args);
        }

        /// <summary>
        /// Asynchronous Customer upload provided by the UploadClient.
        /// </summary>
        /// <param name="sender">UploadClient object.</param>
        /// <param name="args">UploadEventArgs with Since set to desired since datetime.</param>
        private static void HourlyUpload(object sender, UploadEventArgs args)
        {
            var client = (UploadClient)sender;
            // The connection must be open before any of the queries below run.
            ROWriterConnection.Connect();

            // Use DateTime.Kind == Local
            var now = args.Now;
            // With the default offset of 7, a Since of 09:00 today becomes 09:00 seven days ago,
            // while the end stays at args.Now.
            var since = args.Since.AddDays(-SinceOffset); // Deal with off by one errors

            Logger.Log("Uploading all changes between {0} and {1}", since, now);

            // Customers and vehicles ignore the time window and read from their own cursors; when
            // a data set is disabled, its cursor and payload stay null in the Upload call.
            string customerSince = null;
            Customers customers = null;
            if (ClientState.GetActiveState().IsCustomersEnabled)
            {
                var customerResponse = GetCustomers(args.CustomerSince);
                customerSince = customerResponse.LastUpdate;
                customers = customerResponse.Customers;
            }

            string vehicleSince = null;
            Vehicle[] vehicles = null;
            if (ClientState.GetActiveState().IsVehiclesEnabled)
            {
                var vehicleResponse = GetVehicles(args.VehicleSince);
                vehicleSince = vehicleResponse.LastUpdate;
                vehicles = vehicleResponse.Vehicles;
            }

            Appointments appointments = null;
            if (ClientState.GetActiveState().IsAppointmentsEnabled)
            {
                // Appointments depend only on now and look 30 days ahead from the start of today.
                appointments = GetScheduledAppointments(now);
            }

            // Transactions are read on every run whatever the enabled flags say; the sixth and
            // seventh arguments are null here, and DailyUpload fills the sixth with locations.
            client.Upload(now, GetRecentTransactions(since, now), appointments, customerSince, customers, null, null, vehicleSince, vehicles);
        }

        private static void DailyUpload(object sender, UploadEventArgs args)
        {
            var client = (UploadClient)sender;
            ROWriterConnection.Connect();
            var now = args.Now;

            // GetLocations returns an empty array, so the daily upload carries an empty location
            // list and nothing else.
            var locations = GetLocations();
            client.Upload(now, null, null, null, null, locations, null, null, null);
        }

        public static Transaction[] GetRecentTransactions(DateTime since, DateTime now)
        {
            // Rows become transactions only when their customer resolves in PopulateTransactions.
            var transactions = GetROWriterCompletedRepairOrders(since, now).AsEnumerable();
            return PopulateTransactions(transactions);
        }

        /// <summary>
        /// Both bounds are inclusive and only STATUS 'C' rows are returned. ODBC "?" markers are
        /// positional, so the order in which parameters are added binds them, not their names. As a
        /// delegate field, this query can be reassigned at runtime.
        /// </summary>
        public static Func<DateTime, DateTime, DataTable> GetROWriterCompletedRepairOrders = (fromTimestamp, toTimestamp) =>
        {
            var iCmd = ROWriterConnection.ConstructCommand(@"SELECT RO_NO, CLOSED, CUST_NO, WRITER, TOTAL, MILAGE, VEH_NO
                      FROM HRO 
                    WHERE CLOSED >= ? and CLOSED <= ?
                      AND STATUS = 'C'");
            iCmd.Parameters.Add("fromDate", OdbcType.DateTime).Value = fromTimestamp;
            iCmd.Parameters.Add("toDate", OdbcType.DateTime).Value = toTimestamp;
            return ROWriterConnection.ExecuteQuery(iCmd);
        };

        public static Func<IEnumerable<string>, DataTable> GetROWriterRepairOrdersByVehicleIDs = (vehicleIDs) =>
        {
            // One placeholder is built per ID, so three IDs give "IN (?,?,?)", and the parameters
            // are added in the same order. An empty list would produce "IN ()"; GetVehicles calls
            // this only when it has rows.
            var query = @"SELECT RO_NO, CLOSED, CUST_NO, WRITER, TOTAL, MILAGE, VEH_NO
                              FROM HRO 
                            WHERE STATUS = 'C'
                              AND VEH_NO IN (" + String.Join(",", vehicleIDs.Select(str => "?").ToArray()) + ")";
            var iCmd = ROWriterConnection.ConstructCommand(query);
            vehicleIDs.ToList().ForEach(id => iCmd.Parameters.Add("param" + id, OdbcType.Char).Value = id);

            return ROWriterConnection.ExecuteQuery(iCmd);
        };

        public static ILookup<string, Mileage> GetMileageByIDs(IEnumerable<string> vehicleIDs)
        {
            // Groups every completed repair order for the given vehicles, of any age, by VEH_NO.
            // Indexing an ILookup with an absent key returns an empty sequence rather than
            // throwing.
            return GetROWriterRepairOrdersByVehicleIDs(vehicleIDs).AsEnumerable().ToLookup
            (
                ro => ro.Field<string>("VEH_NO"),
                MileageFromROWriterRepairOrder
            );
        }

        public static Mileage MileageFromROWriterRepairOrder(DataRow ro)
        {
            // CLOSED is read as local time and converted to a UTC round-trip string; MILAGE text
            // goes through ToIntDef with 0 as its argument, and zero readings are dropped later in
            // VehicleFromROWriterVehicle.
            return new Mileage()
            {
                timestamp = ro.FieldAsDateTime("CLOSED", DateTimeKind.Local).FromZoneTimeToUniversalTime().ToString("o"),
                mileage = ro.Field<string>("MILAGE").ToIntDef(0),
            };
        }

        public static Func<IEnumerable<string>, DataTable> GetROWriterCustomers = (custIDs) =>
        {
            // An empty ID list skips the database and returns a DataTable with no columns or rows,
            // which GetCustomersByIDs turns into an empty dictionary.
            if (custIDs.Count() > 0)
            {
                var query = @"SELECT CUST_NO, FNAME, LNAME, 
                                   EMAIL, EMAIL2, EMAIL3, FIRST_VISIT, 
                                   AC1, PHONE1, AC2, PHONE2, AC3, PHONE3, AC4, PHONE4, AC5, PHONE5, AC6, PHONE6, NEW_LETTER
                                 FROM Customer
                                 WHERE CUST_NO IN (" + String.Join(",", custIDs.Select(str => "?").ToArray()) + ")";
                var iCmd = ROWriterConnection.ConstructCommand(query);
                custIDs.ToList().ForEach(id => iCmd.Parameters.Add("param" + id, OdbcType.Char).Value = id);

                return ROWriterConnection.ExecuteQuery(iCmd);
            }
            else
            {
                return new DataTable();
            }
        };

        public static Transaction[] PopulateTransactions(IEnumerable<DataRow> transactions)
        {

            // Customer IDs are made distinct so each appears once in the IN list; GetProviders
            // builds its map from the whole Writer table.
            var custIDs = transactions.Select(row => row.Field<string>("CUST_NO")).Distinct().ToList();
            var customers = GetCustomersByIDs(custIDs);
            var provIDs = transactions.Select(trans => trans.Field<string>("WRITER"));
            var providers = GetProviders(provIDs);

            // A repair order whose customer is missing or failed IsValidCustomer is dropped. The
            // provider is null when WRITER is blank or not in the Writer table.
            return transactions
                .Where(transaction => customers.ContainsKey(transaction.Field<string>("CUST_NO")))
                .Select(transaction =>
                {
                    var providerID = transaction.Field<string>("WRITER");
                    var provider = (!String.IsNullOrWhiteSpace(providerID) && providers.ContainsKey(providerID)) ? providers[providerID] : null;
                    var customer = customers[transaction.Field<string>("CUST_NO")];

                    return TransactionFromROWriterRepairOrder(transaction, customer, provider);
                })
                .ToArray();
        }

        public static Transaction TransactionFromROWriterRepairOrder(DataRow transaction, Customer customer, Provider provider)
        {
            // RO_NO serves both as the transaction id and as the linked appointment's id;
            // AppointmentFromROWriterAppointment puts the same column in groupID.
            var timestamp = transaction.FieldAsDateTime("CLOSED", DateTimeKind.Local).FromZoneTimeToUniversalTime().ToString("o");
            return new Transaction()
            {
                id = transaction.Field<string>("RO_NO"),
                timestamp = timestamp,
                amount = FormatAmount(transaction.Field<string>("TOTAL")),
                customer = customer,
                provider = provider,
                locationID = null,
                appointment = new Appointment()
                {
                    id = transaction.Field<string>("RO_NO")
                }
            };
        }

        public static string FormatAmount(string amount)
        {
            // Blank text gives null. Otherwise Decimal.Parse uses the current culture and "N2"
            // rounds to two places, so "1234.5" becomes "1,234.50" under a culture that groups
            // with commas; non-numeric text throws FormatException.
            return (String.IsNullOrWhiteSpace(amount)) ? null : Decimal.Parse(amount).ToString("N2");
        }

        public static Func<string, DataTable> GetROWriterCustomersSince = since =>
        {
            // On SQL Server the text reads like "SELECT TOP(100) ... CAST(ROVERSION as bigint) As
            // LastUpdate FROM Customer WHERE CAST(ROVERSION as bigint) > 500 ORDER BY LastUpdate
            // ASC". Other databases get neither TOP nor ORDER BY and use Val(CUST_NO) as
            // LastUpdate.
            var query = @"SELECT " + GetCustomersTopCommand() + @" CUST_NO, FNAME, LNAME, 
                                EMAIL, EMAIL2, EMAIL3, FIRST_VISIT, 
                                AC1, PHONE1, AC2, PHONE2, AC3, PHONE3, AC4, PHONE4, AC5, PHONE5, AC6, PHONE6, NEW_LETTER, " + GetCustomersLastUpdateColumn() +
                         "FROM Customer " + GetCustomersSinceWhereClause(since) + GetCustomersOrderByCommand();
            return ROWriterConnection.ExecuteQuery(ROWriterConnection.ConstructCommand(query));
        };

        public static CustomersResponse GetCustomers(string since)
        {
            // After this step rows are in ascending LastUpdate order and capped at 100, so the
            // last row holds the highest value.
            var custTable = GetCustomerDataRows(GetROWriterCustomersSince(since));

            var response = new CustomersResponse()
            {
                LastUpdate = custTable.Count() > 0 ? custTable.Last().Field<string>("LastUpdate") : since,
                Customers = (custTable.Count() > 0) ? new Customers()
                {
                    active = custTable
                    .Where(cust => IsValidCustomer(cust))
                    .Select(cust => CustomerFromROWriterCustomer(cust))
                    .ToArray()
                } : null
            };

            return response;
        }

        public static IEnumerable<DataRow> GetCustomerDataRows(DataTable table)
        {
            // Without SQL Server the whole result is ordered numerically in memory, so 10, 9 and
            // 100 sort as 9, 10, 100, and then trimmed to 100 rows. The sequence is lazy, so each
            // Count, Last and Where in GetCustomers runs the sort again.
            if (IsSQLVersion())
                return table.AsEnumerable();
            else
                return table.AsEnumerable().OrderBy(row => Convert.ToInt64(row.Field<string>("LastUpdate"))).Take(MAX_CUSTOMERS_PER_UPLOAD);
        }

        public static string GetCustomersTopCommand() {
            if (IsSQLVersion())
                return @" TOP(" + MAX_CUSTOMERS_PER_UPLOAD + @") ";
            else
                return " ";
        }
        public static string GetCustomersOrderByCommand()
        {
            if (IsSQLVersion())
                return @" ORDER BY LastUpdate ASC ";
            else
                return " ";
        }

        public static string GetCustomersLastUpdateColumn() {
            if (IsSQLVersion())
                return @" CAST(ROVERSION as bigint) As LastUpdate ";
            else
                return @" Val(CUST_NO) As LastUpdate ";
        }

        public static string GetCustomersSinceWhereClause(string since)
        {
            // A blank or non-integer cursor gives no WHERE clause, so the read restarts from the
            // lowest LastUpdate. Only the parsed long is formatted into the text: " 42 " becomes
            // "> 42".
            if (String.IsNullOrWhiteSpace(since))
                return "";
            long sinceValue;
            if (!Int64.TryParse(since.Trim(), out sinceValue))
                return "";
            if (IsSQLVersion())
                return String.Format(@" WHERE CAST(ROVERSION as bigint) > {0} ", sinceValue);
            else
                return String.Format(@" WHERE Val(CUST_NO) > {0} ", sinceValue);
        }

        public static Dictionary<string, Customer> GetCustomersByIDs(IEnumerable<string> custIDs)
        {
            // Keeps the first row per CUST_NO so ToDictionary sees no duplicate key, and drops
            // rows with neither first nor last name, so callers treat those customers as absent.
            return GetROWriterCustomers(custIDs).AsEnumerable()
            .GroupBy(cust => cust.Field<string>("CUST_NO"))
            .Select(custGroup => custGroup.First())
            .Where(cust => IsValidCustomer(cust))
            .ToDictionary(cust => cust.Field<string>("CUST_NO"), CustomerFromROWriterCustomer);
        }

        public static bool IsDeletedCustomer(DataRow cust)
        {
            return false;
        }

        public static bool IsOptedInCustomer(DataRow cust)
        {
            // Any NEW_LETTER value other than "X", including null, counts as opted in.
            return cust.Field<string>("NEW_LETTER") != "X";
        }

        public static bool IsValidCustomer(DataRow cust)
        {
            var f = cust.Field<string>("FNAME");
            var l = cust.Field<string>("LNAME");
            // A customer is valid when at least one of FNAME or LNAME has non-whitespace text.
            return !(String.IsNullOrWhiteSpace(f) && String.IsNullOrWhiteSpace(l));
        }

        public static Customer CustomerUpdateFromCustRecord(DataRow cust)
        {
            // Same mapping as CustomerFromROWriterCustomer, with since cleared afterwards.
            var customer = CustomerFromROWriterCustomer(cust);
            customer.since = null;
            return customer;
        }

        public static Customer CustomerFromROWriterCustomer(DataRow cust)
        {
            // Only CUST_NO is trimmed and names are kept as stored; FIRST_VISIT is read as local
            // time and sent as a UTC round-trip string.
            return new Customer()
            {
                id = cust.Field<string>("CUST_NO").Trim(),
                given = cust.Field<string>("FNAME"),
                surname = cust.Field<string>("LNAME"),
                preferred = null,
                email = EmailFromROWriterCustomer(cust),
                phone = PhoneFromROWriterCustomer(cust),
                followUp = IsOptedInCustomer(cust),
                since = cust.FieldAsDateTime("FIRST_VISIT", DateTimeKind.Local).FromZoneTimeToUniversalTime().ToString("o"),
            };
        }

        public static string PhoneFromROWriterCustomer(DataRow cust)
        {
            // Each pair is reduced to its digits, so area code "(555)" with "123-4567" becomes
            // "5551234567".
            var phoneNums = new string[]
            {
                ConcatAreaCodeAndPhone(cust.Field<string>("AC1"), cust.Field<string>("PHONE1")),
                ConcatAreaCodeAndPhone(cust.Field<string>("AC2"), cust.Field<string>("PHONE2")),
                ConcatAreaCodeAndPhone(cust.Field<string>("AC3"), cust.Field<string>("PHONE3")),
                ConcatAreaCodeAndPhone(cust.Field<string>("AC4"), cust.Field<string>("PHONE4")),
                ConcatAreaCodeAndPhone(cust.Field<string>("AC5"), cust.Field<string>("PHONE5")),
                ConcatAreaCodeAndPhone(cust.Field<string>("AC6"), cust.Field<string>("PHONE6"))
            };
            // The first combination with exactly 10 digits wins; a number missing its area code
            // has 7 digits and is skipped. Null is returned when none qualifies.
            return phoneNums.FirstOrDefault(phoneNum => !String.IsNullOrWhiteSpace(phoneNum) && phoneNum.Length == 10);
        }

        public static string ConcatAreaCodeAndPhone(string areaCode, string phoneNum)
        {
            return GetNumbers(areaCode) + GetNumbers(phoneNum);
        }

        public static string GetNumbers(string input)
        {
            if (String.IsNullOrWhiteSpace(input))
                return "";
            else
                return new String(input.Where(c => Char.IsDigit(c)).ToArray());
        }

        public static string EmailFromROWriterCustomer(DataRow cust)
        {
            var emails = new string[]
            {
                cust.Field<string>("EMAIL"),
                cust.Field<string>("EMAIL2"),
                cust.Field<string>("EMAIL3")
            };
            // Returns the first non-blank of EMAIL, EMAIL2 and EMAIL3 with no format check, or
            // null when all are blank.
            return emails.FirstOrDefault(emailAddr => !String.IsNullOrWhiteSpace(emailAddr));
        }

        public static Func<DataTable> GetROWriterProviders = () =>
        {
            var query = @"SELECT WRITER, WRITER_NAM FROM Writer";
            return ROWriterConnection.ExecuteQuery(ROWriterConnection.ConstructCommand(query));
        };

        public static Func<DataTable> GetROWriterTechnicians = () =>
        {
            var query = @"SELECT TECH, TECH_NAME FROM Tech";
            return ROWriterConnection.ExecuteQuery(ROWriterConnection.ConstructCommand(query));
        };

        public static Dictionary<string, Provider> GetProviders(IEnumerable<string> providerIDs)
        {
            // Builds a map of every row in the Writer table keyed by WRITER; a repeated WRITER
            // value would make ToDictionary throw ArgumentException.
            return GetROWriterProviders().AsEnumerable().ToDictionary
            (
                provider => provider.Field<string>("WRITER"),
                provider => new Provider()
                {
                    id = provider.Field<string>("WRITER"),
                    name = provider.Field<string>("WRITER_NAM")
                }
            );
        }

        public static Dictionary<string, Provider> GetTechnicians(IEnumerable<string> providerIDs)
        {
            // Same as GetProviders but over the Tech table, keyed by TECH.
            return GetROWriterTechnicians().AsEnumerable().ToDictionary
            (
                provider => provider.Field<string>("TECH"),
                provider => new Provider()
                {
                    id = provider.Field<string>("TECH"),
                    name = provider.Field<string>("TECH_NAME")
                }
            );
        }

        public static Func<string, DataTable> GetROWriterVehiclesUpdatedSince = since =>
        {
            // A vehicle's LastUpdate is the latest CLOSED among its completed repair orders. Only
            // vehicles with an owner and such a close after the cursor date are selected, so a
            // vehicle never on a completed order is never read.
            var query = @"SELECT " + GetVehiclesTopCommand() + @" 
	                    v.CUST_NO, 
	                    v.VEH_NO, v.Year, m.[DESC] as Make, v.MODEL, v.VIN,
	                    v.MILESPERDAY, v.MILAGE, 
                        (SELECT MAX(r.CLOSED) FROM HRO r WHERE r.VEH_NO = v.VEH_NO AND r.STATUS = 'C') as LastUpdate
                    FROM Vehicle as v
                        LEFT JOIN MakeName as m on v.MAKE = m.MAKE
                    WHERE v.CUST_NO is not null 
                      AND (SELECT MAX(r.CLOSED) FROM HRO r WHERE r.VEH_NO = v.VEH_NO AND r.STATUS = 'C') > ? " + GetVehiclesOrderByCommand();
            var odCmd = ROWriterConnection.ConstructCommand(query);
            // The single "?" is bound to the cursor parsed as a date, or to two years ago.
            odCmd.Parameters.Add("sinceDate", OdbcType.DateTime).Value = GetSinceDateTime(since);
            return ROWriterConnection.ExecuteQuery(odCmd);
        };

        public static VehiclesResponse GetVehicles(string since)
        {
            var vehTable = GetVehicleDataRows(GetROWriterVehiclesUpdatedSince(since));
            var numVehicles = vehTable.Count();

            Dictionary<string, Customer> customers = null;
            ILookup<string, Mileage> mileageHistory = null;

            // The customer and mileage lookups are built only when rows exist, which keeps
            // GetROWriterRepairOrdersByVehicleIDs from receiving an empty ID list.
            if (vehTable.Count() > 0)
            {
                var custIDs = vehTable.Select(row => row.Field<string>("CUST_NO")).Distinct().ToList();
                customers = GetCustomersByIDs(custIDs);
                var vehicleIDs = vehTable.Select(row => row.Field<string>("VEH_NO")).Distinct().ToList();
                mileageHistory = GetMileageByIDs(vehicleIDs);
            }

            var response = new VehiclesResponse()
            {
                LastUpdate = vehTable.Count() > 0 ? vehTable.Last().Field<string>("LastUpdate") : since,
                Vehicles = vehTable.Count() > 0 ? vehTable
                    .Select(row => VehicleFromROWriterVehicle(row, customers.GetValue(row.Field<string>("CUST_NO"), null), mileageHistory[row.Field<string>("VEH_NO")]))
                    .Where(v => v != null && HasMileageSince(v.mileageHistory, DateTime.Now.AddYears(-VEHICLE_HISTORY_YEARS_BACK)))
                    .ToArray() : null
            };

            // This handles the case of cold starting this client for a system with a lot of old vehicles
            if (numVehicles >= MAX_VEHICLES_PER_UPLOAD && response.Vehicles.Length == 0)
                return GetVehicles(response.LastUpdate);
            return response;
        }

        public static IEnumerable<DataRow> GetVehicleDataRows(DataTable table)
        {
            // Without SQL Server the rows are ordered in memory by their LastUpdate date and
            // trimmed to 100.
            if (IsSQLVersion())
                return table.AsEnumerable();
            else
                return table.AsEnumerable().OrderBy(row => row.FieldAsDateTime("LastUpdate", DateTimeKind.Local)).Take(MAX_VEHICLES_PER_UPLOAD);
        }
        public static string GetVehiclesTopCommand()
        {
            if (IsSQLVersion())
                return @" TOP(" + MAX_VEHICLES_PER_UPLOAD + @") ";
            else
                return " ";
        }

        public static string GetVehiclesOrderByCommand()
        {
            if (IsSQLVersion())
                return @" ORDER BY LastUpdate ASC ";
            else
                return " ";
        }

        public static DateTime GetSinceDateTime(string since)
        {
            // TryParse overwrites this initial value, so a failed parse falls back to the explicit
            // return below. A null or empty cursor starts two years back, and a LastUpdate string
            // from a previous batch is parsed with the current culture.
            DateTime parseResult = DateTime.Now.AddYears(-VEHICLE_HISTORY_YEARS_BACK);
            if (!DateTime.TryParse(since, out parseResult))
                return DateTime.Now.AddYears(-VEHICLE_HISTORY_YEARS_BACK);
            return parseResult;
        }

        public static Vehicle VehicleFromROWriterVehicle(DataRow vehicle, Customer customer, IEnumerable<Mileage> mileageHistory)
        {
            // Returns null for a row that fails IsValidVehicle, has no customer or has no history,
            // and GetVehicles filters those nulls out.
            if (!IsValidVehicle(vehicle) || customer == null || mileageHistory == null) return null;

            return new Vehicle()
            {
                id = vehicle.Field<string>("VEH_NO").Trim(),
                year = vehicle.Field<string>("Year")?.Trim(),
                make = vehicle.Field<string>("Make")?.Trim(),
                model = vehicle.Field<string>("Model")?.Trim(),
                vin = vehicle.Field<string>("VIN")?.Trim(),
                customer = customer,
                mileageHistory = mileageHistory.Where(m => m.timestamp != null && m.mileage > 0).ToArray()
            };
        }

        public static bool HasMileageSince(IEnumerable<Mileage> mileageHistory, DateTime since)
        {
            // Parses the round-trip strings made by MileageFromROWriterRepairOrder and compares
            // them with since; a null or empty history gives false.
            return (mileageHistory != null && mileageHistory.Count(m => DateTime.Parse(m.timestamp) >= since) > 0);
        }

        public static bool IsValidVehicle(DataRow vehicle)
        {
            // A VIN alone is enough; otherwise year, make and model are all needed, so a row with
            // no VIN and a blank model is rejected.
            return (!String.IsNullOrWhiteSpace(vehicle.Field<string>("VIN")) || (
                !String.IsNullOrWhiteSpace(vehicle.Field<string>("Year")) &&
                !String.IsNullOrWhiteSpace(vehicle.Field<string>("Make")) &&
                !String.IsNullOrWhiteSpace(vehicle.Field<string>("Model"))
            ));
        }

        private static Appointments GetScheduledAppointments(DateTime now)
        {
            var start_date = now;
            var end_date = start_date.AddDays(30);
            // The query runs from the start of today to 30 days later, so today's later appointments
            // are in it. For example, at 14:00 on day D the query covers D 00:00 to D+30 14:00, and
            // the report covers D 00:00 to D+30 23:59:59.
            var allScheduledAppointments = GetROWriterSEAllAppointments(start_date.Date, end_date).AsEnumerable();
            // Both ends are widened to whole local days, from midnight of today to 23:59:59 of the
            // last day, and then converted to UTC.
            return new Appointments()
            {
                from = new DateTime(start_date.Year, start_date.Month, start_date.Day, 0, 0, 0).FromZoneTimeToUniversalTime().ToString("o"),
                to = new DateTime(end_date.Year, end_date.Month, end_date.Day, 23, 59, 59).FromZoneTimeToUniversalTime().ToString("o"),
                items = PopulateAppointments(allScheduledAppointments)
            };
        }

        public static Func<DateTime, DateTime, DataTable> GetROWriterSEAllAppointments = (fromTimestamp, toTimestamp) =>
        {
            // The parameters are positional. The query excludes status 'C' and rows missing a
            // date, time or customer.
            var iCmd = ROWriterConnection.ConstructCommand(@"SELECT a.ROWID, a.CUST_NO, a.RO_NO, a.Status, 
                        a.DATE, a.TIME, a.Technician
                    FROM Appoints a 
                    WHERE a.DATE >= ? and a.DATE <= ?
                        AND a.DATE is not null AND a.TIME is not null
                        AND a.Status <> 'C'
                        AND a.CUST_NO is not null");
            iCmd.Parameters.Add("fromDate", OdbcType.DateTime).Value = fromTimestamp;
            iCmd.Parameters.Add("toDate", OdbcType.DateTime).Value = toTimestamp;
            return ROWriterConnection.ExecuteQuery(iCmd);
        };

        public static Appointment[] PopulateAppointments(IEnumerable<DataRow> appointments)
        {
            // Works like PopulateTransactions, with the provider taken from the appointment's
            // technician; GetTechnicians maps the whole Tech table.
            var custIDs = appointments.Select(row => row.Field<string>("CUST_NO")).Distinct().ToList();
            var customers = GetCustomersByIDs(custIDs);
            var techNames = appointments.Select(trans => trans.Field<string>("TECHNICIAN")).Where(prov => !String.IsNullOrWhiteSpace(prov));
            var providers = GetTechnicians(techNames);

            // Appointments whose customer is missing or invalid are dropped, and the provider is
            // null when TECHNICIAN is blank or unknown.
            return appointments
                .Where(appointment => customers.ContainsKey(appointment.Field<string>("CUST_NO")))
                .Select(appointment =>
                {
                    var technician = appointment.Field<string>("TECHNICIAN");
                    var provider = (!String.IsNullOrWhiteSpace(technician) && providers.ContainsKey(technician)) ? providers[technician] : null;
                    var customer = customers[appointment.Field<string>("CUST_NO")];

                    return AppointmentFromROWriterAppointment(appointment, customer, provider);
                })
                .ToArray();
        }

        public static Appointment AppointmentFromROWriterAppointment(DataRow appointment, Customer customer, Provider provider)
        {
            // The trimmed ROWID is the id and RO_NO the groupID; providers holds the single
            // technician, or is null when there is none.
            return new Appointment()
            {
                id = appointment.Field<string>("ROWID").Trim(),
                timestamp = TimestampFromROWriterAppointmentDateTime(appointment),
                groupID = appointment.Field<string>("RO_NO"),
                customer = customer,
                providers = (provider != null) ? new List<Provider>() { provider }.ToArray() : null,
            };
        }

        public static string TimestampFromROWriterAppointmentDateTime(DataRow appointment)
        {
            var date = appointment.FieldAsDateTime("DATE", DateTimeKind.Local);
            var timeRaw = appointment.Field<string>("TIME");
            // TIME is read by position: a leading "A" means morning, characters 1–2 are hours and
            // characters 4–5 are minutes. "A09:30" gives 09:30, "P02:15" gives 2 % 12 + 12 = 14:15
            // and "P12:00" gives 0 + 12 = 12:00. Text shorter than six characters makes Substring
            // throw.
            int hours = (timeRaw.Substring(0, 1).ToUpper() == "A") ? timeRaw.Substring(1, 2).ToIntDef(0) : (timeRaw.Substring(1, 2).ToIntDef(0) % 12 + 12);
            int minutes = timeRaw.Substring(4, 2).ToIntDef(0);

            // Takes only the calendar day from DATE and sets seconds to zero before the conversion
            // to UTC.
            var dt = new DateTime(date.Year, date.Month, date.Day, hours, minutes, 0);
            return dt.FromZoneTimeToUniversalTime().ToString("o");
        }

        public static int GetROWriterCustomerCount()
        {
            // COUNT comes back as a single row whose value is read as a string and converted with
            // Convert.ToInt32.
            var numCustomersResult = ROWriterConnection.ExecuteQuery(ROWriterConnection.ConstructCommand("SELECT COUNT(*) AS CUST_COUNT FROM Customer"));
            var numCustomers = numCustomersResult.AsEnumerable().FirstOrDefault();
            return Convert.ToInt32(numCustomers.Field<string>("CUST_COUNT"));
        }
        public static int GetROWriterTransactionCount()
        {
            // Counts completed ('C') repair orders of any date.
            var numTransactionsResult = ROWriterConnection.ExecuteQuery(ROWriterConnection.ConstructCommand
            (
                @"SELECT COUNT(*) AS TRANS_COUNT 
                          FROM HRO
                          WHERE STATUS = 'C'"
            ));
            var numTransactions = numTransactionsResult.AsEnumerable().FirstOrDefault();
            return Convert.ToInt32(numTransactions.Field<string>("TRANS_COUNT"));
        }

        private static Location[] GetLocations()
        {
            // No locations are read, so the daily upload sends an empty array.
            return new Location[] { };
        }
    }
}
