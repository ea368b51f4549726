/*
 * Runs the Eaglesoft integration: Main registers setup, status and upload handlers on an
 * UploadClient and hands it the command-line arguments. Each upload handler first connects through
 * EaglesoftConnection, then gathers data and passes it to UploadClient.Upload. Transactions come
 * from appointments whose walkout time falls in a window, joined with patient, responsible party
 * and provider rows fetched in bulk; a patient becomes a customer only if active and passing the
 * age rules. Appointments, locations and customer updates come back empty, and the query helpers
 * are public static delegate fields.
 */
using Microsoft.Win32;
using OpenDentBusiness;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Linq;

namespace Valdavik
{
    /// <summary>
    /// See addl documentation here: 
    /// https://www.pattersondental.com/knowledge-class/eaglesoft-reports/exploring-eaglesoft-reports
    /// </summary>
    public static class EaglesoftClient
    {
        /// <summary>
        /// Both flags are compared with the text read from the patient table's receive_email and
        /// patient_status columns.
        /// </summary>
        private const string PATIENT_RECEIVE_EMAIL = "Y";
        private const string PATIENT_STATUS_ACTIVE = "Y";

        /// <summary>
        /// The user agent is set before any handler runs, using the version read from the Eaglesoft
        /// install.
        /// </summary>
        public static int Main(string[] args)
        {
            HttpConnection.SetUserAgentCms("Eaglesoft", EaglesoftLoader.Version);

            UploadClient client = new UploadClient();
            client.options = GetOptions();
            client.ManagementSystemSetup += Setup;
            client.DisplayStatus += DisplayStatus;
            client.InitialUpload += InitialUpload;
            client.HourlyUpload += HourlyUpload;
            client.DailyUpload += DailyUpload;

            // UploadClient decides from args which handler runs, and its result is returned as
            // Main's result.
            return client.RunCommand(args);
        }

        public static Options GetOptions()
        {
            return new Options { source = { name = "eaglesoft" }, };
        }

        /// <summary>
        /// Only casts the sender; no setup work is done for Eaglesoft.
        /// </summary>
        private static void Setup(object sender, EventArgs e)
        {
            var client = (UploadClient)sender;
        }

        /// <summary>
        /// No database query runs here; all three counts are printed as zero.
        /// </summary>
        private static void DisplayStatus(object sender, EventArgs e)
        {
            Console.WriteLine();
            int patientCount = 0;
            Console.WriteLine("Existing patients:          " + patientCount);
            int sales = 0;
            Console.WriteLine("Transactions all time:      " + sales);
            int appointmentsCount = 0;
            Console.WriteLine("Appointments next 6 months: " + appointmentsCount);
        }
        
        private static void InitialUpload(object sender, UploadEventArgs args)
        {
            var client = (UploadClient)sender;
            ConnectToEaglesoft(client);

            // A 30-day window ending at args.Now is passed on, but GetAllTransactions does not
            // read it and yields an empty array.
            int pastDays = 30;
            var upto = args.Now;
            var from = upto.AddDays(-pastDays);

            Logger.Log("Performing initial upload, past {0} days", pastDays);

            client.Upload(
                upto,
                transactions: GetAllTransactions(from, upto),
                appointments: GetAllScheduledAppointments(upto),
                locations: GetLocations()
                );
        }

        private static void HourlyUpload(object sender, UploadEventArgs args)
        {
            var client = (UploadClient)sender;
            ConnectToEaglesoft(client);

            var upto = args.Now;
            // args.Since marks the previous upload; transactions and customers are limited to
            // changes after it.
            var since = args.Since;

            Logger.Log("Uploading all changes between {0} and {1}", since, upto);
            client.Upload(
                upto,
                transactions: GetRecentTransactions(since, upto),
                appointments: GetRecentlyUpdatedAppointments(since, upto),
                customers: GetRecentlyUpdatedCustomers(since, upto)
                );
        }

        /// <summary>
        /// Only locations are sent, and GetLocations returns an empty array.
        /// </summary>
        private static void DailyUpload(object sender, UploadEventArgs args)
        {
            var client = (UploadClient)sender;
            ConnectToEaglesoft(client);

            var now = args.Now;

            client.Upload(
                now,
                locations: GetLocations()
                );
        }


        private static Appointments GetAllScheduledAppointments(DateTime now)
        {
            // dormant for now until we need appointments
           return new Appointments();
        }

        private static Appointments GetRecentlyUpdatedAppointments(DateTime since, DateTime now)
        {
            // dormant for now until we need appointments
            return new Appointments();
        }

        private static Appointment FromScheduledAppointment(object appointment, Customer customer, long confirmedLong)
        {
            // dormant for now until we need appointments
            var result = new Appointment();
            return result;
        }


        /// <summary>
        /// Always empty: PopulateTransactions runs over a table with no rows, which still loads the
        /// provider list from the database.
        /// </summary>
        private static Transaction[] GetAllTransactions(DateTime since, DateTime now)
        {
            // transactions only sent for recently completed treatments
            return PopulateTransactions(new DataTable().AsEnumerable());
        }

        public static Transaction[] GetRecentTransactions(DateTime since, DateTime now)
        {
            /*  Lookback 7 days & filter for appointments completed since last upload 
                (we have to lookback bc the date on appointments isn't the date they were completed. 
                the date represents when the appointments occurs in reality so it doesn't reflect
                if the appointments is Completed, Deleted, or Conflict. Unfortunately, if the
                appointment is completed more than a week after it occurs, we will miss it.  
            */
            DataTable appointments = GetEaglesoftTransactionAppointments(since.AddDays(-7), now, since);
            // With since at 09:00 and now at 10:00, the three parameters are 09:00 seven days
            // earlier, 10:00 today and 09:00 today, bound in that order to the query's three
            // walkout_time conditions.
            return PopulateTransactions(appointments.AsEnumerable());
        }

        /// <summary>
        /// Each row must carry the columns the transaction-appointment query returns:
        /// appointment_id, start_time, patient_id, provider_id and practice_id.
        /// </summary>
        public static Transaction[] PopulateTransactions(IEnumerable<DataRow> appointments)
        {
            // Distinct keeps one lookup per patient even when a patient has several appointments
            // in the batch.
            List<string> patientIDs = appointments.Select(row => row.Field<string>("patient_id")).Distinct().ToList();

            // Look up customers once in bulk
            var customers = GetCustomersForTransaction(patientIDs);

            // Provider IDs are passed, but GetProviders loads every provider row regardless.
            var providers = GetProviders(appointments.Select(appt => appt.Field<string>("provider_id")));

            // Append the customer to each transaction
            return appointments.Where(appointment => customers.ContainsKey(appointment.Field<string>("patient_id")))
                .Select(appointment =>
                {
                    // A blank provider_id, or one missing from the provider table, leaves provider
                    // null on the transaction.
                    Provider provider = null;
                    var providerId = appointment.Field<string>("provider_id");
                    if (!string.IsNullOrWhiteSpace(providerId))
                    {
                        providers.TryGetValue(providerId, out provider);
                    }
                    var customer = customers[appointment.Field<string>("patient_id")]; // we can guarantee this because of Where() above
                    return FromCompletedAppointment(appointment, customer, provider);
                })
                .ToArray();
        }

        /// <summary>
        /// Both the transaction id and its nested appointment id come from appointment_id, so each
        /// appointment row yields one transaction with that id.
        /// </summary>
        public static Transaction FromCompletedAppointment(DataRow appointment, Customer customer, Provider provider)
        {
            // start_time is read as local time, passed through FromZoneTimeToUniversalTime and
            // written in the round-trip "o" format.
            var timestamp = appointment.FieldAsDateTime("start_time", DateTimeKind.Local).FromZoneTimeToUniversalTime().ToString("o"); // Start time, since the date of the appintment is when it actually occurred 
            return new Transaction
            {
                id = appointment.Field<string>("appointment_id"),
                timestamp = timestamp,
                customer = customer,
                provider = provider,
                locationID = appointment.Field<string>("practice_id"),
                appointment = new Appointment
                {
                    id = appointment.Field<string>("appointment_id"),
                },
            };
        }

        /// <summary>
        /// Always returns an empty collection; since and now are not read.
        /// </summary>
        public static Customers GetRecentlyUpdatedCustomers(DateTime since, DateTime now)
        {
            // Will only send data if we add a rawString field to patient table (currently record_date)
            return new Customers();
        }



        /// <summary>
        /// Returns an empty map whatever IDs are given.
        /// </summary>
        public static Dictionary<string, Customer> GetCustomersForUpdate(IEnumerable<string> patientIDs)
        {
            // dormant for now

            return new Dictionary<string, Customer>();
        }





        /// <summary>
        /// Runs two patient queries, one for the given IDs and one for their responsible parties,
        /// then pairs the rows in memory.
        /// </summary>
        public static Dictionary<string, Customer> GetCustomersForTransaction(IEnumerable<string> patientIDs)
        {
            IEnumerable<DataRow> patients = GetEaglesoftPatients(patientIDs).AsEnumerable();
            IEnumerable<string> responsiblePartyPIDs = patients.Select(patient => patient.Field<string>("responsible_party"));
            // Responsible parties are loaded with the same column list as patients, so they can be
            // checked by IsValidPatient and turned into customers the same way.
            IEnumerable<DataRow> patientResponsibleParties = GetEaglesoftPatients(responsiblePartyPIDs).AsEnumerable();

            Logger.Log("Patients: {0}, Responsible Parties: {1}", patients.Count(), patientResponsibleParties.Count());
            // Each patient is matched to its responsible-party row by a linear search on ID,
            // giving null when that row was not returned.
            var contacts = patients.Select(patient => new
            {
                PatientId = patient.Field<string>("patient_id"),
                Patient = patient,
                ResponsibleParty = patientResponsibleParties.FirstOrDefault(rp => rp.Field<string>("patient_id") == patient.Field<string>("responsible_party")),
            }).Select(patientAndRP => new
            {
                PatientId = patientAndRP.Patient.Field<string>("patient_id"),
                Contact = GetPatientToContact(patientAndRP.Patient, patientAndRP.ResponsibleParty),
            })
                .Where(pidAndContact => pidAndContact.Contact != null)
                .ToDictionary(pidAndContact => pidAndContact.PatientId,
                    pidAndContact => CustomerFromPatient(pidAndContact.Contact));
            // Keys are always the patient's ID, even when the Customer inside was built from the
            // responsible party, so a minor's transaction carries the responsible party's name and
            // contact.
            return contacts;
        }


        // will return null if patient (and responsible party) is not valid to sync
        public static DataRow GetPatientToContact(DataRow patient, DataRow responsibleParty)
        {
            bool isMinorWithValidResponsibleParty = responsibleParty != null && IsValidPatient(responsibleParty);
            int patientAge = patient.FieldAsDateTime("birth_date", DateTimeKind.Local).GetAge();
            // Age 0 never counts as a minor, and a child counts as a minor only when a valid
            // responsible party exists to contact instead.
            bool isMinor = patientAge <= 18 && patientAge != 0 && isMinorWithValidResponsibleParty;
            bool isValidPatient = IsValidPatient(patient) && !isMinor;

            // Only the patient's status is tested. Example: an active patient aged 10 whose
            // responsible party passes IsValidPatient gives isMinor true, so the responsible party
            // row is returned; an active patient aged 30 who passes IsValidPatient is returned
            // itself; a 10-year-old without a valid responsible party fails IsValidPatient and
            // gets null.
            if (IsCMSActivePatient(patient))
            {
                if (!isValidPatient)
                {
                    return isMinorWithValidResponsibleParty ? responsibleParty : null;
                }
                else
                {
                    return patient;
                }
            }

            return null;
        }


        public static bool IsValidPatient(DataRow patient)
        {
            int age = patient.FieldAsDateTime("birth_date", DateTimeKind.Local).GetAge();
            // Age 13 fails and 14 passes; an age of 0 also passes.
            bool ageInReport = age > 13 || age == 0;
            bool receivesEmail = (patient.Field<string>("receive_email") == PATIENT_RECEIVE_EMAIL);
            bool isPrivacyProtected = false;

            return (receivesEmail || !isPrivacyProtected) && ageInReport;
        }

        /// <summary>
        /// Only an exact match with the active flag counts, so a null status is treated as
        /// inactive.
        /// </summary>
        public static bool IsCMSActivePatient(DataRow patient)
        {
            return patient.Field<string>("patient_status") == PATIENT_STATUS_ACTIVE;
        }

        // We don't do updates from EagleSoft yet, because the record_time field
        // doesn't actually indicate record time. There may be a way to change it
        // to indicate a record time, but for now bailing out.
        public static Customer CustomerUpdateFromPatient(DataRow patient)
        {
            // Clearing since keeps the first-visit timestamp out of update records.
            var result = CustomerFromPatient(patient);
            result.since = null;
            return result;
        }

        /// <summary>
        /// Candidates are tried as cell, home, then work with extension; a missing work phone and
        /// extension give a single space, which counts as blank, and if all are blank phone is
        /// null.
        /// </summary>
        public static Customer CustomerFromPatient(DataRow patient)
        {
            // Select first available phone number
            var phone = new string[] {
                patient.Field<string>("cell_phone"),
                patient.Field<string>("home_phone"),
                patient.Field<string>("work_phone") + " " + patient.Field<string>("ext")
            }.FirstOrDefault(phoneNum => !string.IsNullOrWhiteSpace(phoneNum));

            var firstVisitDate = patient.DateFieldAsBestEstimateDateTime("first_visit_date", DateTimeKind.Local);
            // DateTime.MinValue is taken as no date, so since stays null.
            var createdAt = firstVisitDate == DateTime.MinValue ? null : firstVisitDate.FromZoneTimeToUniversalTime().ToString("o"); // First visit date

            return new Customer
            {
                id = patient.Field<string>("patient_id"),
                given = patient.Field<string>("first_name"),
                surname = patient.Field<string>("last_name").Initial(), // restrict to first letter only, e.g. HIPAA
                preferred = patient.Field<string>("preferred_name"),
                email = patient.Field<string>("email_address"),
                phone = phone,
                since = createdAt
            };
        }

        /// <summary>
        /// ToDictionary throws if two provider rows share a provider_id; each name is first and
        /// last name joined by one space.
        /// </summary>
        public static Dictionary<string, Provider> GetProviders(IEnumerable<string> providerIDs)
        {

            // Get this data regardless, since we want to lab provider records even if we don't have provider ID for appointments
            return GetEaglesoftProviders().AsEnumerable().ToDictionary(
                provider => provider.Field<string>("provider_id"),
                provider => new Provider
                {
                    id = provider.Field<string>("provider_id"),
                    name = string.Format("{0} {1}", provider.Field<string>("first_name"), provider.Field<string>("last_name"))
                });
        }

        private static Location[] GetLocations()
        {
            return new Location[0];
        }

        internal static void ConnectToEaglesoft(UploadClient uploadClient)
        {
            // The value RequestPassword returns becomes the passphrase for decrypting the stored
            // connection string; once the connection is open, Connect does nothing more.
            EaglesoftConnection.Connect(UploadClient.RequestPassword("eaglesoft", "encrypt"));
        }


        // generic select with a date filter
        public static Func<DateTime, DateTime, DateTime, DataTable> GetEaglesoftTransactionAppointments = (fromTimestamp, toTimestamp, changedSince) =>
        {
            // walkout_time must lie between the first two parameters inclusive and be strictly
            // later than the third; an appointment with no provider gets a null provider_id from
            // the LEFT JOIN, and with several providers the lowest provider_id is kept.
            var query = @"SELECT DISTINCT A.appointment_id, A.start_time, A.patient_id, A.walkout_time, Min(D.provider_id) as provider_id, P.practice_id
                FROM appointment A 
                    LEFT JOIN appointment_provider D 
                        ON A.appointment_id = D.appointment_id
                    LEFT JOIN patient P
                        ON A.patient_id = P.patient_id
                    WHERE walkout_time >= ? and walkout_time <= ? and walkout_time > ?
                    GROUP BY (A.appointment_id, A.start_time, A.patient_id, A.walkout_time, null, P.practice_id);";
            var command = EaglesoftConnection.ConstructCommand(query); ;
            // ODBC binds ? placeholders by position, so fromDate, toDate and changedSince are added
            // in that order. Both dates are inclusive; a visit completed at changedSince was sent
            // already.
            command.Parameters.Add("fromDate", OdbcType.DateTime).Value = fromTimestamp;
            command.Parameters.Add("toDate", OdbcType.DateTime).Value = toTimestamp;
            command.Parameters.Add("changedSince", OdbcType.DateTime).Value = changedSince;

            return EaglesoftConnection.ExecuteQuery(command);
        };

        /// <summary>
        /// These query helpers are public, assignable delegate fields, so callers can swap in a
        /// replacement without changing the methods that invoke them.
        /// </summary>
        public static Func<IEnumerable<string>, DataTable> GetEaglesoftPatients = (patientIDs) =>
        {
            DataTable result;
            // With no IDs, no query runs and an empty table with no columns comes back, since SQL
            // does not accept an empty IN list.
            if (patientIDs.Count() > 0)
            {
                // One ? placeholder is generated per ID, so three IDs give IN (?,?,?); the IDs
                // never enter the SQL text.
                var query = @"SELECT patient_id, responsible_party, first_name, last_name, preferred_name, 
                                        email_address, cell_phone, home_phone, work_phone, ext, 
                                        birth_date, first_visit_date, receive_email, patient_status
                                FROM patient 
                                WHERE patient_id in (" + string.Join(",", patientIDs.Select(str => "?").ToArray()) + ")";

                var command = EaglesoftConnection.ConstructCommand(query);

                // Parameters are added in the same order as the placeholders, which ODBC
                // positional binding needs; their names play no part in binding.
                patientIDs.ToList().ForEach(id =>
                {
                    command.Parameters.Add(
                             "param" + id,
                             OdbcType.Char).Value = id;
                });
                result = EaglesoftConnection.ExecuteQuery(command);
            }
            else
            {
                result = new DataTable();
            }

            return result;
        };

        /// <summary>
        /// Returns every provider row, with no filter.
        /// </summary>
        public static Func<DataTable> GetEaglesoftProviders = () =>
        {
            var command = EaglesoftConnection.ConstructCommand("SELECT provider_id, first_name, last_name FROM provider");

            return EaglesoftConnection.ExecuteQuery(command);
        };
    }
}
