/*
 * Command-line front end of the upload client. RunCommand parses switches with NDesk.Options and
 * runs one command: show status, set up, uninstall, or raise an upload event that a host handles.
 * Hourly and daily uploads take their "since" time from ClientState.LastUpload. Upload posts the
 * payload, and it writes the new watermarks into ClientState and saves them only after the post
 * succeeds, so each successful upload moves the next window forward. Setup stores credentials,
 * raises ManagementSystemSetup, runs the assembly's installers and then starts the initial upload.
 */
using NDesk.Options;
using System;
using System.Collections;
using System.Configuration.Install;
using System.Net;
using System.Reflection;

namespace Valdavik
{
    /// <summary>
    /// Carries the upload window from Since to Now. The string fields are stored watermarks handed
    /// back to handlers unchanged.
    /// </summary>
    public class UploadEventArgs : EventArgs
    {        
        public DateTime Since;
        public DateTime Now;
        public string CustomerSince;
        public string VehicleSince;
        public DateTime? TransactionHistorySince;

        public UploadEventArgs(DateTime since, DateTime now) { Since = since; Now = now; }
    }

    public sealed class UploadClient
    {
        private delegate void Command();
        public delegate void CommandCallback(object sender, EventArgs e);
        public delegate void InstallCallback(object sender, EventArgs e);
        public delegate void UploadCallback(object sender, UploadEventArgs e);


        #region Events
        public event UploadCallback InitialUpload;
        public event UploadCallback HourlyUpload;
        public event UploadCallback DailyUpload;
        public event InstallCallback ManagementSystemSetup;
        public event CommandCallback DisplayStatus;
        #endregion
        
        /// <summary>
        /// Sent inside each upload payload, and its source name is reported to
        /// Logger.SetIntegrationStatusOK.
        /// </summary>
        public Options options { get; set; } = new Options();

        //State
        private ClientState clientState { get; set; }
        /// <summary>
        /// Loads the stored state once; SetupCommand loads it again before it writes credentials.
        /// </summary>
        public UploadClient()
        {
            this.clientState = ClientState.GetActiveState();
        }

        #region Upload-Methods
        /// <summary>
        /// Each watermark argument is optional, but all of them are written back to ClientState
        /// after a successful post.
        /// </summary>
        internal void Upload(DateTime lastUpdateAt, Transaction[] transactions = null, Appointments appointments = null, string lastCustomerUpdate = null, Customers customers = null, Location[] locations = null, string lastTransactionHistoryUpdate = null, string lastVehicleUpdate = null, Vehicle[] vehicles = null)
        {
            Logger.Log("Uploading: transactions = {0}  appointments = {1}  customers = {2} vehicles = {3}",
                transactions == null ? 0 : transactions.Length,
                appointments?.items == null ? 0 : appointments.items.Length,
                customers == null ? 0 :(customers.all ?? customers.active ?? new Customer[0]).Length,
                vehicles == null ? 0 : vehicles.Length);

            // Sorts the caller's array in place by customer id, so the payload lists one
            // customer's transactions together.
            if (transactions != null)
                Array.Sort(transactions, (a, b) => a.customer.id.CompareTo(b.customer.id));

            // lastUpdateAt is converted to UTC and written in the round-trip "o" format.
            var content = new Upload
            {
                businessID = this.clientState.BusinessID,
                lastUpdateAt = lastUpdateAt.ToUniversalTime().ToString("o"),
                appointments = appointments,
                customers = customers,
                transactions = transactions,
                vehicles = vehicles,
                locations = locations,
                options = this.options
            };

            try
            {
                HttpConnection.SendPostRequest("https://uploads.example/v1/upload", content, HttpStatusCode.Accepted);
                Logger.Log("Upload completed successfully");
            }
            catch (WebException we)
            {
                // The WebException is logged and rethrown, so a failed post leaves every stored
                // watermark unchanged.
                Logger.Error("{0}", we);
                throw;
            }

            // The stored values are overwritten even when an argument is null. For example, a call
            // without lastCustomerUpdate clears LastCustomerUpload.
            clientState.LastUpload = lastUpdateAt;
            clientState.LastCustomerUpload = lastCustomerUpdate;
            clientState.LastVehicleUpload = lastVehicleUpdate;
            clientState.LastTransactionHistoryUpload = lastTransactionHistoryUpdate;
            clientState.Save();

            // Reports the transaction count of this payload, or 0 when no transactions were sent.
            Logger.SetIntegrationStatusOK(options?.source?.name, content?.transactions?.Length ?? 0);
        }        

        /// <summary>
        /// Fetches the credential stored under the given folder and key, and returns only its
        /// password. Errors are logged and rethrown.
        /// </summary>
        public static string RequestPassword(string secretFolder, string keyName)
        {
            try
            {
                return HttpConnection.SendGetRequest<Credential>(
                    string.Format("https://uploads.example/v1/secret/{0}/{1}", secretFolder, keyName)).password;
            }
            catch (Exception e)
            {
                Logger.Error("{0}", e);
                throw;
            };
        }
        public ConfirmedAppointments GetConfirmedAppointments(DateTime from, DateTime to)
        {
            Logger.Log("Checking Valdavik for any recently confirmed appointments...");
            try
            {
                // Only the yyyy-MM-dd date goes into the query, so the time of day in from and to
                // is dropped.
                var url = string.Format("https://uploads.example/v1/appointments?from={0}&to={1}", from.ToString("yyyy-MM-dd"), to.ToString("yyyy-MM-dd"));
                Logger.Log(url);
                return HttpConnection.SendGetRequest<ConfirmedAppointments>(url);
            }
            catch (Exception e)
            {
                Logger.Error("{0}", e);
                throw;
            };
        }
        #endregion

        #region Argument-Methods
        /// <summary>
        /// Returns 0 when a command ran or when the Location filter skipped this client. It returns
        /// 1 on a parse error, on Help, or when no switch was given, and the last two cases print
        /// the option list.
        /// </summary>
        public int RunCommand(string[] args)
        {
            // if the location sub key in args does not match our state, we want to abort
            try
            {
                // A run aimed at a different location ends quietly with success, so the scheduler
                // does not record it as a failure.
                if (!LocationOptionMatchesClientState(args))
                    return 0;
            }
            catch (OptionException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }

            Command command = null;
            // Each callback overwrites command, so the last switch wins. For example, "/Hourly
            // /Daily" runs only the daily command, and a trailing "/Help" cancels any earlier
            // switch.
            var options = new OptionSet
            {
                { "Status", "Show setup status", _ => command = StatusCommand },
                { "Setup=", "Setup with {ACCESS_KEY}", accessKey => command = () => SetupCommand(accessKey) },
                { "Initial", "Run the initial upload", _ => command = InitialUploadCommand },
                { "Daily", "Run daily upload task", _ => command = DailyUploadCommand },
                { "Hourly", "Run hourly upload task", _ => command = HourlyUploadCommand },
                { "Uninstall", "Uninstall and revert all changes", _ => command = UninstallCommand },
                { "Help", "Show this message and exit", _ => command = null }
            };

            try { options.Parse(args); }
            catch (OptionException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }

            if (command != null)
            {
                command();
                return 0;
            }

            options.WriteOptionDescriptions(Console.Out);
            return 1;
        }

        /// <summary>
        /// Returns true when no Location switch is given. Otherwise it returns true only for an
        /// exact, case-sensitive match with the stored sub key.
        /// </summary>
        public bool LocationOptionMatchesClientState(string[] args)
        {
            string locationSubKeyName = null;
            OptionSet options = new OptionSet() { { "Location=", "Run one {LOCATION_KEY}", locationKey => locationSubKeyName = locationKey } };
            options.Parse(args);

            if (locationSubKeyName == null) return true;

            return locationSubKeyName == clientState.LocationSubKeyName;
        }

        /// <summary>
        /// Prints only the fields that are set, then raises DisplayStatus so the host can add its
        /// own lines.
        /// </summary>
        void StatusCommand()
        {
            Console.WriteLine("Client ID:    " + HttpConnection.UserAgent);

            if (clientState.BusinessID != null)
                Console.WriteLine("Business ID:  " + clientState.BusinessID);

            if (clientState.ApiKey != null)
                Console.WriteLine("API key:      " + clientState.ApiKey);

            if (clientState.LastUpload != null)
            {
                Console.WriteLine("Last Upload:  " + clientState.LastUpload);
            }

            DisplayStatus?.Invoke(this, EventArgs.Empty);
        }
        void InitialUploadCommand()
        {
            var now = DateTimeExtensions.GetDateTimeNow();


            Logger.Log("Running initial upload at {0}", now);

            // A Since of DateTime.MinValue asks handlers for the full history instead of recent
            // changes.
            InitialUpload?.Invoke(this, new UploadEventArgs(DateTime.MinValue, now));
        }

        void DailyUploadCommand()
        {
            var now = DateTimeExtensions.GetDateTimeNow();

            Logger.Log("Running daily upload at {0}", now);
            Logger.Log(SystemInfo.GetSystemReport());

            // Gives a task still scheduled exactly on the hour a random offset before the daily
            // upload runs.
            ScheduledTasksInstaller.EnsureRandomizedHourlyUpload();

            // With no previous upload, the window is the empty range from now to now.
            var since = clientState.LastUpload ?? now;
            DailyUpload?.Invoke(this, new UploadEventArgs(since, now));

        }

        /// <summary>
        /// The customer and vehicle watermarks are filled in only for enabled features; otherwise
        /// they stay null.
        /// </summary>
        void HourlyUploadCommand()
        {
            var now = DateTimeExtensions.GetDateTimeNow();

            Logger.Log("Running hourly upload at {0}", now);
            UploadEventArgs uploadEventArgs = new UploadEventArgs(clientState.LastUpload ?? now, now);
            if (clientState.IsCustomersEnabled)
                uploadEventArgs.CustomerSince = clientState.LastCustomerUpload;
            if (clientState.IsVehiclesEnabled)
                uploadEventArgs.VehicleSince = clientState.LastVehicleUpload;

            HourlyUpload?.Invoke(this, uploadEventArgs);
        }

        void SetupCommand(string accessKey)
        {
            try
            {
                // Reloads the state so that a location sub key given at startup is used before the
                // credentials are written.
                clientState = ClientState.GetActiveState(); //using LocationSubKeyName on startup        
                clientState.SetHttpCredentials(accessKey);
            }
            catch (FormatException)
            {
                // A malformed access key ends the process with exit code 1 before any
                // installation.
                Console.WriteLine("Invalid access key: " + accessKey);
                Environment.Exit(1);
            }

            Logger.Log("Installing {0}", HttpConnection.UserAgent);
            // Runs before the installers, so the state saved after commit includes whatever the
            // handlers have set.
            ManagementSystemSetup?.Invoke(this, new EventArgs()); // retrieves settings by contacting POS
            InstallAndInitialUpload();
            Logger.Log("Upload Client installation completed successfully.");
        }

        void InstallAndInitialUpload()
        {
            // Install Upload Task in the Task Scheduler
            var installer = GetInstaller();
            var state = new Hashtable();
            // Install and Commit share one state dictionary. If Install throws, what it registered
            // is rolled back, and Commit, the state save and the initial upload are all skipped.
            try
            {
                installer.Install(state);
            }
            catch
            {
                installer.Rollback(state);
                throw;
            }
            // Commit and the state save run only after Install has succeeded, so credentials are
            // stored only once the tasks are registered.
            installer.Commit(state);
            clientState.Save();

            // Perform an initial upload of all appointments, customers, services & transactions
            InitialUploadCommand();
        }

        void UninstallCommand()
        {
            var installer = GetInstaller();
            // A fresh, empty state is passed; task removal goes through
            // ScheduledTasksInstaller.Uninstall, which calls DeleteTasks.
            var state = new Hashtable();
            Logger.Log("Uninstalling {0}", HttpConnection.UserAgent);
            installer.Uninstall(state);
        }

        Installer GetInstaller()
        {
            // Builds an installer over this assembly, so classes marked RunInstaller(true) such as
            // ScheduledTasksInstaller are run, with the logger's installer added as an extra
            // child.
            return new AssemblyInstaller(typeof(UploadClient).Assembly, null)
            {
                UseNewContext = true,
                Installers = { Logger.GetInstaller() }
            };
        }
        #endregion
    }
}
