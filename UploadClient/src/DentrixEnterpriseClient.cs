using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Linq;

namespace Valdavik
{
    /// <summary>
    /// Uploads completed appointments from a Dentrix Enterprise database, together with each
    /// visit's patient and provider, through UploadClient's event hooks.
    /// </summary>
    public class DentrixEnterpriseClient
    {

        /// <summary>
        /// Hours subtracted from the changed-since time in the appointment query, so each run
        /// overlaps the previous one by this much.
        /// </summary>
        public const int CHANGED_SINCE_HOUR_OFFSET = 12;

        /// <summary>
        /// A patient whose privacy_flags hold all the bits of any of these codes is excluded as
        /// do-not-contact, as in DentrixClient; other codes pass.
        /// </summary>
        private const string PRIVACY_FLAG_DISCLOSURE_RESTRICTIONS = "4";
        private const string PRIVACY_FLAG_NO_PHONE_AND_DISCLOSURE_RESTRICTIONS = "5";
        private const string PRIVACY_FLAG_NO_CORRESPONDENCE_AND_DISCLOSURE_RESTRICTIONS = "6";
        private const string PRIVACY_FLAG_NO_PHONE_AND_NO_CORRESPONDENCE_AND_DISCLOSURE_RESTRICTIONS = "7";
        private const string PRIVACY_FLAG_NO_EMAIL = "8";
        private const string PRIVACY_FLAG_NO_COMMUNICATION = "63";

        private const string PATIENT_STATUS_ACTIVE = "1";

        /// <summary>
        /// Only appointments whose status_id is exactly one of these strings count as completed
        /// visits.
        /// </summary>
        private static readonly List<string> completedApptCodes = new List<string>() { "150" };
	
        private static readonly string[] doNotEmailCodes = { PRIVACY_FLAG_DISCLOSURE_RESTRICTIONS, PRIVACY_FLAG_NO_PHONE_AND_DISCLOSURE_RESTRICTIONS, PRIVACY_FLAG_NO_CORRESPONDENCE_AND_DISCLOSURE_RESTRICTIONS, 
                                                        PRIVACY_FLAG_NO_PHONE_AND_NO_CORRESPONDENCE_AND_DISCLOSURE_RESTRICTIONS, PRIVACY_FLAG_NO_EMAIL, PRIVACY_FLAG_NO_COMMUNICATION };

        public static int Main(string[] args)
        {
            // Reading Version opens the database connection, so a missing or failing connection
            // stops startup here.
            HttpConnection.SetUserAgentCms("Dentrix Enterprise", Version);

            var options = GetOptions();

            var client = new UploadClient() { options = options };

            client.ManagementSystemSetup += Setup;
            client.DisplayStatus += DisplayStatus;
            client.InitialUpload += InitialUpload;
            client.HourlyUpload += HourlyUpload;
            client.DailyUpload += DailyUpload;

            return client.RunCommand(args);
        }

        public static Options GetOptions()
        {
            return new Options() { source = { name = "dentrixEnterprise" } };
        }

        private static string Version
        {
            get
            {
                DentrixEnterpriseConnection.Connect();
                return GetVersion();
            }
        }

        private static void Setup(object sender, EventArgs e)
        {
            var client = (UploadClient)sender;
        }

        private static void DisplayStatus(object sender, EventArgs e)
        {
            Console.WriteLine();
            var existingPatients = 0;
            Console.WriteLine("Existing patients:          " + existingPatients);
            var transactions = 0;
            Console.WriteLine("Transactions all time:      " + transactions);
            var appointmentCount = 0;
            Console.WriteLine("Appointments next 6 months: " + appointmentCount);
        }

        private static void InitialUpload(object sender, UploadEventArgs args)
        {
            var client = (UploadClient)sender;
            var state = ClientState.GetActiveState();

            DentrixEnterpriseConnection.Connect();

            // The initial upload reaches back 30 days from args.Now for transactions.
            int days = 30;
            var now = args.Now;
            var since = now.AddDays(-days);
            Logger.Log("Performing initial upload, past {0} days", days);

            client.Upload(now, GetAllTransactions(state.LocationID, since, now), GetAllScheduledAppointments(state.LocationID, now), null, null, GetLocations(), null, null, null);
        }

        private static void HourlyUpload(object sender, UploadEventArgs args)
        {
            var client = (UploadClient)sender;
            var state = ClientState.GetActiveState();


            DentrixEnterpriseConnection.Connect();

            var now = args.Now;

            var since = args.Since;

            Logger.Log("Uploading all changes between {0} and {1}", since, now);
            
            var completedAppointments = GetRecentTransactions(state.LocationID, since, now);
            var upcomingSchedule = GetRecentlyUpdatedAppointments(state.LocationID, since, now);
            var customers = GetRecentlyUpdatedCustomers(state.LocationID, since, now);

            client.Upload(now, completedAppointments, upcomingSchedule, null, customers, null, null, null, null);
        }

        private static void DailyUpload(object sender, UploadEventArgs args)
        {
            var client = (UploadClient)sender;

            var now = args.Now;

            var locations = GetLocations();

            client.Upload(now, null, null, null, null, locations, null, null, null);
        }

        private static Appointments GetAllScheduledAppointments(string locationID, DateTime now)
        {
            return new Appointments();
        }
        private static Appointments GetRecentlyUpdatedAppointments(string locationID, DateTime since, DateTime now)
        {
            return new Appointments();
        }

        private static Appointment FromScheduledAppointment(object appointment, Customer customer, long confirmedLong)
        {
            return new Appointment();
        }

        private static Transaction[] GetAllTransactions(string locationID, DateTime since, DateTime now)
        {
            return PopulateTransactions(new DataTable().AsEnumerable());
        }
        
        public static Transaction[] GetRecentTransactions(string locationID, DateTime since, DateTime now)
        {
	        // Appointment dates from seven days before since up to now, restricted to rows
	        // modified after since minus CHANGED_SINCE_HOUR_OFFSET, then only completed statuses.
	        var appointments = GetDentrixEnterpriseAppointments.Invoke(locationID, since.AddDays(-7), now, since).AsEnumerable()
                .Where(appointment => completedApptCodes.Contains(appointment.Field<string>("status_id")));
			
            return PopulateTransactions(appointments);
        }

        public static Transaction[] PopulateTransactions(IEnumerable<DataRow> appointments)
        {
            // this could have "duplicates" because an appointment could have the same patient listed multiple times due
            // to how dentrix stores the customer info in case the information isn't linked together properly
            var customerIDs = appointments.Select(appt => ToValdavikID(appt.Field<string>("patient_id"), appt.Field<string>("patient_db"))).Distinct().ToList();
            var customers = GetCustomersForTransaction(customerIDs);

            var providerIDs = appointments.Select(appt => ToValdavikID(appt.Field<string>("provider_id"), appt.Field<string>("provider_db")));
            var providers = GetProviders(providerIDs);

            // Appointments whose patient was filtered out (inactive or do-not-contact) have no
            // entry in customers and are dropped; a missing provider just leaves provider null.
            return appointments.Where(appointment => customers.ContainsKey(ToValdavikID(appointment.Field<string>("patient_id"), appointment.Field<string>("patient_db"))))
                .Select(appointment =>
                {
                    Provider provider = null;
                    providers.TryGetValue(ToValdavikID(appointment.Field<string>("provider_id"), appointment.Field<string>("provider_db")), out provider);
                    var customer = customers[ToValdavikID(appointment.Field<string>("patient_id"), appointment.Field<string>("patient_db"))];
                    return FromCompletedAppointment(appointment, customer, provider);
                }).ToArray();
        }
        
        public static Transaction FromCompletedAppointment(DataRow appointment, Customer customer, Provider provider)
        {
            // Appt time is stored as local time, so that is the date we will parse
            var time = appointment.FieldAsDateTime("appointment_date", DateTimeKind.Unspecified);
            // Hour and minute arrive as strings, so a null or non-numeric value throws here. Hour
            // "9" and minute "5" give 09:05 on the appointment date.
            time = time.AddHours(int.Parse(appointment.Field<string>("start_hour")));
            time = time.AddMinutes(int.Parse(appointment.Field<string>("start_minute")));

            // With an Unspecified kind, the "o" format writes no offset suffix.
            var times = time.ToString("o");

            return new Transaction()
            {
                id = ToValdavikID(appointment.Field<string>("appointment_id"), appointment.Field<string>("appointment_db")),
                timestamp = times,
                customer = customer,
                provider = provider,
                locationID = GetAppointmentLocationID(appointment),
                appointment = new Appointment() { id = ToValdavikID(appointment.Field<string>("appointment_id"), appointment.Field<string>("appointment_db")) }
            };
        }

        public static Customers GetRecentlyUpdatedCustomers(string locationID, DateTime since, DateTime now)
        {
            return new Customers();
        }

        private static Location[] GetLocations()
        {
            return new Location[0];
        }

        private static string GetAppointmentLocationID(DataRow appointment)
        {
            return appointment.Field<string>("clinic_id");
        }

        public static Dictionary<string, Customer> GetCustomersForTransaction(IEnumerable<string> patientIDs)
        {
            // Keeps only patients with no do-not-contact flag whose status is active, so the
            // dictionary can be smaller than the ID list.
            var patientLookup = GetDentrixEnterprisePatients.Invoke(patientIDs).AsEnumerable()
                .Where(patient => IsValidPatient(patient) && IsCMSActivePatient(patient));

            // ToDictionary throws if two returned rows share the same patient_id and patient_db.
            return patientLookup.ToDictionary(patient =>
                ToValdavikID(patient.Field<string>("patient_id"), patient.Field<string>("patient_db")), patient => CustomerFromPatient(patient));
        }

        /// <summary>
        /// Returns the row to contact: null if the patient is inactive; otherwise the patient when
        /// unflagged and adult; otherwise the responsible party if it carries no do-not-contact
        /// flag, else null.
        /// </summary>
        public static DataRow GetPatientToContact(DataRow patient, DataRow responsibleParty)
        {
            bool patientHasValidPrivacyFlags = IsValidPatient(responsibleParty);

            int patientAge = patient.FieldAsDateTime("birth_date", DateTimeKind.Local).GetAge();
            // Exactly 18 is not adult. Age 0 counts as adult, and so does any patient whose
            // responsible party is flagged, so a flagged party is never chosen.
            bool isAdult = ((patientAge > 18) || (patientAge == 0) || !patientHasValidPrivacyFlags);
            bool isValid = IsValidPatient(patient) && isAdult;

            if (!IsCMSActivePatient(patient))
            {
                return null;
            }

            if (!isValid)
            {
                return patientHasValidPrivacyFlags ? responsibleParty : null;
            }

            return patient;
        }

        public static bool IsValidPatient(DataRow patient)
        {
            // A null privacy_flags holds no code, so the patient counts as contactable.
            return !DentrixClient.HasPrivacyCode(patient.Field<string>("privacy_flags"), doNotEmailCodes);
        }

        public static bool IsCMSActivePatient(DataRow patient)
        {
            // Status is compared as text, so only the exact string "1" is active.
            return patient.Field<string>("status") == PATIENT_STATUS_ACTIVE;
        }

        public static Customer CustomerFromPatient(DataRow patient)
        {
            // Note that this considers lists with the "first" phone number first
            var phone = new string[] { patient.Field<string>("phone"), patient.Field<string>("work_phone") + " " + patient.Field<string>("work_ext"),
                                        patient.Field<string>("other_phone") }.FirstOrDefault(phoneNum => !string.IsNullOrWhiteSpace(phoneNum) && phoneNum.Trim() != "0000000000");

            var firstVisitDate = patient.DateFieldAsBestEstimateDateTime("first_visit_date", DateTimeKind.Unspecified);

            // DateTime.MinValue means no usable first visit date, and since is sent as null.
            string since = (firstVisitDate == DateTime.MinValue) ? null : firstVisitDate.ToString("o");
            return new Customer()
            {
                id = ToValdavikID(patient.Field<string>("patient_id"), patient.Field<string>("patient_db")),
                given = patient.Field<string>("first_name"),
                surname = patient.Field<string>("last_name").Initial(),
                preferred = patient.Field<string>("preferred_name"),
                email = patient.Field<string>("email"),
                phone = phone,
                since = since
            };
        }

        public static Dictionary<string, Provider> GetProviders(IEnumerable<string> providerIDs)
        {
            var providerLookup = GetDentrixEnterpriseProviders.Invoke(providerIDs).AsEnumerable();

            return providerLookup.ToDictionary(provider =>
                ToValdavikID(provider.Field<string>("provider_id"), provider.Field<string>("provider_db")), provider => new Provider()
            {
                id = ToValdavikID(provider.Field<string>("provider_id"), provider.Field<string>("provider_db")),
                name = string.Format("{0} {1}", provider.Field<string>("first_name"), provider.Field<string>("last_name"))
            });
        }

        public static string GetVersion()
        {
            // Version parts are ordered as integers, so 10 ranks above 9. First throws if the
            // settings table has no rows.
            var latestVersion = (from ver in GetDentrixEnterpriseVersions.Invoke().AsEnumerable()
                                 orderby Convert.ToInt32(ver.Field<string>("MajorDBVer")) descending,
                                    Convert.ToInt32(ver.Field<string>("MinorDBVer")) descending,
                                    Convert.ToInt32(ver.Field<string>("ReleaseDBVer")) descending,
                                    Convert.ToInt32(ver.Field<string>("BuildDBVer")) descending
                                 select ver).First();

            return latestVersion.Field<string>("MajorDBVer") + "." + latestVersion.Field<string>("MinorDBVer") + "." + 
                                latestVersion.Field<string>("ReleaseDBVer") + "." + latestVersion.Field<string>("BuildDBVer");
        }

        // Returns the CMS ID plus the Database name
        public static string ToValdavikID(string id, string db)
        {
            // Joins the record id and its database name, e.g. "123" and "DB1" give "123_DB1".
            return id + "_" + db;
        }

        public static string ToDentrixEnterpriseID(string id)
        {
            // Takes the text before the first underscore, so the split back only matches the
            // original id when that id has no underscore.
            return id.Split('_').First();
        }

        public static string ToDentrixEnterpriseDB(string db)
        {
            // Expects a combined ID and takes the text after the last underscore, e.g. "123_DB1"
            // gives "DB1".
            return db.Split('_').Last();
        }

        public static Func<string, DateTime, DateTime, DateTime, DataTable> GetDentrixEnterpriseAppointments = (locationID, fromDate, toDate, changedSince) =>
        {
            var cmd = DentrixEnterpriseConnection.ConstructCommand(@"select r.RSCID, r.URSCID, r.DefaultClinic as clinic_id, a.patid as patient_id, a.patdb as patient_db, 
                           a.apptid as appointment_id, a.apptdb as appointment_db, a.opid, a.opdb, a.status as status_id, 
                           a.prprovid as provider_id, a.prprovdb as provider_db, 
                           a.time_hour as start_hour, a.time_minute as start_minute, a.apptdate as appointment_date, a.ddb_last_mod 
                    from DDB_APPT_BASE a, DDB_RSC_BASE r
                    where
                      a.OPID = r.URSCID and a.OPDB = r.RSCDB
                      and r.DefaultClinic = ?  
                      and a.apptdate >= ?
                      and a.apptdate <= ?
                      and a.DDB_LAST_MOD > ?");

            // ODBC binds "?" placeholders by position, so these must be added in the order the
            // placeholders appear in the SQL.
            cmd.Parameters.Add("locationID", OdbcType.Int).Value = Convert.ToInt32(locationID);
            cmd.Parameters.Add("fromDate", OdbcType.DateTime).Value = fromDate;
            cmd.Parameters.Add("toDate", OdbcType.DateTime).Value = toDate;
            cmd.Parameters.Add("changedSince", OdbcType.DateTime).Value = changedSince.AddHours(-CHANGED_SINCE_HOUR_OFFSET);

            return DentrixEnterpriseConnection.ExecuteQuery(cmd);
        };

        public static Func<IEnumerable<string>, DataTable> GetDentrixEnterprisePatients = (patientIDs) =>
        {
            // With no IDs no query runs and an empty table with no columns is returned.
            if (patientIDs.Count() > 0)
            {
                try
                {
                    // One "(id and db)" clause per ID, joined by "or". The parameters below are
                    // added in the same order, id then db for each ID.
                    var cmd = DentrixEnterpriseConnection.ConstructCommand(string.Format(@"select p.PATID as patient_id, p.PATDB as patient_db, 
                             p.GUARID as guar_id, p.GUARDB as guar_db,
                             p.FIRSTNAME as first_name, p.LASTNAME as last_name,  
                             p.PREFNAME as preferred_name, p.EMAILADDRESS as email,
                             p.HOMEPHONE as phone, p.WKPHONE as work_phone, p.WKEXT as work_ext, p.OTHERPHONE as other_phone,
                             p.BIRTHDATE as birth_date, p.FIRSTVISITDATE as first_visit_date, 
                             p.PrivacyFlags as privacy_flags, p.STATUS as status
                        from DDB_PAT_BASE p
                        where 
                            ( {0})", string.Join("or", patientIDs.Select(str => " (p.PATID = ? and p.PATDB = ?) ").ToArray())));

                    patientIDs.ToList().ForEach(pid => { cmd.Parameters.Add("paramid" + pid, OdbcType.Char).Value = ToDentrixEnterpriseID(pid); cmd.Parameters.Add("paramdb" + pid, OdbcType.Char).Value = ToDentrixEnterpriseDB(pid); });

                    return DentrixEnterpriseConnection.ExecuteQuery(cmd);
                } catch (Exception oldVersionEx)
                {
                    try
                    {
                        var cmd = DentrixEnterpriseConnection.ConstructCommand(string.Format(@"select p.PATID as patient_id, p.PATDB as patient_db, 
                             p.GUARID as guar_id, p.GUARDB as guar_db,
                             p.FIRSTNAME as first_name, p.LASTNAME as last_name,  
                             p.PREFNAME as preferred_name, p.EMAILADDRESS as email,
                             d.PHONE as phone, p.WKPHONE as work_phone, p.WKEXT as work_ext, p.OTHERPHONE as other_phone,
                             p.BIRTHDATE as birth_date, p.FIRSTVISITDATE as first_visit_date, 
                             p.PrivacyFlags as privacy_flags, p.STATUS as status
                        from DDB_PAT_BASE p, DDB_ADDRESS_BASE d 
                        where  
                          p.ADDRESSID = d.ADDRESSID and p.ADDRESSDB = d.ADDRESSDB and
                          ( {0})", string.Join("or", patientIDs.Select(str => " (PATID = ? and PATDB = ?) ").ToArray())));

                        patientIDs.ToList().ForEach(pid => { cmd.Parameters.Add("paramid" + pid, OdbcType.Char).Value = ToDentrixEnterpriseID(pid); cmd.Parameters.Add("paramdb" + pid, OdbcType.Char).Value = ToDentrixEnterpriseDB(pid); });

                        return DentrixEnterpriseConnection.ExecuteQuery(cmd);
                    } catch (Exception newVersionEx)
                    {
                        throw new AggregateException("Failed to query patient records.", oldVersionEx, newVersionEx);
                    }
                }
            }

            return new DataTable();
        };

        public static Func<IEnumerable<string>, DataTable> GetDentrixEnterpriseProviders = (providerIDs) =>
        {
            if (providerIDs.Count() > 0)
            {
                // Only RSCTYPE 1 rows come back; appointment provider IDs of any other type get no
                // Provider.
                var cmd = DentrixEnterpriseConnection.ConstructCommand(string.Format(@"select URSCID as provider_id, RSCID, RSCDB as provider_db, DefaultClinic, NAME_LAST as last_name, NAME_FIRST as first_name 
                        from DDB_RSC_BASE 
                        where RSCTYPE = 1 
                        and ( {0})", string.Join("or", providerIDs.Select(str => " (URSCID = ? and RSCDB = ?) ").ToArray())));

                providerIDs.ToList().ForEach(pid => { cmd.Parameters.Add("paramid" + pid, OdbcType.Char).Value = ToDentrixEnterpriseID(pid); cmd.Parameters.Add("paramdb" + pid, OdbcType.Char).Value = ToDentrixEnterpriseDB(pid); });

                return DentrixEnterpriseConnection.ExecuteQuery(cmd);
            }

            return new DataTable();
        };

        public static Func<DataTable> GetDentrixEnterpriseVersions = () =>
        {
            return DentrixEnterpriseConnection.ExecuteQuery(DentrixEnterpriseConnection.ConstructCommand(@"select MajorDBVer, MinorDBVer, ReleaseDBVer, BuildDBVer from DDB_GLOBAL_SETTING_BASE"));
        };
    }


    /// <summary>
    /// One static connection shared by every command. Connect must run before ConstructCommand,
    /// which otherwise dereferences a null connection.
    /// </summary>
    public static class DentrixEnterpriseConnection
    {
        public const string REGISTRY_KEY_VALDAVIK_DENTRIX_ENTERPRISE = @"SOFTWARE\ODBC\ODBC.INI\Valdavik Dentrix Enterprise";

        private static OdbcConnection _connection = null;

        public static int Timeout
        {
            get { return 30; }
        }
        public static void Connect()
        {
            GetDentrixEnterpriseConnection();
        }

        public static void Disconnect()
        {
            if ((_connection != null) && (_connection.State == ConnectionState.Open))
                _connection.Close();
        }

        public static bool IsConnected
        {
            get
            {
                return _connection.State == ConnectionState.Open;
            }
        }

        private static string GetConnectionStringFromRegistry(string regKey)
        {
            var conn = RegistryKeyUtil.FindRegistryValue(regKey, "ConnectString");

            if (string.IsNullOrWhiteSpace(conn))
            {
                var server = RegistryKeyUtil.FindRegistryValue(regKey, "Server");
                var database = RegistryKeyUtil.FindRegistryValue(regKey, "Database");

                if (!String.IsNullOrWhiteSpace(server) && !String.IsNullOrWhiteSpace(database))
                {
                    conn = BuildConnectionString(server, database);
                }
            }
            return conn;
        }

        private static string BuildConnectionString(string server, string database)
        {
            // Trusted_Connection signs in as the Windows account running the process.
            return string.Format(@"Driver={{SQL Server}};Server={0};Database={1};Trusted_Connection=yes;", server, database);
        }

        public static List<string> GetConnectionStrings()
        {    
            // Order matters: the upload client's key is tried before the ODBC data source key.
            return new List<string>() { GetConnectionStringFromRegistry(ClientState.REGISTRY_KEY), GetConnectionStringFromRegistry(REGISTRY_KEY_VALDAVIK_DENTRIX_ENTERPRISE) };
        }

        private static void FindAndOpenConnection(List<string> connectionStrings)
        {
            var validConnectionStrings = connectionStrings.Where(conn => !String.IsNullOrWhiteSpace(conn)).ToList();

            if (validConnectionStrings.Count() == 0)
            {
                throw new Exception("Cannot connect to database. No connection strings detected.");
            }

            // Stops at the first string that opens. Open throws on failure, and that exception
            // leaves this method, so later strings are not tried.
            validConnectionStrings.ToList().Where(conn => !String.IsNullOrWhiteSpace(conn)).First(conn =>
            {
                _connection.ConnectionString = conn;
                _connection.Open();
                return _connection.State == ConnectionState.Open;
            });
        }

        private static DbConnection GetDentrixEnterpriseConnection()
        {
            if (_connection == null)
            {
                _connection = GetConnectionObject();
            }

            // Only a Closed connection is reopened; any other state reuses the existing object as
            // is.
            if (_connection.State == ConnectionState.Closed)
            {
                var connStrings = GetConnectionStrings();
                FindAndOpenConnection(connStrings);
            }

            return _connection;
        }

        private static OdbcConnection GetConnectionObject()
        {
            return new OdbcConnection();
        }

        public static OdbcCommand ConstructCommand(string queryText)
        {
            var cmd = _connection.CreateCommand();
            cmd.CommandText = queryText;
            cmd.CommandTimeout = Timeout;

            return cmd;
        }

        public static DataTable ExecuteQuery(OdbcCommand command)
        {
            var response = new DataTable();
            command.Connection = _connection;
            var reader = command.ExecuteReader();
            try
            {
                var hasReadColumns = false;
                while (reader.Read())
                {
                    // Columns are built from the first row, so a query with no rows returns a table
                    // with no columns.
                    if (!hasReadColumns)
                    {
                        BuildColumnData(response, reader);
                        hasReadColumns = true;
                    }

                    AddDataRow(response, reader);
                }
            }
            finally
            {
                reader.Close();
            }

            return response;
        }

        // Build Columns from Table
        private static void BuildColumnData(DataTable table, DbDataReader reader)
        {
            for (Int32 i = 0; i < reader.FieldCount; i++)
            {
                // No DataType is set, so columns default to string and every value is stored as
                // text. This is why callers read fields with Field<string> and parse numbers
                // themselves.
                var newCol = new DataColumn() { ColumnName = reader.GetName(i) };
                table.Columns.Add(newCol);
            }
        }

        // Add Row Table
        private static void AddDataRow(DataTable table, DbDataReader reader)
        {
            var newRow = table.NewRow();
            for (Int32 i = 0; i < reader.FieldCount; i++)
            {
                // Database nulls are left unset, so the cell keeps DBNull and Field<string>
                // returns null.
                if (reader[i] != System.DBNull.Value)
                {
                    newRow[i] = reader[i];
                }
            }
            table.Rows.Add(newRow);
        }
    }

    [IntegrationDllLoader(DisplayName = "Dentrix Enterprise")]
    public class DentrixEnterpriseLoader
    {
        public static int Main(string[] args)
        {
            return DentrixEnterpriseClient.Main(args);
        }
        public static string Source
        {
            get
            {
                return DentrixEnterpriseClient.GetOptions().source.name;
            }
        }
        public static string InstallPath
        {
            get { return null; }
        }
    }
}
