using Microsoft.Win32;

using OpenDentBusiness;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Valdavik
{
	/// <summary>
	/// Entry point for the Open Dental integration, reached from OpenDentalLoader.Main once its
	/// assembly resolver is in place, so OpenDentBusiness types can be loaded here.
	/// </summary>
	public static class OpenDentalClient
	{
		public static int Main(string[] args)
		{
			// Set the user agent for HTTP requests
			HttpConnection.SetUserAgentCms("Open Dental", typeof(Account).Assembly.GetName().Version.ToString());

			var opts = GetOptions();
			var uploader = new UploadClient
			{
				options = opts
			};
			// Handlers are attached and the database is connected before RunCommand, so whichever
			// event the command raises can query OpenDentBusiness straight away. RunCommand's
			// result becomes the exit code.
			uploader.DisplayStatus += DisplayStatus;
			uploader.InitialUpload += InitialUpload;
			uploader.HourlyUpload += HourlyUpload;
			uploader.DailyUpload += DailyUpload;

			// Throws when no config file is found or the test query fails, so no command runs
			// without a database.
			Connect();

			return uploader.RunCommand(args);
		}

		public static Options GetOptions()
		{
			var options = new Options();
			options.source.name = "openDental";
			return options;
		}

		static void DisplayStatus(object sender, EventArgs e)
		{
			Console.WriteLine();
			int existingPatientsCount;
			try
			{
				// Use reflection to support OpenDentBusiness versions where the method does not have parameters.
				MethodInfo getAllPatNumsMethod = typeof(Patients).GetMethod("GetAllPatNums", new Type[] { });
				// When the parameterless overload is absent, GetMethod returns null and Invoke
				// throws NullReferenceException, which sends control to the bool overload below.
				existingPatientsCount = ((long[])getAllPatNumsMethod.Invoke(null, null)).Length;
			}
			catch (NullReferenceException ex)
			{
				// Use reflection to maintain backwards compatibility with OpenDentBusiness dll 13.3.36 and lower (method has bool parameter).
				MethodInfo getAllPatNumsMethod = typeof(Patients).GetMethod("GetAllPatNums", new Type[] { typeof(bool) });
				existingPatientsCount = ((long[])getAllPatNumsMethod.Invoke(null, new Object[] { false })).Length;
			}
			Console.WriteLine("Existing patients:          " + existingPatientsCount);
			// Completed appointments over the last ten years count as transactions, the same rule
			// PopulateTransactions uses.
			var transactions = OpenDentBusiness.Appointments.GetForPeriod(DateTime.Now.AddYears(-10), DateTime.Now).Count(appointment => appointment.AptStatus == ApptStatus.Complete);
			Console.WriteLine("Transactions all time:      " + transactions);
			// Counts every appointment in the next six months, whatever its status.
			var appointments = OpenDentBusiness.Appointments.GetForPeriod(DateTime.Now, DateTime.Now.AddMonths(6)).Length;
			Console.WriteLine("Appointments next 6 months: " + appointments);
		}

		/// <summary>
		/// Completed appointments from the 30 days before args.Now; for example, now at 10:00 on
		/// the 31st gives 10:00 on the 1st as the start. Scheduled appointments and locations come
		/// back empty.
		/// </summary>
		static void InitialUpload(object sender, UploadEventArgs args)
		{
			var uploader = (UploadClient)sender;
			var days = 30;
			var now = args.Now;
			var startDate = now.AddDays(-days);

			Logger.Log("Performing initial upload, past {0} days", days);

			var transactions = GetAllTransactions(startDate, now);
			var apptsAll = GetAllScheduledAppointments(now);

			var locations = GetLocations();

			uploader.Upload(now, transactions, apptsAll, null, null, locations);
		}

		/// <summary>
		/// Sends transactions, appointments and customers changed between args.Since and args.Now.
		/// No locations are passed on hourly runs.
		/// </summary>
		static void HourlyUpload(object sender, UploadEventArgs args)
		{
			var uploader = (UploadClient)sender;
			var now = args.Now;
			var since = args.Since;

			Logger.Log("Uploading all changes between {0} and {1}", since, now);

			var transactionsSince = GetRecentTransactions(since, now);
			var recentAppts = GetRecentlyUpdatedAppointments(since, now);
			var customersWithUpdates = GetRecentlyUpdatedCustomers(since, now);

			uploader.Upload(now, transactionsSince, recentAppts, null, customersWithUpdates, null);
		}

		static void DailyUpload(object sender, UploadEventArgs args)
		{
			var uploader = (UploadClient)sender;
			var now = args.Now;
			uploader.Upload(now, null, null, null, null, GetLocations());
		}

		static Appointments GetAllScheduledAppointments(DateTime now)
		{
			return new Appointments();
		}

		static Appointments GetRecentlyUpdatedAppointments(DateTime since, DateTime now)
		{
			return new Appointments();
		}

		/// <summary>
		/// Reads the confirmed-appointment definitions through DefC.GetList or, failing that,
		/// Defs.GetDefsForCategory. Returns null when neither list is obtained, and 0 when a list
		/// exists but has no "Confirmed" item.
		/// </summary>
		static long? GetConfirmedLong()
		{
			IEnumerable<Def> defList = typeof(Def).Assembly.GetType("OpenDentBusiness.DefC")
				?.GetMethod("GetList", BindingFlags.Public | BindingFlags.Static)
				?.Invoke(null, new object[] { DefCat.ApptConfirmed }) as Def[];
			if(defList == null)
			{
				defList = typeof(Def).Assembly.GetType("OpenDentBusiness.Defs")
					?.GetMethod("GetDefsForCategory", BindingFlags.Public | BindingFlags.Static)
					?.Invoke(null, new object[] { DefCat.ApptConfirmed }) as List<Def>;
			}
			if(defList == null)
			{
				return null;
			}
			return defList
				.Where(def => def.ItemValue == "Confirmed")
				.Select(def => def.DefNum)
				.FirstOrDefault();
		}

		static Transaction[] GetAllTransactions(DateTime since, DateTime now)
		{
			var appointments = OpenDentBusiness.Appointments.GetForPeriod(since, now);
			return PopulateTransactions(appointments, now);
		}

		static Transaction[] GetRecentTransactions(DateTime since, DateTime now)
		{
			var appointments = OpenDentBusiness.Appointments.GetChangedSince(since, DateTime.MinValue);
			return PopulateTransactions(appointments, now);
		}

		/// <summary>
		/// Only completed appointments of patients passing IsActivePatient become transactions. A
		/// hidden or unknown provider leaves the provider null and does not drop the transaction.
		/// </summary>
		static Transaction[] PopulateTransactions(IEnumerable<OpenDentBusiness.Appointment> appointments, DateTime now)
		{
			// Skip appointments that aren't completed
			// A completed appointment is one with AptStatus == ApptStatus.Complete
			var completedAppointments = appointments.Where(appointment => appointment.AptStatus == ApptStatus.Complete);

			// Create customers for all unique patients
			var customerAppointmentMap = completedAppointments.Select(a => a.PatNum).Distinct().ToList();
			var customers = GetCustomersForTransaction(customerAppointmentMap);

			// The providers for these appointments
			var provNumsToLookup = completedAppointments.Select(a => a.ProvNum);
			var providers = GetProviders(provNumsToLookup);

			// This filter must come first: indexing customers below would throw
			// KeyNotFoundException for a patient filtered out by GetCustomersForTransaction.
			return completedAppointments
				.Where(appointment =>
					// Only add to array if customer exists
					customers.ContainsKey(appointment.PatNum))
				.Select(appointment =>
				{
					// The provider for this appointment
					Provider provider;
					providers.TryGetValue(appointment.ProvNum, out provider);

					// The customer for this object
					var customer = customers[appointment.PatNum];

					return FromCompletedAppointment(appointment, customer, provider);
				})
				.ToArray();
		}

		static Transaction FromCompletedAppointment(OpenDentBusiness.Appointment appointment, Customer customer, Provider provider)
		{
			// The transaction id and the appointment id are both AptNum, so the same appointment
			// always maps to the same id. The timestamp is AptDateTime converted to UTC in
			// round-trip "o" format.
			return new Transaction
			{
				id = appointment.AptNum.ToString(),
				timestamp = appointment.AptDateTime.ToUniversalTime().ToString("o"),
				customer = customer,
				provider = provider,
				locationID = GetAppointmentLocationID(appointment),
				appointment = new Appointment
				{
					id = appointment.AptNum.ToString(),
				}
			};
		}

		/// <summary>
		/// Takes patients changed since the given time and drops those failing the age rule. Active
		/// ones get full details without since; inactive ones get an id only. An array stays null
		/// when its group is empty.
		/// </summary>
		static Customers GetRecentlyUpdatedCustomers(DateTime since, DateTime now)
		{
			var patients = OpenDentBusiness.Patients.GetChangedSince(since)
				.Where(IsValidPatient);

			// Group patients by their active state
			var patientsByActiveState = patients.Select(patient => new { patient, active = IsActivePatient(patient) })
								.GroupBy(combined => combined.active, combined => combined.patient)
								.ToDictionary(group => group.Key, group => group.ToList());

			Customer[] activeCustomers = null;
			if (patientsByActiveState.ContainsKey(true))
			{
				// Get the customers for the active patients
				activeCustomers = patientsByActiveState[true]
					.Select(CustomerUpdateFromPatient)
					.ToArray();
			}

			Customer[] inactiveCustomers = null;
			if (patientsByActiveState.ContainsKey(false))
			{
				// Convert the inactive patients to inactive customers
				inactiveCustomers = patientsByActiveState[false]
					.Select(patient => new Customer { id = patient.PatNum.ToString(), })
					.ToArray();
			}

			var customerUpdates = new Customers
			{
				active = activeCustomers,
				inactive = inactiveCustomers,
			};

			return customerUpdates;
		}

		static Dictionary<long, Customer> GetCustomersForUpdate(IEnumerable<long> patientIDs)
		{
			return OpenDentBusiness.Patients.GetMultPats(patientIDs.Distinct().ToList())
				.Where(IsValidPatient)
				.ToDictionary(patient => patient.PatNum, CustomerUpdateFromPatient);
		}

		/// <summary>
		/// Duplicate PatNums are removed before the lookup, and ToDictionary requires unique keys.
		/// Only active patients are returned.
		/// </summary>
		static Dictionary<long, Customer> GetCustomersForTransaction(IEnumerable<long> patientIDs)
		{
			return OpenDentBusiness.Patients.GetMultPats(patientIDs.Distinct().ToList())
				.Where(IsActivePatient)
				.ToDictionary(patient => patient.PatNum, CustomerFromPatient);
		}

		/// <summary>
		/// Age is counted in whole years, and an unset Birthdate (MinValue) counts as 0 and is
		/// accepted. For example, someone born in June 14 years ago and checked in May gives 14 - 1
		/// = 13 and is rejected; from June the age is 14 and passes.
		/// </summary>
		public static bool IsValidPatient(Patient patient)
		{
			var now = DateTime.Today;
			var age = (patient.Birthdate == DateTime.MinValue) ? 0 : now.Year - patient.Birthdate.Year + ((now.DayOfYear < patient.Birthdate.DayOfYear) ? -1 : 0);
			return (age > 13 || age == 0);
		}

		static bool IsActivePatient(Patient patient)
		{
			// A patient is active if all of the following hold:
			// Patient status is active
			var patientIsActive = patient.PatStatus == PatientStatus.Patient;
			// Contact method preference by the patient is NOT "Do not call"
			var patientContactAllowed = patient.PreferContactMethod != ContactMethod.DoNotCall;
			// Patient age is over 13 or 0 (0 will exist if the age was not stated, which we still accept)
			var patientAgeValid = IsValidPatient(patient);

			return patientIsActive && patientContactAllowed && patientAgeValid;
		}

		/// <summary>
		/// Clears since so that updates never carry the first-visit date.
		/// </summary>
		static Customer CustomerUpdateFromPatient(Patient patient)
		{
			Customer customer = CustomerFromPatient(patient);
			customer.since = null;
			return customer;
		}

		/// <summary>
		/// Phone falls back from the preferred method to wireless, then home, then work. A null or
		/// blank number counts as missing. Surname is cut to its first letter.
		/// </summary>
		public static Customer CustomerFromPatient(Patient patient)
		{
			// Select the contact field that this patient prefers
			string phone = (patient.PreferContactMethod == ContactMethod.WirelessPh) ? patient.WirelessPhone :
				(patient.PreferContactMethod == ContactMethod.WkPhone) ? patient.WkPhone :
				(patient.PreferContactMethod == ContactMethod.HmPhone) ? patient.HmPhone : null;

			// If the patient doesn't have their preferred contact method provided, select a phone number from what is available
			phone = new[] { phone, patient.WirelessPhone, patient.HmPhone, patient.WkPhone }.FirstOrDefault(number => !string.IsNullOrWhiteSpace(number));

			// Date of the patient's first visit, if known
			var since = (patient.DateFirstVisit == DateTime.MinValue) ? null : patient.DateFirstVisit.ToUniversalTime().ToString("o");

			Customer customer = new Customer
			{
				id = patient.PatNum.ToString(),
				given = patient.FName,
				surname = patient.LName.Initial(), // Format to Meet API spec
				preferred = patient.Preferred,
				email = patient.Email,
				phone = phone,
				since = since,
			};

			return customer;
		}

		/// <summary>
		/// Hidden providers are left out, so their appointments carry a null provider.
		/// </summary>
		static Dictionary<long, Provider> GetProviders(IEnumerable<long> providerIDs)
		{
			return Providers.GetMultProviders(providerIDs.Distinct().ToList())
				.Where(provider => !provider.IsHidden)
				.ToDictionary(provider => provider.ProvNum, provider => new Provider
				{
					id = provider.ProvNum.ToString(),
					name = provider.GetFormalName().ToString()
				});
		}

		static Location[] GetLocations()
		{
			return new Location[] { };
		}

		/// <summary>
		/// A ClinicNum of 0 or less means no clinic and gives a null location.
		/// </summary>
		static string GetAppointmentLocationID(OpenDentBusiness.Appointment appointment)
		{
			return appointment.ClinicNum > 0 ? appointment.ClinicNum.ToString() : null;
		}

		/// <summary>
		/// Returns the first of DentalConfig.xml and FreeDentalConfig.xml that exists in the
		/// install folder, or null when neither exists.
		/// </summary>
		static string ConfigFilename
		{
			get
			{
				var installPath = OpenDentalLoader.InstallPath + "\\";

				return new List<string> { "DentalConfig.xml", "FreeDentalConfig.xml" }
					.ConvertAll(filename => installPath + filename)
					.Find(File.Exists);
			}
		}

		/// <summary>
		/// Each missing config field falls back separately: MySQL, localhost, opendental, root. Any
		/// DatabaseType other than "Oracle" is treated as MySQL.
		/// </summary>
		public static void Connect()
		{
			if (!File.Exists(ConfigFilename))
			{
				throw new Exception("Missing OpenDental configuration " + ConfigFilename);
			}
			XmlDocument doc = new System.Xml.XmlDocument();
			// With no resolver, loading fetches no external DTDs or entities.
			doc.XmlResolver = null;
			doc.Load(ConfigFilename);

			XmlNode node;
			node = doc.SelectSingleNode("//DatabaseType/text()");
			var database = (node != null) ? node.Value : "MySQL";

			node = doc.SelectSingleNode("//ComputerName/text()");
			var server = (node != null) ? node.Value : "localhost";

			node = doc.SelectSingleNode("//Database/text()");
			var schema = (node != null) ? node.Value : "opendental";

			node = doc.SelectSingleNode("//User/text()");
			var user = (node != null) ? node.Value : "root";

			node = doc.SelectSingleNode("//Password/text()");
			var password = (node != null) ? node.Value : "";

			DatabaseType databaseType = (database == "Oracle") ? DatabaseType.Oracle : DatabaseType.MySql;

			// Set DB type as static variable.
			try
			{
				// Use reflection to maintain backwards compatibility with OpenDentBusiness dll 16.2.18 and lower (DBtype field used to exist)
				typeof(DataConnection).GetField("DBtype").SetValue(null, databaseType);
			}
			catch (NullReferenceException ex)
			{
				// Use reflection to maintain compatibility with OpenDentBusiness dll 16.2.19+ (DBtype field was completely removed)
				typeof(DataConnection).GetProperty("DBtype").SetValue(null, databaseType, null);
			}

			var dataConnection = new DataConnection();
			// The query after SetDb throws if the database cannot be reached.
			dataConnection.SetDb(server, schema, user, password, "", "", databaseType);
			// This call validates the connection
			OpenDentBusiness.Appointments.GetForPeriod(DateTime.Now, DateTime.Now.AddDays(1));
		}

		/// <summary>
		/// Groups values by index into consecutive runs of chunkSize; for example, 5 items in
		/// chunks of 2 gives [0,1], [2,3], [4]. A chunkSize of 0 throws DivideByZeroException.
		/// </summary>
		static IEnumerable<IEnumerable<TValue>> Chunk<TValue>(this IEnumerable<TValue> values, int chunkSize)
		{
			return values
				.Select((v, i) => new { v, groupIndex = i / chunkSize })
				.GroupBy(x => x.groupIndex)
				.Select(g => g.Select(x => x.v));
		}
	}
}
