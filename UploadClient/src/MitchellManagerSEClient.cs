/*
 * Connects a shop management database, read and written over ODBC through a static connection
 * helper, to an UploadClient that runs initial, hourly and daily upload commands. Main attaches
 * the setup, status and upload handlers to the client's events and then hands the arguments to
 * RunCommand; each upload handler opens the connection before it queries anything. Query delegates
 * return raw DataTables, and the Populate and From methods turn those rows into customers,
 * providers, transactions, appointments and vehicles. Customer and provider lookups are batched
 * into dictionaries so rows are joined in memory. Customers and vehicles are paged by a row
 * timestamp cast to bigint and handed back as LastUpdate, and the hourly run can write appointment
 * confirmations back to the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Models = Valdavik;

namespace Valdavik
{
    /// <summary>
    /// Every member is static, so the only shared state is the sinceOffset field plus the public
    /// Func fields, which any caller can reassign to change what every method that goes through
    /// them queries.
    /// </summary>
    public static class MitchellManagerSEClient
    {

    /// <summary>
    /// A vehicle is uploaded only when at least one of its mileage readings falls within this many
    /// years before the current local time; GetVehicles applies the cutoff through HasMileageSince.
    /// </summary>
    public const int VEHICLE_HISTORY_YEARS_BACK = 2;
    /// <summary>
    /// Spliced into the TOP clause of the changed-customers query, so one hourly run sends at most
    /// this many customer rows and the rest follow in later runs through the LastUpdate marker.
    /// </summary>
    public const int MAX_CUSTOMERS_PER_UPLOAD = 100;
    /// <summary>
    /// Caps the changed-vehicles query the same way and is also the page size GetVehicles checks
    /// before fetching the next page in the same run.
    /// </summary>
    public const int MAX_VEHICLES_PER_UPLOAD = 100;
    /// <summary>
    /// The confirmed-appointment fetch starts this many days before the hourly window's start,
    /// which is itself already SinceOffset days before args.Since.
    /// </summary>
    public const int APPTS_CONFIRMED_DAY_BACK = 2;
    /// <summary>
    /// The confirmed-appointment fetch ends this many days after now, so confirmations for upcoming
    /// bookings are written back ahead of time.
    /// </summary>
    public const int APPTS_CONFIRMED_DAYS_AHEAD = 14;
    // How many days to go back when syncing changes to transactions
    public const int DEFAULT_SINCE_OFFSET = 7;

    // Entry point
    public static int Main(string[] args)
    {

        // Reading Version connects to the database and queries the schema version, so building the
        // user agent needs a working connection before any command runs.
        HttpConnection.SetUserAgentCms("Mitchell Manager SE", Version);

        // The source name set in GetOptions is the same string ConfirmAppointments filters on, so
        // the two must change together or no confirmations are written back.
        var options = GetOptions();
        var client = new UploadClient { options = options };

        // Handlers are attached before RunCommand so that whichever event it raises already has
        // its handler in place.
        client.ManagementSystemSetup += Setup;
        client.DisplayStatus += DisplayStatus;
        client.InitialUpload += InitialUpload;
        client.HourlyUpload += HourlyUpload;
        client.DailyUpload += DailyUpload;
        // The int returned by RunCommand becomes the process exit code.
        return client.RunCommand(args);
    }

    public static Options GetOptions()
    {
        var options = new Options();
        options.source.name = "mitchellManager";
        return options;
    }

    /// <summary>
    /// Reads the repair-order date column name from the active location's registry key. The value
    /// is spliced straight into SQL as r.&lt;column&gt;, so the pattern only accepts a letter or
    /// underscore followed by letters, digits or underscores; for example DatePosted passes, while
    /// 1Date or Date Posted fall back to the default. The registry is read on every call, so query
    /// building and each transaction mapping all see the current setting.
    /// </summary>
    public static string GetMitchellManagerDateTrigger()
    {
        var dateTriggerPreference = RegistryKeyUtil.GetRegistryValue(ClientState.GetActiveState().LocationRegistryKeyName, MitchellManagerSELoader.USERSETTING_DATE_TRIGGER);
        if (string.IsNullOrWhiteSpace(dateTriggerPreference) || !Regex.IsMatch(dateTriggerPreference, "^[A-Za-z_][A-Za-z0-9_]*$"))
        {
            return MitchellManagerSELoader.USERSETTING_DATE_TRIGGER_DEFAULT;
        }
        return dateTriggerPreference;
    }

    static void Setup(object sender, EventArgs e)
    {
        var me = (UploadClient)sender;
    }

    static void DisplayStatus(object sender, EventArgs e)
    {
        Console.WriteLine();

        int existingCustomers = 0;
        Console.WriteLine("Existing customers:          " + existingCustomers);

        int transactionsAllTime = 0;
        Console.WriteLine("Transactions all time:      " + transactionsAllTime);

        int futureAppointments = 0;
        Console.WriteLine("Appointments next 6 months: " + futureAppointments);
    }

    /// <summary>
    /// Looks back 30 days from args.Now; it sends transactions and locations only, while
    /// appointments, customers and the customer marker go up as null.
    /// </summary>
    static void InitialUpload(object sender, UploadEventArgs args)
    {

        var client = (UploadClient)sender;

        MitchellManagerSEConnection.Connect();

        var pastDays = 30;
        var now = args.Now;
        var then = now.AddDays(-pastDays);


        Logger.Log("Performing initial upload, past {0} days", pastDays);

        client.Upload(now,
                    transactions: GetAllTransactions(then, now),
                    appointments: null,
                    lastCustomerUpdate: null,
                    customers: null,
                    locations: GetLocations());
    }

    // The number of days to query in the past to pull latest update data
    public static int SinceOffset
    {
        // Falls back to DEFAULT_SINCE_OFFSET until a value is set; because the backing field is
        // static, a value set once applies to every later HourlyUpload in the process.
        get
        {
            return sinceOffset ?? DEFAULT_SINCE_OFFSET;
        }
        set
        {
            sinceOffset = value;
        }
    }
    /// <summary>
    /// Null means unset; keeping the field nullable lets an explicit 0 differ from the default.
    /// </summary>
    static int? sinceOffset = null;

    /// <summary>
    /// Runs in a fixed order: customers, vehicles, confirmation write-back, scheduled appointments,
    /// then one Upload that carries everything. Each optional part is gated by a flag on the active
    /// ClientState. A disabled part is sent as null, and its since marker stays null as well.
    /// </summary>
    public static void HourlyUpload(object sender, UploadEventArgs args)
    {

        var client = (UploadClient)sender;

        MitchellManagerSEConnection.Connect();

        var now = args.Now;
        // Widens the window so recent transactions are sent again. For example, with the default
        // offset of 7, repair orders dated from 7 days before args.Since up to now are queried.
        var then = args.Since.AddDays(-SinceOffset);

        Logger.Log("Uploading all changes between {0} and {1}", then, now);

        string customerSince = null;
        Models.Customers customers = null;

        if (ClientState.GetActiveState().IsCustomersEnabled)
        {
            // args.CustomerSince is the marker from the previous run. The response's LastUpdate is
            // passed on to Upload so the next run resumes after the last customer row sent.
            var custResp = GetCustomers(args.CustomerSince);
            customerSince = custResp.LastUpdate;
            customers = custResp.Customers;
        }

        string vehiclesSince = null;
        Models.Vehicle[] vehicles = null;

        if (ClientState.GetActiveState().IsVehiclesEnabled)
        {
            var vehiResp = GetVehicles(args.VehicleSince);
            vehiclesSince = vehiResp.LastUpdate;
            vehicles = vehiResp.Vehicles;
        }

        if (ClientState.GetActiveState().IsConfirmationsEnabled)
        {
            Logger.Log("Appointment confirmation write-back enabled for this account. Attempting to confirm appointments...");
            // With the default constants the range runs from args.Since minus 9 days (7 from
            // SinceOffset plus 2) to now plus 14 days.
            ConfirmAppointments(client.GetConfirmedAppointments(then.AddDays(-MitchellManagerSEClient.APPTS_CONFIRMED_DAY_BACK), now.AddDays(MitchellManagerSEClient.APPTS_CONFIRMED_DAYS_AHEAD)));
        }

        Models.Appointments appointments = null;
        if (ClientState.GetActiveState().IsAppointmentsEnabled)
        {
            // Always covers the 30 days from now, regardless of args.Since.
            appointments = GetScheduledAppointments(now);
        }

        // Locations are null here; they are only sent by InitialUpload and DailyUpload.
        client.Upload(now,
                    transactions: GetRecentTransactions(then, now),
                    appointments: appointments,
                    lastCustomerUpdate: customerSince,
                    customers: customers,
                    locations: null,
                    lastVehicleUpdate: vehiclesSince,
                    vehicles: vehicles
                );
    }

    /// <summary>
    /// Sends only locations; every other payload and marker is null.
    /// </summary>
    static void DailyUpload(object sender, UploadEventArgs args)
    {

        var client = (UploadClient)sender;

        MitchellManagerSEConnection.Connect();

        // update all of our locations
        var now = args.Now;
        client.Upload(now,
                    transactions: null,
                    appointments: null,
                    lastCustomerUpdate: null,
                    customers: null,
                    locations: GetLocations()
                );
    }

    /// <summary>
    /// Opens the connection on every read; inside this class only Main reads it, to build the user
    /// agent.
    /// </summary>
    static string Version
    {
        get
        {
            MitchellManagerSEConnection.Connect();

            return GetVersion();
        }
    }

    /// <summary>
    /// Selects appointments whose StartDate lies within the inclusive range, joined to the status
    /// table for its Code; rows without a customer are excluded. ODBC parameters are positional, so
    /// the from value must be added before the to value to match the order of the placeholders.
    /// </summary>
    public static Func<DateTime, DateTime, DataTable> GetMitchellManagerSEAllAppointments = (DateTime fromTimestamp, DateTime toTimestamp) =>
    {
            System.Data.Odbc.OdbcCommand command = MitchellManagerSEConnection.ConstructCommand(@"SELECT a.ScheduleId, a.CustId, a.RepairOrderId, a.StatusId, s.Code as StatusCode, 
                        a.PrimaryCustomerPhoneId, a.StartDate, a.Subject, a.EmployeeId
                    FROM SM.Schedule a, SM.ScheduleStatus s 
                    WHERE a.StartDate >= ? and a.StartDate <= ?
                        AND a.StatusId = s.StatusId
                        AND a.CustId is not null");
        command.Parameters.Add("fromDate", System.Data.Odbc.OdbcType.DateTime).Value = fromTimestamp;
        command.Parameters.Add("toDate", System.Data.Odbc.OdbcType.DateTime).Value = toTimestamp;
        return MitchellManagerSEConnection.ExecuteQuery(command);
    };

    /// <summary>
    /// Only active statuses are returned. Code becomes the dictionary key in
    /// GetAppointmentStatuses, so two active rows sharing a code make ToDictionary throw.
    /// </summary>
    public static Func<DataTable> GetMitchellManagerSEScheduleStatuses = () =>
    {
        return MitchellManagerSEConnection.ExecuteQuery(MitchellManagerSEConnection.ConstructCommand(@"SELECT StatusId, Code 
                  FROM SM.ScheduleStatus
                  WHERE IsActive = 1"));
    };

    /// <summary>
    /// The query uses local zone time for now through now plus 30 days, while the from and to
    /// strings sent are the same bounds converted to UTC in round-trip "o" format.
    /// </summary>
    private static Models.Appointments GetScheduledAppointments(DateTime now)
    {
        var fromTimestamp = now;
        var toTimestamp = now.AddDays(30);
        var mitchellManagerAllAppointments = GetMitchellManagerSEAllAppointments(fromTimestamp, toTimestamp).AsEnumerable();

        return new Models.Appointments
        {
            from = fromTimestamp.FromZoneTimeToUniversalTime().ToString("o"),
            to = toTimestamp.FromZoneTimeToUniversalTime().ToString("o"),
            items = PopulateAppointments(mitchellManagerAllAppointments)
        };
    }

    private static Models.Appointments GetRecentlyUpdatedAppointments(DateTime since, DateTime now)
    {
        return new Models.Appointments();
    }

    /// <summary>
    /// Makes one customer query for the distinct CustIds and one provider query, then joins each
    /// row in memory. A row whose customer was not returned is dropped; the customer lookup itself
    /// filters out deleted customers. The sequence is enumerated several times, so it must be
    /// re-enumerable, which a DataTable's AsEnumerable is.
    /// </summary>
    public static Models.Appointment[] PopulateAppointments(IEnumerable<DataRow> appointments)
    {

        // get all of the customers we need at once
        var custIds = appointments.Select((row) => row.Field<string>("CustId"))
                                    .Distinct()
                                    .ToList();

        var customers = GetCustomersByIDs(custIds);

        // get all of the providers we need at once
        var providerIds = appointments.Select((trans) => trans.Field<string>("EmployeeId"))
                                    .Where((prov) => !string.IsNullOrWhiteSpace(prov))
                                    .ToList();

        var providers = GetProviders(providerIds);

        return appointments.Where((appointment) => customers.ContainsKey(appointment.Field<string>("CustId")))
                        .Select((appointment) =>
                        {
                            var providerID = appointment.Field<string>("EmployeeId");
                            // A non-blank EmployeeId that has no entry in the provider dictionary
                            // makes the indexer throw KeyNotFoundException and aborts the whole
                            // batch.
                            var provider = !string.IsNullOrWhiteSpace(providerID) ? providers[providerID] : null;
                            var customerID = appointment.Field<string>("CustId");
                            var customer = customers[customerID];
                            
                            return AppointmentFromMitchellAppointment(appointment, customer, provider);
                        })
                        .ToArray();
    }

    /// <summary>
    /// StartDate is read as local time and converted to UTC. RepairOrderId becomes groupID, and a
    /// provider is wrapped in a one-element array, otherwise providers is null.
    /// </summary>
    public static Models.Appointment AppointmentFromMitchellAppointment(DataRow appointment, Models.Customer customer, Models.Provider provider)
    {
        var appt = new Models.Appointment()
        {
            id = appointment.Field<string>("ScheduleId"),
            timestamp = appointment.FieldAsDateTime("StartDate", DateTimeKind.Local).FromZoneTimeToUniversalTime().ToString("o"),
            status = AppointmentStatusFromMitchellAppointmentStatus(appointment.Field<string>("StatusCode")),
            groupID = appointment.Field<string>("RepairOrderId"),
            customer = customer,
            providers = provider != null ? new List<Models.Provider>() { provider }.ToArray() : null
        };

        return appt;
    }

    /// <summary>
    /// Matching is exact and case-sensitive. The cancelled code maps to cancelled, either confirmed
    /// code maps to confirmed, and anything else, null included, maps to scheduled.
    /// </summary>
    public static string AppointmentStatusFromMitchellAppointmentStatus(string statusCode)
    {
        var cancelledStatuses = new string[] { "CANCELLED" };
        var confirmedStatuses = new string[] { "CONFIRMED", "CONFIRMED BY VALDAVIK" };
        if (cancelledStatuses.Contains(statusCode))
        {
            return "cancelled";
        }
        else if (confirmedStatuses.Contains(statusCode))
        {
            return "confirmed";
        }
        else
        {
            return "scheduled";
        }
    }

    /// <summary>
    /// Returns StatusId as a string; it serves as the value selector when GetAppointmentStatuses
    /// builds its dictionary.
    /// </summary>
    public static string AppointmentStatusFromScheduleStatusRecord(DataRow appt)
    {
        return appt.Field<string>("StatusId");
    }

    /// <summary>
    /// Maps each active status Code to its StatusId; duplicate codes make ToDictionary throw
    /// ArgumentException.
    /// </summary>
    public static Dictionary<string, string> GetAppointmentStatuses()
    {
        return GetMitchellManagerSEScheduleStatuses()
                .AsEnumerable()
                .ToDictionary((status) => status.Field<string>("Code"),
                                MitchellManagerSEClient.AppointmentStatusFromScheduleStatusRecord);
    }

    /// <summary>
    /// Prefers the integration-specific confirmed code and falls back to the plain CONFIRMED code.
    /// It returns null when neither is active, and ConfirmAppointments then skips the write-back
    /// entirely.
    /// </summary>
    public static string GetConfirmationStatus()
    {
        var statusesDict = GetAppointmentStatuses();
        var compatibleStatuses = new string[] { "CONFIRMED BY VALDAVIK", "CONFIRMED" };

        if (!statusesDict.ContainsKey(compatibleStatuses[0]))
        {
            if (!statusesDict.ContainsKey(compatibleStatuses[1]))
            {
                return null;
            }
            else
            {
                return statusesDict[compatibleStatuses[1]];
            }
        }
        else
        {
            return statusesDict[compatibleStatuses[0]];
        }
    }

    /// <summary>
    /// Moves a schedule row to the given status only while its StatusId is 1, so later runs leave
    /// appointments that have already moved on alone. It returns the number of affected rows, which
    /// is 0 when the id is unknown or the status no longer matches.
    /// </summary>
    public static int UpdateMitchellAppointmentStatus(string apptId, string statusId)
    {
        // This statusId is generated by the mitchell REST service url, and correspond to unique fixed appt stati; The statusId is typecast as an Int but 
        // the underlying datatype in Data.Odbc is varchar.
        var command = MitchellManagerSEConnection.ConstructCommand(@"UPDATE SM.Schedule
                  SET StatusId = ?
                  WHERE ScheduleId = ? and StatusId = 1");
        // StatusId must be added before ScheduleId, since the positional placeholders appear in
        // SET then WHERE order.
        command.Parameters.Add("StatusId", System.Data.Odbc.OdbcType.Int).Value = statusId;
        command.Parameters.Add("ScheduleId", System.Data.Odbc.OdbcType.Int).Value = apptId;
        return MitchellManagerSEConnection.ExecuteNonQuery(command);
    }

    /// <summary>
    /// Keeps only the appointments tagged with this client's source name, resolves the confirmation
    /// StatusId once, then updates each appointment by its publicID. A failure on one appointment
    /// is logged and the loop moves on to the next. A null response or null list counts as zero
    /// appointments.
    /// </summary>
    public static void ConfirmAppointments(Models.ConfirmedAppointments confirmedAppts)
    {
        var appointments = confirmedAppts?.appointments?.Where((a) => a.source.name == "mitchellManager").ToList();
        Logger.Log("Returned {0} appointments recently confirmed in Valdavik", appointments?.Count ?? 0);

        // A lifted comparison with a null Count evaluates to false, so a null list skips the whole
        // block.
        if (appointments?.Count > 0)
        {
            var statusMitchellId = GetConfirmationStatus();
            if (statusMitchellId != null)
            {
                foreach (var appointment in appointments)
                {
                    try
                    {
                        Logger.Log("Attempting to confirm appointment with id {0}", appointment.publicID);
                        if (UpdateMitchellAppointmentStatus(appointment.publicID, statusMitchellId) > 0)
                        {
                            Logger.Log("Appointment record confirmed with appointment id {0}", appointment.publicID);
                        }
                        else
                        {
                            Logger.Log("Appointment record with appointment id {0} not updated, appointment was already confirmed or not in Open status", appointment.publicID);
                        }

                    }
                    catch (Exception e)
                    {
                        Logger.Error("An error occurred confirming the appointment with id {0}: {1}", appointment.publicID, e);
                    }
                }
            }
            else
            {
                Logger.Log("Unable to confirm appointments. No appointment confirmation status detected in Mitchell");
            }
        }
    }

    static Models.Transaction[] GetAllTransactions(DateTime since, DateTime now)
    {
        return PopulateTransactions(new DataTable().AsEnumerable());
    }

    /// <summary>
    /// Uses the registry-chosen date column in three places, and all three must name the same
    /// column. The left join keeps only the technician matching the lowest TechRoleId for the
    /// order, so orders without technicians still appear with a null TechnicianId.
    /// </summary>
    public static Func<DateTime, DateTime, DataTable> GetMitchellManagerSECompletedRepairOrders = (DateTime fromTimestamp, DateTime toTimestamp) =>
    {
        var command = MitchellManagerSEConnection.ConstructCommand($@"SELECT r.RepairOrderId, r.{GetMitchellManagerDateTrigger()}, r.OrderTotal, r.CustId, t1.TechnicianId
                FROM SM.RepairOrder r 
                LEFT JOIN SM.RepairOrderTechs t1 
                     ON r.RepairOrderId = t1.RepairOrderId
                     AND t1.TechnicianId = 
                     (SELECT TOP 1 t2.TechnicianId 
                      FROM SM.RepairOrderTechs t2
                      WHERE t2.RepairOrderId = t1.RepairOrderId 
                      ORDER BY t2.TechRoleId)
                WHERE r.{GetMitchellManagerDateTrigger()} >= ? and r.{GetMitchellManagerDateTrigger()} <= ?
                    AND r.RepairOrderPhaseId <> 8
                    AND r.CustId is not null");
        // Both ends of the range are inclusive; the parameters must stay in from then to order.
        command.Parameters.Add("fromDate", System.Data.Odbc.OdbcType.DateTime).Value = fromTimestamp;
        command.Parameters.Add("toDate", System.Data.Odbc.OdbcType.DateTime).Value = toTimestamp;
        return MitchellManagerSEConnection.ExecuteQuery(command);
    };

    /// <summary>
    /// Returns one Transaction for each repair order in the window whose customer is found; the
    /// join happens in PopulateTransactions.
    /// </summary>
    public static Models.Transaction[] GetRecentTransactions(DateTime since, DateTime now)
    {
        var mitchellManagerRecentTransactions = GetMitchellManagerSECompletedRepairOrders(since, now).AsEnumerable();

        return PopulateTransactions(mitchellManagerRecentTransactions);
    }

    /// <summary>
    /// With a blank marker the WHERE is left out and the first MAX_CUSTOMERS_PER_UPLOAD customers
    /// by row version are returned, deleted ones included. Otherwise only rows above the marker
    /// come back. Ascending order lets the last row's LastUpdate become the next marker. In the
    /// phone subquery, MAX over the empty-string default picks a non-empty number per category:
    /// Office or Work, which carries the extension, then Home, then Cell or Mobile.
    /// </summary>
    public static Func<string, DataTable> GetMitchellManagerSECustomersUpdatedSince = (string fromTimestamp) =>
    {
        var command = MitchellManagerSEConnection.ConstructCommand(@"SELECT TOP(" + MitchellManagerSEClient.MAX_CUSTOMERS_PER_UPLOAD + @") 
                    c1.CustId, c1.FirstName, c1.LastName, c1.EmailAddress, c1.FirstVisited, c1.IsDeleted, c1.IncludeInCRMCampaign, 
                    cast(c1.timestamp as bigint) as LastUpdate,
                    c2.workPhone as WorkPhone, c2.homePhone as HomePhone, c2.cellPhone as CellPhone
                FROM SM.Customers c1
                LEFT JOIN 
                (SELECT c.CustID, 
                        MAX(CASE WHEN PD.Description LIKE '%Office%' OR PD.Description LIKE '%Work%' THEN P.PhoneNum + ' ' + P.Ext ELSE '' END) AS workPhone,
                        Max(CASE WHEN PD.Description LIKE '%Home%' THEN P.PhoneNum ELSE '' END) AS homePhone,
                        Max(CASE WHEN PD.Description LIKE '%Cell%' OR PD.Description LIKE '%Mobile%' THEN P.PhoneNum ELSE '' END) AS cellPhone
                    FROM SM.Customers AS c 
                        LEFT JOIN SM.CustomerPhones AS CP ON C.CustID = CP.CustID
                        LEFT JOIN SM.PhoneNum AS P ON CP.PhoneId = P.PhoneId
                        LEFT JOIN SM.PhoneDesc AS PD ON P.PhoneDescId = PD.PhoneDescId
                    GROUP BY c.CustID) AS c2 ON c1.CustID = c2.CustID " +
                (!string.IsNullOrWhiteSpace(fromTimestamp) ? " WHERE cast(c1.timestamp as bigint) > ? " : "") +
                @" ORDER BY LastUpdate ASC");

        // The parameter is added only when the placeholder was emitted, which keeps the number of
        // placeholders equal to the number of parameters.
        if (!string.IsNullOrWhiteSpace(fromTimestamp))
        {
            command.Parameters.Add("fromTimestamp", System.Data.Odbc.OdbcType.BigInt).Value = fromTimestamp;
        }

        return MitchellManagerSEConnection.ExecuteQuery(command);
    };

    /// <summary>
    /// Builds one placeholder per id in the IN list and adds one Char parameter per id in the same
    /// order. An empty input returns an empty DataTable without querying, because an empty IN list
    /// is not valid SQL. Deleted customers are excluded, which is why callers drop rows whose
    /// CustId is missing from the result.
    /// </summary>
    public static Func<IEnumerable<string>, DataTable> GetMitchellManagerSECustomers = (IEnumerable<string> custIDs) =>
    {
        if (custIDs.Count() > 0)
        {
            var cmdString = @"SELECT c1.CustId, c1.FirstName, c1.LastName, c1.EmailAddress, c1.FirstVisited, c1.IsDeleted, c1.IncludeInCRMCampaign,
                        c2.workPhone as WorkPhone, c2.homePhone as HomePhone, c2.cellPhone as CellPhone
                    FROM SM.Customers c1
                    LEFT JOIN 
                    (SELECT c.CustID, 
                            MAX(CASE WHEN PD.Description LIKE '%Office%' OR PD.Description LIKE '%Work%' THEN P.PhoneNum + ' ' + P.Ext ELSE '' END) AS workPhone,
                            Max(CASE WHEN PD.Description LIKE '%Home%' THEN P.PhoneNum ELSE '' END) AS homePhone,
                            Max(CASE WHEN PD.Description LIKE '%Cell%' OR PD.Description LIKE '%Mobile%' THEN P.PhoneNum ELSE '' END) AS cellPhone
                        FROM SM.Customers AS c 
                            LEFT JOIN SM.CustomerPhones AS CP ON C.CustID = CP.CustID
                            LEFT JOIN SM.PhoneNum AS P ON CP.PhoneId = P.PhoneId
                            LEFT JOIN SM.PhoneDesc AS PD ON P.PhoneDescId = PD.PhoneDescId
                        GROUP BY c.CustID) AS c2 ON c1.CustID = c2.CustID
                    WHERE c1.IsDeleted = 0
                      AND c1.CustID IN (" + string.Join(",", custIDs.Select((str) => "?").ToArray()) +
                      ")";

            var command = MitchellManagerSEConnection.ConstructCommand(cmdString);
            custIDs.ToList().ForEach((id) =>
            {
                command.Parameters.Add(string.Format("param{0}", id), System.Data.Odbc.OdbcType.Char).Value = id;
            });

            return MitchellManagerSEConnection.ExecuteQuery(command);
        }

        return new DataTable();
    };

    public static Func<DataTable> GetMitchellManagerSEProviders = () =>
    {
        return MitchellManagerSEConnection.ExecuteQuery(MitchellManagerSEConnection.ConstructCommand("SELECT EmployeeId, FirstName, LastName FROM SM.Employee"));
    };

    public static Func<DataTable> GetMitchellManagerSEDbVersions = () =>
    {
        return MitchellManagerSEConnection.ExecuteQuery(MitchellManagerSEConnection.ConstructCommand("SELECT DbVersionId, DbVersionNumber FROM SM.DbVersion"));
    };

    /// <summary>
    /// Uses the same batching as PopulateAppointments but takes the provider from TechnicianId.
    /// Repair orders whose customer is deleted or was not returned are dropped.
    /// </summary>
    public static Models.Transaction[] PopulateTransactions(IEnumerable<DataRow> transactions)
    {

        // get all of the customers we need at once
        var custIds = transactions.Select((row) => {
            return row.Field<string>("CustId");
        })
                                    .Distinct()
                                    .ToList();
        var customers = GetCustomersByIDs(custIds);

        // get all of the providers we need at once
        var providerIds = transactions.Select((trans) => trans.Field<string>("TechnicianId"))
                                    .Where((prov) => !string.IsNullOrWhiteSpace(prov))
                                    .ToList();
        var providers = GetProviders(providerIds);

        return transactions.Where((transaction) => customers.ContainsKey(transaction.Field<string>("CustId")))
                        .Select((transaction) =>
                        {
                            var providerID = transaction.Field<string>("TechnicianId");
                            var provider = !string.IsNullOrWhiteSpace(providerID) ? providers[providerID] : null;
                            var customerID = transaction.Field<string>("CustId");
                            var customer = customers[customerID];
                            return TransactionFromMitchellRepairOrder(transaction, customer, provider);
                        })
                        .ToArray();
    }

    /// <summary>
    /// Reads the timestamp from the registry-chosen column, which must still be the column the
    /// query selected. OrderTotal is passed through as a string, and the repair order id doubles as
    /// the linked appointment's id.
    /// </summary>
    public static Models.Transaction TransactionFromMitchellRepairOrder(DataRow transaction, Models.Customer customer, Models.Provider provider)
    {

        var timestamp = transaction.FieldAsDateTime(GetMitchellManagerDateTrigger(), DateTimeKind.Local).FromZoneTimeToUniversalTime().ToString("o");

        var txn = new Models.Transaction()
        {
            id = transaction.Field<string>("RepairOrderId"),
            timestamp = timestamp,
            amount = transaction.Field<string>("OrderTotal"),
            customer = customer,
            provider = provider,
            locationID = null,
            appointment = new Models.Appointment() { id = transaction.Field<string>("RepairOrderId") }
        };

        return txn;
    }

    /// <summary>
    /// LastUpdate is the last row's version, or the incoming marker when nothing changed, so an
    /// empty poll never resets progress. Rows are split by IsDeleted into active and inactive. In
    /// both halves, customers with neither email nor phone are dropped after mapping, while
    /// LastUpdate still moves past them. Customers is null when no rows came back.
    /// </summary>
    public static Models.CustomersResponse GetCustomers(string since)
    {
        var mitchellManagerCustomersChangedSince = GetMitchellManagerSECustomersUpdatedSince(since).AsEnumerable();

        var response = new Models.CustomersResponse()
        {
            LastUpdate = mitchellManagerCustomersChangedSince.Count() > 0 ? mitchellManagerCustomersChangedSince.Last().Field<string>("LastUpdate") : since,
            Customers = mitchellManagerCustomersChangedSince.Count() > 0 ?
                new Models.Customers()
                {
                    active = mitchellManagerCustomersChangedSince.Where((dr) => !IsDeletedCustomer(dr))
                                                    .Select(MitchellManagerSEClient.CustomerFromMitchellCustomer)
                                                    .Where((c) => HasContactInfo(c))
                                                    .ToArray(),
                    inactive = mitchellManagerCustomersChangedSince.Where((dr) => IsDeletedCustomer(dr))
                                                    .Select(MitchellManagerSEClient.CustomerFromMitchellCustomer)
                                                    .Where((c) => HasContactInfo(c))
                                                    .ToArray()
                } : null
        };

        return response;
    }

    /// <summary>
    /// Keys each returned row by CustId; callers use ContainsKey so that ids the query did not
    /// return are skipped rather than failing.
    /// </summary>
    public static Dictionary<string, Models.Customer> GetCustomersByIDs(IEnumerable<string> custIDs)
    {
        return GetMitchellManagerSECustomers(custIDs)
                        .AsEnumerable()
                        .ToDictionary((cust) => cust.Field<string>("CustId"),
                                        MitchellManagerSEClient.CustomerFromMitchellCustomer);

    }

    public static bool IsValidCustomer(DataRow cust)
    {
        return true;
    }

    /// <summary>
    /// With numAppts fixed to true and IsValidCustomer returning true, the result reduces to not
    /// deleted and opted in. For example, a customer who is not deleted and not opted in counts as
    /// inactive.
    /// </summary>
    public static bool IsActiveCustomer(DataRow cust)
    {
        var deleted = MitchellManagerSEClient.IsDeletedCustomer(cust);
        var optedIn = MitchellManagerSEClient.IsOptedInCustomer(cust);
        var numAppts = true;

        var optedOut = !optedIn && numAppts;

        var valid = MitchellManagerSEClient.IsValidCustomer(cust);

        return !deleted && !optedOut && valid;
    }

    public static bool IsOptedInCustomer(DataRow cust)
    {
        // Convert.ToBoolean on a string accepts only True or False (case-insensitive, surrounding
        // whitespace allowed) and returns false for null. Text such as 1 throws FormatException.
        return Convert.ToBoolean(cust.Field<string>("IncludeInCRMCampaign"));
    }

    public static bool IsDeletedCustomer(DataRow cust)
    {
        // Parsed the same way as IncludeInCRMCampaign, so the column must arrive as True or False
        // text or null.
        return Convert.ToBoolean(cust.Field<string>("IsDeleted"));
    }

    /// <summary>
    /// The same mapping as CustomerFromMitchellCustomer, with since cleared to null afterwards.
    /// </summary>
    public static Models.Customer CustomerUpdateFromCustRecord(DataRow cust)
    {
        var createdCust = MitchellManagerSEClient.CustomerFromMitchellCustomer(cust);
        createdCust.since = null;

        return createdCust;
    }

    /// <summary>
    /// The phone is the first non-blank of cell, home and work. For example, a blank cell number
    /// with a home number set yields the home number even when a work number exists.
    /// </summary>
    public static Models.Customer CustomerFromMitchellCustomer(DataRow cust)
    {
        // Try to fill in contact info gaps
        var phone = new[] { cust.Field<string>("CellPhone"), cust.Field<string>("HomePhone"), cust.Field<string>("WorkPhone") }
                             .FirstOrDefault((phoneNum) => !string.IsNullOrWhiteSpace(phoneNum));

        var createdCust = new Models.Customer()
        {
            id = cust.Field<string>("CustId"),
            given = cust.Field<string>("FirstName"),
            surname = cust.Field<string>("LastName"),
            preferred = null,
            email = cust.Field<string>("EmailAddress"),
            phone = phone,
            since = cust.FieldAsDateTime("FirstVisited", DateTimeKind.Local).FromZoneTimeToUniversalTime().ToString("o"),
            followUp = IsOptedInCustomer(cust)
        };

        return createdCust;
    }

    /// <summary>
    /// Filters out customers who could not be contacted by any channel.
    /// </summary>
    public static bool HasContactInfo(Models.Customer customer)
    {
        return !string.IsNullOrWhiteSpace(customer.email) || !string.IsNullOrWhiteSpace(customer.phone);
    }

    /// <summary>
    /// Loads every employee in one query and keys each by EmployeeId. The name is first and last
    /// joined by one space, so a missing part leaves a leading or trailing space.
    /// </summary>
    public static Dictionary<string, Models.Provider> GetProviders(IEnumerable<string> providerIDs)
    {
        return GetMitchellManagerSEProviders()
                        .AsEnumerable()
                        .ToDictionary((provider) => provider.Field<string>("EmployeeId"),
                                        (provider) => new Models.Provider()
                                        {
                                            id = provider.Field<string>("EmployeeId"),
                                            name = string.Format("{0} {1}",
                                                                    provider.Field<string>("FirstName"),
                                                                    provider.Field<string>("LastName"))
                                        });
    }

    /// <summary>
    /// Returns the DbVersionNumber of the row with the highest numeric DbVersionId. First throws
    /// InvalidOperationException on an empty table, and Convert.ToInt32 throws on a non-numeric id.
    /// </summary>
    public static string GetVersion()
    {
        return GetMitchellManagerSEDbVersions()
                    .AsEnumerable()
                    .OrderByDescending((ver) => Convert.ToInt32(ver.Field<string>("DbVersionId")))
                    .First().Field<string>("DbVersionNumber");
    }

    private static Models.Location[] GetLocations()
    {
        return new Models.Location[0];
    }

    /// <summary>
    /// Uses the same marker paging as the customer query, capped by MAX_VEHICLES_PER_UPLOAD. The
    /// marker filter is appended with AND because the base WHERE already requires a customer. The
    /// inner join drops vehicles whose customer row is gone, and the model name is reached through
    /// the sub-model table.
    /// </summary>
    public static Func<string, DataTable> GetMitchellManagerSEVehiclesUpdatedSince = (string fromTimestamp) =>
    {
        var command = MitchellManagerSEConnection.ConstructCommand(@"SELECT TOP(" + MitchellManagerSEClient.MAX_VEHICLES_PER_UPLOAD + @") 
	                v.CustId, 
	                v.VehicleID, v.Year, m.Name as Make, md.Name as Model, v.VIN, v.Color,
	                v.MilesPerDay, v.Odometer1, v.LastinDate,  
	                cast(v.timestamp as bigint) as LastUpdate
                FROM SM.Vehicle as v
                    JOIN SM.Customers as c on v.CustId = c.CustId
                    LEFT JOIN DMV.Make as m on v.MakeId = m.MakeId
                    LEFT JOIN DMV.SubModel as sm on v.SubModelId = sm.SubModelId
                    LEFT JOIN DMV.Model as MD on SM.ModelId = MD.ModelId 
                WHERE v.CustID is not null " +
                (!string.IsNullOrWhiteSpace(fromTimestamp) ? " AND cast(v.timestamp as bigint) > ? " : "") +
                @" ORDER BY LastUpdate ASC");

        if (!string.IsNullOrWhiteSpace(fromTimestamp))
        {
            command.Parameters.Add("fromTimestamp", System.Data.Odbc.OdbcType.BigInt).Value = fromTimestamp;
        }

        return MitchellManagerSEConnection.ExecuteQuery(command);
    };

    /// <summary>
    /// Fetches each repair order for the given vehicles that is outside phase 8 and has a value in
    /// the registry-chosen date column; the rows become mileage history. Callers must pass at least
    /// one id, since an empty list yields an empty IN list; GetVehicles only calls it when rows
    /// came back.
    /// </summary>
    public static Func<IEnumerable<string>, DataTable> GetMitchellManagerSERepairOrders = (IEnumerable<string> vehicleIDs) =>
    {
        var cmdString = $@"SELECT r.RepairOrderId, r.VehicleId, r.CustId, 
                        r.DatePosted, r.PrintedDate, r.TimeIn, r.TimeOut, r.OdometerIn, r.OdometerOut
                    FROM SM.RepairOrder r 
                    WHERE r.{GetMitchellManagerDateTrigger()} is not null
                        AND r.RepairOrderPhaseId <> 8
                        AND r.VehicleId IN (" + string.Join(",", vehicleIDs.Select((str) => "?").ToArray()) + ")";
        var command = MitchellManagerSEConnection.ConstructCommand(cmdString);
        vehicleIDs.ToList().ForEach((id) =>
        {
            command.Parameters.Add(string.Format("param{0}", id), System.Data.Odbc.OdbcType.Char).Value = id;
        });

        return MitchellManagerSEConnection.ExecuteQuery(command);
    };

    /// <summary>
    /// For one page of changed vehicles, loads owners and repair-order mileage in two batch queries
    /// and maps each row. It keeps only vehicles that map successfully and have a reading within
    /// VEHICLE_HISTORY_YEARS_BACK years. LastUpdate follows the same rule as customers, so an empty
    /// page keeps the incoming marker.
    /// </summary>
    public static Models.VehiclesResponse GetVehicles(string since)
    {
        var mitchellManagerVehiclesChangedSince = GetMitchellManagerSEVehiclesUpdatedSince(since).AsEnumerable();
        var mitchellVehiclesChangedCount = mitchellManagerVehiclesChangedSince.Count();

        // Both stay null when the page is empty; the projection that reads them runs only when the
        // count is above zero.
        Dictionary<string, Models.Customer> customers = null;
        ILookup<string, Models.Mileage> mileageHistory = null;

        if (mitchellManagerVehiclesChangedSince.Count() > 0)
        {
            customers = GetCustomersByIDs(
                                mitchellManagerVehiclesChangedSince.Select((row) => row.Field<string>("CustId"))
                                            .Distinct()
                                            .ToList());

            mileageHistory = GetMileageByIDs(mitchellManagerVehiclesChangedSince.Select((row) => row.Field<string>("VehicleId"))
                                                                        .Distinct()
                                                            .ToList());
        }

        // The lookup's indexer returns an empty sequence for a vehicle with no repair orders, so
        // such a vehicle fails HasMileageSince and is dropped rather than throwing.
        var response = new Models.VehiclesResponse()
        {
            LastUpdate = mitchellManagerVehiclesChangedSince.Count() > 0 ?
                                    mitchellManagerVehiclesChangedSince.Last().Field<string>("LastUpdate") :
                                    since,
            Vehicles = mitchellManagerVehiclesChangedSince.Count() > 0 ?
                            mitchellManagerVehiclesChangedSince.Select((row) => VehicleFromMitchellVehicle(row,
                                                                                                            customers.GetValue(row.Field<string>("CustId")),
                                                                                                            mileageHistory[row.Field<string>("VehicleId")]))
                                                                .Where((v) => v != null && HasMileageSince(v.mileageHistory, DateTime.Now.AddYears(-1 * MitchellManagerSEClient.VEHICLE_HISTORY_YEARS_BACK)))
                                                                .ToArray() : null
        };

        // Paginate if total records greater than limit, skip if fewer valid records
        if (mitchellVehiclesChangedCount >= MitchellManagerSEClient.MAX_VEHICLES_PER_UPLOAD && response.Vehicles.Length == 0)
        {
            // For example, 100 rows come back and all are filtered out, so the call recurses with
            // the last row's marker and tries the next page in the same run. A page under 100
            // rows, or one that keeps any vehicle, returns normally. Each consecutive full page
            // that is all filtered out adds one level of recursion.
            return GetVehicles(response.LastUpdate);
        }

        return response;
    }

    /// <summary>
    /// A VIN alone is enough; without one, year, make and model must all be non-blank.
    /// </summary>
    public static bool IsValidVehicle(DataRow vehicle)
    {
        return !string.IsNullOrWhiteSpace(vehicle.Field<string>("VIN")) ||
               (!string.IsNullOrWhiteSpace(vehicle.Field<string>("Year")) &&
                !string.IsNullOrWhiteSpace(vehicle.Field<string>("Make")) &&
                !string.IsNullOrWhiteSpace(vehicle.Field<string>("Model")));
    }

    public static Models.Vehicle VehicleFromMitchellVehicle(DataRow vehicle, Models.Customer customer, IEnumerable<Models.Mileage> mileageHistory)
    {
        // Returning null lets GetVehicles drop the row in its Where instead of uploading a vehicle
        // without an owner or history.
        if (!IsValidVehicle(vehicle) || customer == null || mileageHistory == null) return null;

        var newVehicle = new Models.Vehicle()
        {
            id = vehicle.Field<string>("VehicleID"),
            year = vehicle.Field<string>("Year"),
            make = vehicle.Field<string>("Make"),
            model = vehicle.Field<string>("Model"),
            vin = vehicle.Field<string>("VIN"),
            color = vehicle.Field<string>("Color"),
            customer = customer,
            mileageHistory = mileageHistory.Where((m) =>
               {
                   // Readings without a timestamp or with a zero odometer are dropped here, so
                   // HasMileageSince never passes a null timestamp to DateTime.Parse.
                   return (m.timestamp != null && m.mileage > 0);
               })
               .ToArray()
        };

        return newVehicle;
    }

    public static bool HasMileageSince(IEnumerable<Models.Mileage> mileageHistory, DateTime since)
    {
        // DateTime.Parse turns the UTC round-trip string into local time, which matches the local
        // DateTime.Now cutoff used by GetVehicles.
        return mileageHistory != null && mileageHistory.Count((m) => DateTime.Parse(m.timestamp) >= since) > 0;
    }

    /// <summary>
    /// Groups one Mileage per repair order under its VehicleId; a vehicle with no orders has no
    /// group.
    /// </summary>
    public static ILookup<string, Models.Mileage> GetMileageByIDs(IEnumerable<string> vehicleIDs)
    {
        return MitchellManagerSEClient.GetMitchellManagerSERepairOrders(vehicleIDs)
                .AsEnumerable()
                .ToLookup((ro) => ro.Field<string>("VehicleId"),
                                        MitchellManagerSEClient.MileageFromMitchellRepairOrder);
    }

    public static Models.Mileage MileageFromMitchellRepairOrder(DataRow ro)
    {

        // The first non-null of TimeOut, TimeIn, DatePosted and PrintedDate is used. A blank but
        // non-null value stops the chain and then yields a null timestamp.
        var timestamp = ro.Field<string>("TimeOut");

        // Use one of our fields to trigger the probability that the vehicle was in for service
        if (timestamp == null) { timestamp = ro.Field<string>("TimeIn"); }
        if (timestamp == null) { timestamp = ro.Field<string>("DatePosted"); }
        if (timestamp == null) { timestamp = ro.Field<string>("PrintedDate"); }

        // Which odometer fields to use?
        var OdometerIn = ro.Field<string>("OdometerIn").ToIntDef(0);
        // OdometerOut wins when positive. For example, readings of 41200 in and 0 out give 41200,
        // while 41200 in and 41350 out give 41350.
        var OdometerOut = ro.Field<string>("OdometerOut").ToIntDef(0);

        // Use either readings if possible, return non-zero reading
        var odometerReading = (OdometerOut > 0) ? OdometerOut : OdometerIn;

        // A null timestamp or a zero reading produced here is removed later by
        // VehicleFromMitchellVehicle.
        var mileage = new Models.Mileage()
        {
            timestamp = !string.IsNullOrWhiteSpace(timestamp) ? timestamp.ToDateTimeDef(DateTime.MinValue, DateTimeKind.Local).FromZoneTimeToUniversalTime().ToString("o") : null,
            mileage = odometerReading
        };

        return mileage;
    }
    }
}
