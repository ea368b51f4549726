/*
 * Runs the Dentrix upload client. Main attaches static handlers to an UploadClient's setup, status
 * and upload events, then hands the arguments to RunCommand. Each upload handler first connects
 * with a prompted password, then passes its data to UploadClient.Upload in fixed argument slots.
 * Transactions come from completed appointments read over ODBC and joined to patient,
 * responsible-party and provider rows. The person to contact is chosen from age, active status and
 * privacy-flag bits. The three queries are public static delegate fields, so they can be
 * reassigned without touching the code that consumes their tables.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Odbc;
using System.Collections;

namespace Valdavik {
    public static class DentrixClient {
        public const string PRIVACY_FLAG_NO_RESTRICTIONS = "0";
        public const string PRIVACY_FLAG_NO_PHONE = "1";
        public const string PRIVACY_FLAG_NO_PHONE_AND_NO_CORRESPONDENCE = "3";
        public const string PRIVACY_FLAG_DISCLOSURE_RESTRICTIONS = "4";
        public const string PRIVACY_FLAG_NO_PHONE_AND_DISCLOSURE_RESTRICTIONS = "5";
        public const string PRIVACY_FLAG_NO_CORRESPONDENCE_AND_DISCLOSURE_RESTRICTIONS = "6";
        public const string PRIVACY_FLAG_NO_PHONE_AND_NO_CORRESPONDENCE_AND_DISCLOSURE_RESTRICTIONS = "7";
        public const string PRIVACY_FLAG_NO_EMAIL = "8";
        public const string PRIVACY_FLAG_NO_COMMUNICATION = "63";

        //From the Dentrix docs: Active - Generic patient who cannot yet be identified as an inactive or
        // deleted patient. The patient may continue to visit the office.
        private const string PATIENT_STATUS_ACTIVE = "1";

        /// <summary>
        /// The user agent is set before any request is made. Every handler is attached before
        /// RunCommand dispatches to these events, and its return value becomes the process exit
        /// code.
        /// </summary>
        public static int Main(string[] args) {
            HttpConnection.SetUserAgentCms("Dentrix", DentrixLoader.Version);

            var uploadClient = new UploadClient() { options = GetOptions() };

            uploadClient.ManagementSystemSetup += new UploadClient.InstallCallback(Setup);
            uploadClient.DisplayStatus += new UploadClient.CommandCallback(DisplayStatus);
            uploadClient.InitialUpload += new UploadClient.UploadCallback(InitialUpload);
            uploadClient.HourlyUpload += new UploadClient.UploadCallback(HourlyUpload);
            uploadClient.DailyUpload += new UploadClient.UploadCallback(DailyUpload);

            return uploadClient.RunCommand(args);
        }

        /// <summary>
        /// The nested initializer sets name on the source object Options already holds rather than
        /// creating one, so it depends on Options constructing a non-null source.
        /// </summary>
        public static Options GetOptions() {
            return new Options() { source = { name = "dentrix" } };
        }

        private static void Setup(object sender, EventArgs e) {
            // The sender must be the UploadClient that raised the event; any other sender makes
            // the cast throw.
            DentrixDBCredentials.Install((UploadClient)sender);
        }

        private static void DisplayStatus(object sender, EventArgs e) {
            Console.WriteLine();
            var existingPatients = 0;
            Console.WriteLine("Existing patients:          " + existingPatients);

            int transactions = 0;
            Console.WriteLine("Transactions all time:      " + transactions);

            int appointmentsSixMonths = 0;
            Console.WriteLine("Appointments next 6 months: " + appointmentsSixMonths);
        }

        /// <summary>
        /// Uses a fixed 30-day look-back ending at args.Now. For example, noon on the 31st of a
        /// 31-day month gives a since of noon on the 1st. Only the transaction,
        /// scheduled-appointment and location slots of Upload are filled.
        /// </summary>
        private static void InitialUpload(object sender, UploadEventArgs args) {
            var client = (UploadClient)sender;
            // This has to come before the queries below, all of which go through the static
            // DentrixConnection.
            RequestPasswordAndConnectToDentrix(client);
            int days = 30;
            DateTime now = args.Now;
            DateTime since = now.AddDays(-days);
            Logger.Log("Performing initial upload, past {0} days", days);

            client.Upload(now,
                GetAllTransactions(since, now),
                GetAllScheduledAppointments(now),
                null,
                null,
                GetLocations(),
                null,
                null,
                null);
        }

        /// <summary>
        /// Takes its window from args.Since to args.Now rather than a fixed length. It fills the
        /// transaction, updated-appointment and updated-customer slots.
        /// </summary>
        private static void HourlyUpload(object sender, UploadEventArgs args) {
            var client = (UploadClient)sender;
            RequestPasswordAndConnectToDentrix(client);
            DateTime now = args.Now;
            DateTime since = args.Since;
            Logger.Log("Uploading all changes between {0} and {1}", since, now);

            client.Upload(now,
                GetRecentTransactions(since, now),
                GetRecentlyUpdatedAppointments(since, now),
                null,
                GetRecentlyUpdatedCustomers(since, now),
                null,
                null,
                null,
                null);
        }

        private static void DailyUpload(object sender, UploadEventArgs args) {
            var client = (UploadClient)sender;
            RequestPasswordAndConnectToDentrix(client);
            DateTime now = args.Now;

            client.Upload(now,
                null,
                null,
                null,
                null,
                GetLocations(),
                null,
                null,
                null);
        }

        private static Appointments GetAllScheduledAppointments(DateTime now) {
            return new Appointments();
        }

        private static Appointments GetRecentlyUpdatedAppointments(DateTime since, DateTime now) {
            return new Appointments();
        }

        private static Appointment FromScheduledAppointment(object appointment, Customer customer, long confirmedLong) {
            return new Appointment();
        }

        private static Transaction[] GetAllTransactions(DateTime since, DateTime now) {
            return PopulateTransactions(new DataTable().AsEnumerable());
        }

        /// <summary>
        /// Selects appointments dated from seven days before since through now that were modified
        /// strictly after since, then keeps those with a completed status_id. With since at 10:00
        /// and now at 11:00, only rows touched after 10:00 return, so a row modified now but dated
        /// over a week before since is not picked up.
        /// </summary>
        public static Transaction[] GetRecentTransactions(DateTime since, DateTime now) {
            var recentAppointments = GetDentrixAppointments(since.AddDays(-7), now, since);
            var recentCompletedAppointments = recentAppointments.AsEnumerable().Where(appointment => {
                var statusID = appointment.Field<string>("status_id");
                return completedApptCodes.Contains(statusID);
            });

            return PopulateTransactions(recentCompletedAppointments);
        }

        /// <summary>
        /// Resolves the distinct patient ids to customers through one patient query plus one
        /// responsible-party query, and loads every provider. It emits one transaction per
        /// appointment whose patient produced a customer; the others are dropped rather than
        /// failing.
        /// </summary>
        public static Transaction[] PopulateTransactions(IEnumerable<DataRow> appointments) {
            var patientIDs = appointments.Select(appt => appt.Field<string>("patient_id")).Distinct().ToList();
            var customers = GetCustomersForTransaction(patientIDs);

            var providerIDs = appointments.Select(appt => appt.Field<string>("provider_id"));
            var providers = GetProviders(providerIDs);

            // NOTE: customer in each transaction matches by reference
            return appointments.Where(appointment =>
                customers.ContainsKey(appointment.Field<string>("patient_id"))
            ).Select(appointment => {
                Provider provider;
                // An unknown provider_id leaves provider null, and the transaction is still built.
                providers.TryGetValue(appointment.Field<string>("provider_id"), out provider);
                var customer = customers[appointment.Field<string>("patient_id")];
                return FromCompletedAppointment(appointment, customer, provider);
            }).ToArray();
        }

        /// <summary>
        /// The timestamp is appointment_date plus start_hour hours and start_minute minutes, read
        /// as local time, converted to UTC and formatted with "o". For example, "9" and "30" give
        /// 09:30 local on that date. int.Parse throws on a null or non-numeric field.
        /// appointment_id serves as both the transaction id and the linked appointment id.
        /// </summary>
        public static Transaction FromCompletedAppointment(DataRow appointment, Customer customer, Provider provider) {
            string timestamp;
            var apptDate = appointment.FieldAsDateTime("appointment_date", DateTimeKind.Local);
            apptDate = apptDate.AddHours(int.Parse(appointment.Field<string>("start_hour")));
            apptDate = apptDate.AddMinutes(int.Parse(appointment.Field<string>("start_minute"))).FromZoneTimeToUniversalTime(); //Convert our local CMS time to UTC
            timestamp = apptDate.ToString("o");
            return new Transaction() {
                id = appointment.Field<string>("appointment_id"),
                timestamp = timestamp,
                customer = customer,
                provider = provider,
                locationID = GetAppointmentLocationID(appointment),
                appointment = new Appointment() { id = appointment.Field<string>("appointment_id") },
            };
        }

        public static Customers GetRecentlyUpdatedCustomers(DateTime since, DateTime now) {
            return new Customers();
        }

        public static Dictionary<string, Customer> GetCustomersForUpdate(IEnumerable<string> patientIDs) {
            var customers = new Dictionary<string, Customer>();

            return customers;
        }

        /// <summary>
        /// Queries the patients, then queries again for the rows named by their guar_id, pairs each
        /// patient with the first matching row, and lets GetPatientToContact choose between them.
        /// Keys are the original patient_id, but the customer is built from the chosen row, so a
        /// chosen responsible party supplies its own id and details. Patients with no chosen
        /// contact are omitted. First throws when a guar_id has no matching row.
        /// </summary>
        public static Dictionary<string, Customer> GetCustomersForTransaction(IEnumerable<string> patientIDs) {
            IEnumerable<DataRow> patients = GetDentrixPatients(patientIDs).AsEnumerable();
            var responsiblePartyIDs = patients.Select(patient => patient.Field<string>("guar_id"));
            IEnumerable<DataRow> responsibleParties = GetDentrixPatients(responsiblePartyIDs).AsEnumerable();

            return patients.Select(patient => new {
                Patient = patient,
                ResponsibleParty = responsibleParties.First(rp => rp.Field<string>("patient_id") == patient.Field<string>("guar_id"))
            }).Select(patientAndRP => new {
                PatientId = patientAndRP.Patient.Field<string>("patient_id"),
                Contact = GetPatientToContact(patientAndRP.Patient, patientAndRP.ResponsibleParty)
            }).Where(pidAndContact =>
                pidAndContact.Contact != null
            ).ToDictionary(
                pidAndContact => pidAndContact.PatientId,
                pidAndContact => CustomerFromPatient(pidAndContact.Contact)
            );
        }

        private static readonly List<string> completedApptCodes = new List<string>() { "-106", "150" };
        // Completed = 150 in MySql
        // Completed = -106 in FB

        public static Func<DateTime, DateTime, DateTime, DataTable> GetDentrixAppointments = (fromDate, toDate, changedSince) => {
            // The sql format doesn not really fit these spacings, but I will go with it.
            var commandText = new StringBuilder("select ")
                .Append("appointment_id, status_id, patient_id, provider_id, appointment_date, start_hour, start_minute, modified_time_stamp ")
                .Append("from admin.v_appointment ")
                .Append("where appointment_date >= ? ")
                .Append("and appointment_date <= ? ")
                .Append("and modified_time_stamp > ?")
                .ToString();

            // ODBC binds ? markers by position, not by these names, so the Add calls must stay in
            // the order fromDate, toDate, changedSince. Both date bounds are inclusive, while the
            // modified-time test is strictly greater.
            var command = DentrixConnection.ConstructCommand(commandText);
            command.Parameters.Add("fromDate", OdbcType.Date).Value = fromDate;
            command.Parameters.Add("toDate", OdbcType.Date).Value = toDate;
            command.Parameters.Add("changedSince", OdbcType.DateTime).Value = changedSince;

            return DentrixConnection.ExecuteQuery(command);
        };

        public static Func<IEnumerable<string>, DataTable> GetDentrixPatients = patientIDs => {
            // patientIDs is enumerated several times, so a lazy sequence is re-evaluated each
            // time. One ? is emitted per id, so three ids give in (?,?,?). Zero ids skip the query
            // instead of sending an empty in () list.
            var patientCount = patientIDs.Count();
            if (patientCount > 0) {
                var rawCommandQuery = new StringBuilder("select ")
                    .Append("patient_id, guar_id, first_name, last_name, preferred_name, email, ")
                    .Append("mobile_phone, home_phone, work_phone, work_ext, other_phone, ")
                    .Append("birth_date, first_visit_date, privacy_flags, status ")
                    .Append("from admin.v_patient where patient_id in (")
                    .Append(string.Join(",", patientIDs.Select(_ => "?")))
                    .Append(")");

                // Build the command throwing away the question marks and load the params as we add them to the collection text.
                var commandText = rawCommandQuery.ToString();
                var command = DentrixConnection.ConstructCommand(commandText);
                // Values are added in the same enumeration order that produced the markers, which
                // keeps each value aligned with its ?.
                patientIDs.ToList().ForEach(id => {
                    command.Parameters.Add("param" + id, OdbcType.Char).Value = id;
                });

                return DentrixConnection.ExecuteQuery(command);
            } else {
                // Duplicates empty RelatedEntityContainer.GetEntities when 0 ids are passed so
                // careful equivalence is preserved
                return new DataTable();
            }
        };

        /// <summary>
        /// Flags are matched as bits: a value holding all the bits of a code listed here, such as 9
        /// (no phone and no email), bars email. Null or non-numeric values allow it.
        /// </summary>
        private static readonly string[] doNotEmailCodes = { PRIVACY_FLAG_DISCLOSURE_RESTRICTIONS, PRIVACY_FLAG_NO_PHONE_AND_DISCLOSURE_RESTRICTIONS, PRIVACY_FLAG_NO_CORRESPONDENCE_AND_DISCLOSURE_RESTRICTIONS, PRIVACY_FLAG_NO_PHONE_AND_NO_CORRESPONDENCE_AND_DISCLOSURE_RESTRICTIONS, PRIVACY_FLAG_NO_EMAIL, PRIVACY_FLAG_NO_COMMUNICATION };
        /// <summary>
        /// The same bit rule applies: a flag holding none of these codes, or null, allows phone contact.
        /// </summary>
        private static readonly string[] doNotCallCodes = { PRIVACY_FLAG_NO_PHONE, PRIVACY_FLAG_NO_PHONE_AND_NO_CORRESPONDENCE, PRIVACY_FLAG_DISCLOSURE_RESTRICTIONS, PRIVACY_FLAG_NO_PHONE_AND_DISCLOSURE_RESTRICTIONS, PRIVACY_FLAG_NO_CORRESPONDENCE_AND_DISCLOSURE_RESTRICTIONS, PRIVACY_FLAG_NO_PHONE_AND_NO_CORRESPONDENCE_AND_DISCLOSURE_RESTRICTIONS, PRIVACY_FLAG_NO_COMMUNICATION };

        /// <summary>
        /// Returns null unless the patient's own status is active; the responsible party's status
        /// is not checked. A valid patient is chosen when over 18, aged 0, or when the responsible
        /// party is invalid. Otherwise a valid responsible party is used. A valid 16- or
        /// 18-year-old with a valid responsible party yields the party.
        /// </summary>
        public static DataRow GetPatientToContact(DataRow patient, DataRow responsibleParty) {
            var isValidResponsibleParty = IsValidPatient(responsibleParty);
            int patientAge = patient.FieldAsDateTime("birth_date", DateTimeKind.Local).GetAge();
            bool shouldMessageResponsibleParty = patientAge > 18 || patientAge == 0 || !isValidResponsibleParty;
            var validPatientToContact = IsValidPatient(patient) && shouldMessageResponsibleParty;
            if (IsCMSActivePatient(patient)) {
                return validPatientToContact ? patient : isValidResponsibleParty ? responsibleParty : null;
            }
            return null;
        }

        /// <summary>
        /// Requires an age over 13 (or 0) and one channel the flags leave open. Only the flags are
        /// checked, not whether an address or number exists. Flag 1 bars calls but allows email, so
        /// the patient is valid; flag 63 bars both.
        /// </summary>
        public static bool IsValidPatient(DataRow patient) {
            int patientAge = patient.FieldAsDateTime("birth_date", DateTimeKind.Local).GetAge();
            var isAgeValid = patientAge > 13 || patientAge == 0;
            var hasPreferredContactMethod = IsValidToEmail(patient) || IsValidToCall(patient);
            return hasPreferredContactMethod && isAgeValid;
        }

        private static bool IsValidToEmail(DataRow patient) {
            string privacyFlag = patient.Field<string>("privacy_flags");
            return !HasPrivacyCode(privacyFlag, doNotEmailCodes);
        }

        private static bool IsValidToCall(DataRow patient) {
            string privacyFlag = patient.Field<string>("privacy_flags");
            return !HasPrivacyCode(privacyFlag, doNotCallCodes);
        }

        /// <summary>
        /// A code counts only if all its bits are set. Flag 3 bars calls through code 1 but matches
        /// no email code, since 3&amp;4 is 0 and 3&amp;7 is 3, not 7. Flag 5 holds 1 and 4, so it
        /// bars both calls and email.
        /// </summary>
        internal static bool HasPrivacyCode(string privacyFlag, string[] codes) {
            int flags = privacyFlag.ToIntDef(0);
            return codes.Any(code => (flags & int.Parse(code)) == int.Parse(code));
        }

        public static bool IsCMSActivePatient(DataRow patient) {
            // Exact text comparison, so a null or any other status is not active.
            return patient.Field<string>("status") == PATIENT_STATUS_ACTIVE;
        }

        public static Customer CustomerUpdateFromPatient(DataRow patient) {
            Customer customer = CustomerFromPatient(patient);
            customer.since = null;
            return customer;
        }

        public static Customer CustomerFromPatient(DataRow patient) {
            // Takes the first number, in the order mobile, home, work, other, that is neither
            // blank nor ten zeros after trimming. Work phone and extension are joined with a
            // space, so two nulls give " ", which is skipped, while W and E give "W E".
            var phone = new[]{
                patient.Field<string>("mobile_phone"),
                patient.Field<string>("home_phone"),
                patient.Field<string>("work_phone") + " " + patient.Field<string>("work_ext"),
                patient.Field<string>("other_phone")
            }.FirstOrDefault(phoneNum => !string.IsNullOrWhiteSpace(phoneNum) && phoneNum.Trim() != "0000000000");
            // A DateTime.MinValue result makes since null; any other value is converted to UTC and
            // written with "o".
            var firstVisit = patient.DateFieldAsBestEstimateDateTime("first_visit_date", DateTimeKind.Local);
            // NOTE: firstVisitString required to be null for updates
            var firstVisitString = firstVisit == DateTime.MinValue ? null
                : firstVisit.FromZoneTimeToUniversalTime().ToString("o");

            // An empty or null last_name gives an empty or null surname.
            return new Customer() {
                id = patient.Field<string>("patient_id"),
                given = patient.Field<string>("first_name"),
                //We use a single letter for surname so valdavik doesn't have to be PHI compliant
                surname = patient.Field<string>("last_name").Initial(),
                preferred = patient.Field<string>("preferred_name"),
                email = patient.Field<string>("email"),
                phone = phone,
                since = firstVisitString
            };
        }

        // a function that actually does ADO.NET - DANGER WILL ROBINSON
        public static Func<DataTable> GetDentrixProviders = () => {
            // The procedure takes no arguments, so every provider row is returned whatever ids are
            // needed.
            var command = DentrixConnection.ConstructCommand("call admin.sp_getallproviders()");
            return DentrixConnection.ExecuteQuery(command);
        };

        /// <summary>
        /// ToDictionary throws if the procedure returns a provider_id twice or a null one.
        /// </summary>
        public static Dictionary<string, Provider> GetProviders(IEnumerable<string> providerIDs) {
            var providers = GetDentrixProviders();
            return providers.AsEnumerable().ToDictionary(
                provider => provider.Field<string>("provider_id"),
                provider =>
                    new Provider() {
                        id = provider.Field<string>("provider_id"),
                        name = GetFormalName(provider.Field<string>("first_name"), provider.Field<string>("mi"), provider.Field<string>("last_name"), provider.Field<string>("suffix"))
                    }
            );
        }

        /// <summary>
        /// First F, middle M, last L and suffix S give "F M. L, S". A middle of Mid gives "F Mid
        /// L", and a null or empty middle gives "F L", because the trailing space is only added
        /// when a middle exists.
        /// </summary>
        private static string GetFormalName(string firstName, string middleNameOrInitial, string lastName, string suffix) {
            var name = new StringBuilder(firstName);
            name.Append(" ").Append(middleNameOrInitial);
            if (middleNameOrInitial?.Length == 1) {
                name.Append(".");
            }
            if (!string.IsNullOrEmpty(middleNameOrInitial)) { //don't leave a double space when there's no middle name
                name.Append(" ");
            }
            name.Append(lastName);
            if (!string.IsNullOrEmpty(suffix)) {
                name.Append(", ").Append(suffix);
            }
            return name.ToString();
        }

        private static Location[] GetLocations() {
            return new Location[] { };
        }

        private static string GetAppointmentLocationID(DataRow appointment) {
            return null;
        }

        internal static void RequestPasswordAndConnectToDentrix(UploadClient uploadClient) {
            // The password is prompted for DentrixConnection.UserName and passed to
            // DentrixConnection.Connect.
            DentrixConnection.Connect(UploadClient.RequestPassword("dentrix", DentrixConnection.UserName));
        }
    }
}
