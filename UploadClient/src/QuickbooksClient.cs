/*
 * Connects QuickBooks Desktop to the upload client: Main registers handlers for setup, status,
 * initial, hourly and daily upload events, then hands the command-line arguments to
 * UploadClient.RunCommand. Setup makes sure the QBFC 13.0 library is installed, running its
 * downloaded installer when the registry uninstall list lacks it. The hourly path opens a
 * QuickBooks connection, queries invoices and sales receipts modified since the last run, resolves
 * their customers up to parent accounts, filters them by balance and class settings, and turns
 * them into Transaction records. The daily path uploads only a location list. The query methods
 * sit behind reassignable static delegates, and two registry settings are cached in static fields
 * that Main clears.
 */
using Valdavik.QuickbooksDesktop.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Assembly = System.Reflection.Assembly;
using Encoding = System.Text.Encoding;
using Process = System.Diagnostics.Process;
using Task = Microsoft.Win32.TaskScheduler.Task;
using QBFC13Lib;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;

namespace Valdavik
{
    public static class QuickbooksClient
    {
        /// <summary>
        /// GetRecentTransactions calls invoices through this field with (fromDate, toDate,
        /// changedSince), so reassigning it changes where invoices come from without touching the
        /// filtering and conversion code.
        /// </summary>
        public static Func<DateTime, DateTime, DateTime, IEnumerable<IInvoiceRet>> GetQuickbooksInvoices = GetQuickbooksInvoicesDefault;

        public static Func<DateTime, DateTime, DateTime, IEnumerable<ISalesReceiptRet>> GetQuickbooksSalesReceipts = GetQuickbooksSalesReceiptsDefault;

        /// <summary>
        /// Used both for the first customer lookup and for every parent lookup in
        /// ChangeCustomerRetsToParentRets, so a replacement must answer any list of ListIDs.
        /// </summary>
        public static Func<IEnumerable<string>, IEnumerable<CustomerRet>> GetQuickbooksCustomers = GetQuickbooksCustomersDefault;

        /// <summary>
        /// The default returns an empty list, so GetProviders yields an empty dictionary unless
        /// this is reassigned.
        /// </summary>
        public static Func<IEnumerable<IEmployeeRet>> GetQuickbooksProviders = () => { return new List<IEmployeeRet>(); };

        public static int Main(string[] args)
        {
            HttpConnection.SetUserAgentCms("Quickbooks Desktop", QuickbooksLoader.Version);
            // Clearing both caches makes the zero-balance and class settings be read again from
            // the registry on first use in this run.
            QuickbooksClient.useZeroBalance = null;
            QuickbooksClient.uploadableQBClasses = null;

            var client = new UploadClient();
            client.options = GetOptions();
            // Each handler receives the UploadClient as sender and casts it back to reach its
            // options and Upload method.
            client.ManagementSystemSetup += Setup;
            client.DisplayStatus += DisplayStatus;
            client.InitialUpload += InitialUpload;
            client.HourlyUpload += HourlyUpload;
            client.DailyUpload += DailyUpload;

            return client.RunCommand(args);
        }

        public static Options GetOptions()
        {
            var options = new Options();
            options.source.name = "qbd";
            return options;
        }

        static void Setup(object sender, EventArgs e)
        {
            var client = (UploadClient)sender;

            // Stays null when the library is already present; it is set only on the download path.
            string qbfcSetupFilePath = null;
            Logger.Log("Searching for Quickbooks QBFC interface library.");
            var softwareNames = GetInstalledSoftwareNames();
            // Matching is a substring test on DisplayName, so any installed entry whose name
            // contains "QBFC 13.0" counts as present.
            if (!softwareNames.Exists(name => name.Contains("QBFC 13.0")))
            {
                Logger.Log("Downloading Quickbooks QBFC interface installer...");
                qbfcSetupFilePath = HttpConnection.DownloadFile("https://clients.upload.example/stable/QBFC13_0Installer.exe");

                Logger.Log("Running QBFC installer...");
                // WaitForExit blocks setup until the installer process ends; the registry is only
                // checked again after that and a further five-second pause.
                Process.Start(qbfcSetupFilePath).WaitForExit();

                Logger.Log("Quickbooks QBFC installer completed.");
                Thread.Sleep(5000);
                softwareNames = GetInstalledSoftwareNames();
                if (!softwareNames.Exists(name => name.Contains("QBFC 13.0")))
                {
                    // When the second check still fails, the shell opens the folder holding the
                    // downloaded installer, and setup then aborts with an exception that carries
                    // the file path.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = Path.GetDirectoryName(qbfcSetupFilePath),
                        UseShellExecute = true,
                        Verb = "open"
                    });
                    throw new Exception("QBFC install was not successful.  Downloaded to: " + qbfcSetupFilePath);
                }
            }

            Logger.Log("Ready to install Upload Client.");

            //because the quickbooks client & executable requires a GUI install, the install now has to occur as the logged in user.
            ScheduledTasksInstaller.UseSystemUserAccountHourly = false;

            // The hourly task now runs as the logged-in user, so that user is given permissions on
            // the client's registry key to read and write its state.
            RegistryKeyUtil.AllowUserPermissionsForKey(ScheduledTasksInstaller.LoggedInUserId, ClientState.REGISTRY_KEY, RegistryView.Default);
        }

        static List<string> GetInstalledSoftwareNames()
        {
            var softwareNames = new List<string>();
            string uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            // Only the LocalMachine uninstall key is read; subkeys without a non-blank DisplayName
            // are skipped.
            using (RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(uninstallKey))
            {
                foreach (String skName in rk.GetSubKeyNames())
                    using (RegistryKey sk = rk.OpenSubKey(skName))
                    {
                        var displayName = (string)sk.GetValue("DisplayName");
                        if (!string.IsNullOrWhiteSpace(displayName))
                        {
                            softwareNames.Add(displayName);
                        }
                    }
            }
            return softwareNames;
        }

        static void DisplayStatus(object sender, EventArgs e)
        {
            Console.WriteLine();
            int existingCustomers = 0;
            Console.WriteLine("Existing customers:          " + existingCustomers);
            int transactionsToday = 0;
            Console.WriteLine("Transactions all time:      " + transactionsToday);
            int upcomingAppointments = 0;
            Console.WriteLine("Appointments next 6 months: " + upcomingAppointments);
        }


        static void InitialUpload(object sender, UploadEventArgs args)
        {
            var client = (UploadClient)sender;
            using (var scheduler = new TaskService())
            using (var logger = new EventLog(Logger.LOG_NAME))
            {
                Task hourlyUploadTask = null;

                // The older scheduler is searched by task name across all folders, while the newer
                // one looks only in the client's named folder; First throws if no task there is
                // called HourlyUpload.
                if (ScheduledTasksInstaller.TaskSchedulerIsFromXpEra)
                {
                    hourlyUploadTask = scheduler.FindTask("HourlyUpload", true);
                }
                else
                {
                    hourlyUploadTask = scheduler.GetFolder("Valdavik").AllTasks.First(task => task.Name == "HourlyUpload");
                }

                Logger.Log("Running hourly upload from task scheduler.");
                var runtime = TimeSpan.FromMinutes(5);
                var startTime = DateTime.Now;
                // The current entry count marks where new output begins, so only entries written
                // after the task starts are echoed.
                int reportedLogIndex = logger.Entries.Count;
                hourlyUploadTask.Run();
                bool executionFailed = false;
                // Polls every 100 ms while the task is running, for at most five minutes, echoing
                // new log entries and noting any Error entry.
                do
                {
                    Thread.Sleep(100);
                    executionFailed |= ReportToConsoleFromLog(ref reportedLogIndex);
                } while (hourlyUploadTask.State == TaskState.Running && (DateTime.Now - startTime) < runtime);

                var endTime = DateTime.Now;
                Thread.Sleep(3000);  //Report from the log any late messages written after the task state resolves
                executionFailed |= ReportToConsoleFromLog(ref reportedLogIndex);

                // The failure check comes before the timeout check, so a run that both failed and
                // timed out is reported as a failure. endTime is taken before the three-second
                // wait, so that wait never counts toward the timeout.
                if (hourlyUploadTask.LastTaskResult != 0 || executionFailed)
                {
                    throw new Exception("Scheduled task execution failed.");
                }
                if ((endTime - startTime) >= runtime)
                {
                    throw new Exception("Scheduled task timed out.");
                }

                Logger.Log("Scheduled task upload completed successfully.");
            }
        }

        /// <summary>
        /// Opens a fresh EventLog on each call, prints every entry from reportedLogIndex up to the
        /// current count, advances the caller's index by ref, and returns true if any printed entry
        /// is of type Error.
        /// </summary>
        private static bool ReportToConsoleFromLog(ref int reportedLogIndex)
        {
            var executionFailed = false;
            using (var logger = new EventLog(Logger.LOG_NAME))
            {
                while (reportedLogIndex < logger.Entries.Count)
                {
                    Console.WriteLine(logger.Entries[reportedLogIndex].Message);
                    executionFailed |= logger.Entries[reportedLogIndex].EntryType == EventLogEntryType.Error;
                    reportedLogIndex++;
                }
            }
            return executionFailed;
        }

        static void HourlyUpload(object sender, UploadEventArgs args)
        {
            var client = (UploadClient)sender;

            try
            {
                // Disconnect sits in finally, so the connection is closed even when a query or the
                // upload throws.
                QuickbooksConnection.Connect();

                var now = args.Now;
                var since = args.Since;
                Logger.Log("Uploading all changes between {0} and {1}", since, now);
                // Appointments and customers come from methods that return empty collections, so
                // only the transactions carry QuickBooks data.
                client.Upload(now,
                    GetRecentTransactions(since, now),
                    GetRecentlyUpdatedAppointments(since, now),
                    null,
                    GetRecentlyUpdatedCustomers(since, now)
                );
            }
            finally
            {
                QuickbooksConnection.Disconnect();
            }
        }

        static void DailyUpload(object sender, UploadEventArgs args)
        {
            var client = (UploadClient)sender;

            try
            {
                QuickbooksConnection.Connect();

                var now = args.Now;
                // The daily run uploads only locations, which GetLocations returns as an empty
                // array.
                client.Upload(now, null, null, null, null, GetLocations());
            }
            finally
            {
                QuickbooksConnection.Disconnect();
            }
        }

        // Appointments are not supported in Quickbooks
        static Appointments GetAllScheduledAppointments(DateTime now)
        {
            return new Appointments();
        }

        // Appointments are not supported in Quickbooks
        static Appointments GetRecentlyUpdatedAppointments(DateTime since, DateTime now)
        {
            return new Appointments();
        }

        // Appointments are not supported in Quickbooks
        static Appointment FromScheduledAppointment(Object appointment, Customer customer, long confirmedLong)
        {
            return new Appointment();
        }

        static Transaction[] GetAllTransactions(DateTime since, DateTime now)
        {
            return PopulateInvoiceTransactions(new List<IInvoiceRet>());
        }

        public static Transaction[] GetRecentTransactions(DateTime since, DateTime now)
        {
            // Invoices look back 30 days before since in zero-balance mode and 7 days otherwise,
            // while sales receipts always look back 7. For a since of day D, invoices are limited
            // by date to D−30 or D−7, and changedSince = since keeps the modified-date filter in
            // the query itself.
            var zeroBalanceDays = UseZeroBalance ? 30 : 7;
            var invoices = GetQuickbooksInvoices(since.AddDays(-zeroBalanceDays), now, since);
            var invoiceTransactions = PopulateInvoiceTransactions(invoices);
            var receiptTransactions = PopulateReceiptTransactions(GetQuickbooksSalesReceipts(since.AddDays(-7), now, since));

            return invoiceTransactions.Concat(receiptTransactions).ToArray();
        }

        public static IEnumerable<IInvoiceRet> GetQuickbooksInvoicesDefault(DateTime fromDate, DateTime toDate, DateTime changedSince)
        {
            var msgSetRequest = QuickbooksConnection.CreateMsgSetRequest();
            var invoiceQuery = msgSetRequest.AppendInvoiceQueryRq();
            invoiceQuery.ORInvoiceQuery.InvoiceFilter.ORDateRangeFilter.ModifiedDateRangeFilter.FromModifiedDate.SetValue(changedSince, false);
            invoiceQuery.ORInvoiceQuery.InvoiceFilter.ORDateRangeFilter.ModifiedDateRangeFilter.ToModifiedDate.SetValue(toDate, false);
            // Only the first response in the list is read; a null Detail or a response of another
            // type yields an empty list.
            IResponse queryResponse = QuickbooksConnection.MakeRequest(msgSetRequest).ResponseList.GetAt(0);

            var responseInvoiceList = new List<IInvoiceRet>();
            if (queryResponse.Detail != null && queryResponse.Type.GetValue() == ENResponseType.rtInvoiceQueryRs)
            {
                var invoiceRetList = queryResponse.Detail as IInvoiceRetList;
                for (int i = 0; i < invoiceRetList.Count; i++)
                {
                    responseInvoiceList.Add(invoiceRetList.GetAt(i));
                }
            }
            // Where is deferred, so this filter, and the UseZeroBalance read inside it, runs again
            // each time the caller enumerates the result; PopulateInvoiceTransactions enumerates
            // it more than once.
            return responseInvoiceList.Where((IInvoiceRet invoice) => IsntOldInvoice(invoice.DueDate?.GetValue(), invoice.TxnDate.GetValue(), fromDate, toDate, UseZeroBalance));
        }

        /// <summary>
        /// In zero-balance mode an invoice is kept when its due date, or its transaction date if it
        /// has no due date, falls on or after fromDate, with no upper limit. Otherwise its
        /// transaction date must lie within fromDate..toDate inclusive, by calendar day. Example:
        /// fromDate D−30 keeps an invoice due D+5 and drops one due D−31.
        /// </summary>
        public static bool IsntOldInvoice(DateTime? dueDate, DateTime transactionDate, DateTime fromDate, DateTime toDate, bool zeroBalanceOnly)
        {
            if (zeroBalanceOnly)
                return fromDate.Date <= (dueDate.HasValue ? dueDate.GetValueOrDefault().Date : transactionDate.Date);
            else
                return fromDate.Date <= transactionDate.Date && transactionDate.Date <= toDate.Date;
        }

        public static Transaction[] PopulateInvoiceTransactions(IEnumerable<IInvoiceRet> invoices)
        {
            // Invoices whose customer ID does not resolve, because it is missing or inactive, are
            // dropped by the ContainsKey filter before the indexer is used.
            var invoiceCustomerIds = invoices.Select((invoice) => invoice.CustomerRef.ListID.GetValue()).Distinct().ToList();
            Dictionary<string, Customer> customers = GetCustomersForTransaction(invoiceCustomerIds);

            return invoices.Where(IsValidInvoiceBalance).Where(IsValidClass).Where((IInvoiceRet invoice) => customers.ContainsKey(invoice.CustomerRef.ListID.GetValue())).Select((IInvoiceRet invoice) =>
            {
                // Provider is always null here.
                Provider provider = null;
                Customer customer = customers[invoice.CustomerRef.ListID.GetValue()];
                return FromInvoice(invoice, customer, provider);
            }).ToArray();
        }

        /// <summary>
        /// In zero-balance mode, invoices with a remaining balance above zero are rejected, and a
        /// missing balance counts as zero. Example: 0.00 is kept and 12.50 is dropped. Outside that
        /// mode every invoice passes.
        /// </summary>
        private static bool IsValidInvoiceBalance(IInvoiceRet invoice)
        {
            bool hasInvoiceBalance = (invoice?.BalanceRemaining?.GetValue() ?? 0) > 0;
            if (UseZeroBalance && hasInvoiceBalance)
                return false;
            return true;
        }

        /// <summary>
        /// With no classes configured, every invoice passes. Otherwise the full class name must
        /// equal a configured entry exactly. The entries come from Split, which never yields null,
        /// so an invoice without a class is rejected, and a setting of "A, B" yields the entry "
        /// B".
        /// </summary>
        private static bool IsValidClass(IInvoiceRet invoice)
        {
            if (UploadableQBClasses == null || UploadableQBClasses.Length == 0)
                return true;
            string invoiceClass = invoice.ClassRef?.FullName?.GetValue();
            return UploadableQBClasses.Contains(invoiceClass);
        }

        /// <summary>
        /// Same rule as the invoice overload, applied to the receipt's class.
        /// </summary>
        private static bool IsValidClass(ISalesReceiptRet receipt)
        {
            if (UploadableQBClasses == null || UploadableQBClasses.Length == 0)
                return true;
            string receiptClass = receipt.ClassRef?.FullName?.GetValue();
            return UploadableQBClasses.Contains(receiptClass);
        }

        public static Transaction FromInvoice(IInvoiceRet invoice, Customer customer, Provider provider)
        {
            var txnDate = invoice.TxnDate.GetValue();
            var timeModified = invoice.TimeModified.GetValue();
            // When the invoice was last modified on its transaction day, that modification time is
            // used; otherwise noon of the transaction date. Example: a transaction on day D
            // modified on D+2 at 09:15 gets D 12:00. The result is converted from zone time to UTC
            // and written in round-trip "o" format.
            var timestampStr = ((txnDate.Date == timeModified.Date) ? timeModified : txnDate.AddHours(12)) .FromZoneTimeToUniversalTime().ToString("o");

            return new Transaction
            {
                id = invoice.TxnID.GetValue(),
                timestamp = timestampStr,
                customer = customer,
                provider = provider,
                locationID = null,
                appointment = null
            };
        }

        public static IEnumerable<ISalesReceiptRet> GetQuickbooksSalesReceiptsDefault(DateTime fromDate, DateTime toDate, DateTime changedSince)
        {
            var msgSetRequest = QuickbooksConnection.CreateMsgSetRequest();
            var salesReceiptQuery = msgSetRequest.AppendSalesReceiptQueryRq();
            salesReceiptQuery.ORTxnQuery.TxnFilter.ORDateRangeFilter.ModifiedDateRangeFilter.FromModifiedDate.SetValue(changedSince, false);
            salesReceiptQuery.ORTxnQuery.TxnFilter.ORDateRangeFilter.ModifiedDateRangeFilter.ToModifiedDate.SetValue(toDate, false);
            var queryResponse = QuickbooksConnection.MakeRequest(msgSetRequest).ResponseList.GetAt(0);

            var responseReceiptList = new List<ISalesReceiptRet>();
            if (queryResponse.Detail != null && queryResponse.Type.GetValue() == ENResponseType.rtSalesReceiptQueryRs)
            {
                var receiptRetList = queryResponse.Detail as ISalesReceiptRetList;
                for (int i = 0; i < receiptRetList.Count; i++)
                {
                    responseReceiptList.Add(receiptRetList.GetAt(i));
                }
            }
            // Keeps receipts whose transaction date lies between the calendar days of fromDate and
            // toDate; toDate.Date is midnight, so a receipt on toDate's day passes only if its
            // TxnDate carries no time part.
            return responseReceiptList.Where((ISalesReceiptRet receipt) =>
            {
                var txnDate = receipt.TxnDate.GetValue();
                return fromDate.Date <= txnDate && txnDate <= toDate.Date;
            });
        }

        public static Transaction[] PopulateReceiptTransactions(IEnumerable<ISalesReceiptRet> receipts)
        {
            // Receipts without a customer reference are left out of the lookup, and the
            // "invalidID" fallback makes them fail ContainsKey, so the indexer below only sees
            // receipts with a resolved customer.
            var receiptCustomerIds = receipts.Select((receipt) => receipt.CustomerRef?.ListID?.GetValue()).Where(id => id != null).Distinct().ToList();
            Dictionary<string, Customer> customers = GetCustomersForTransaction(receiptCustomerIds);

            return receipts.Where(IsValidClass).Where((ISalesReceiptRet receipt) => customers.ContainsKey(receipt.CustomerRef?.ListID?.GetValue() ?? "invalidID")).Select((ISalesReceiptRet receipt) =>
            {
                Customer customer = customers[receipt.CustomerRef.ListID.GetValue()];
                return FromSalesReceipt(receipt, customer);
            }).ToArray();
        }

        public static Transaction FromSalesReceipt(ISalesReceiptRet receipt, Customer customer)
        {
            var txnDate = receipt.TxnDate.GetValue();
            var timeModified = receipt.TimeModified.GetValue();
            // Same timestamp rule as FromInvoice: the modification time when it falls on the
            // transaction day, else noon of the transaction date, converted to UTC.
            var timestampStr = ((txnDate.Date == timeModified.Date) ? timeModified : txnDate.AddHours(12)).FromZoneTimeToUniversalTime().ToString("o");

            return new Transaction
            {
                id = receipt.TxnID.GetValue(),
                timestamp = timestampStr,
                customer = customer,
                provider = null,
                locationID = null,
                appointment = null
            };
        }

        /// <summary>
        /// Returns an empty set, so hourly uploads send no customer updates.
        /// </summary>
        public static Customers GetRecentlyUpdatedCustomers(DateTime since, DateTime now)
        {
            return new Customers();
        }

        public static Dictionary<string, Customer> GetCustomersForUpdate(IEnumerable<string> patientIDs)
        {
            // Customer updates are not supported in Quickbooks
            return new Dictionary<string, Customer>();
        }

        /// <summary>
        /// Looks up customers, keeps one record per ListID, replaces each with its topmost parent
        /// (up to four lookups), drops inactive results, and keys the built Customer by the
        /// originally requested ID. Example: a sub-account X under parent P gives the entry X →
        /// Customer with id P. Deduplication keeps ToDictionary from meeting a repeated key.
        /// </summary>
        public static Dictionary<string, Customer> GetCustomersForTransaction(IEnumerable<string> customerRefs)
        {
            return ChangeCustomerRetsToParentRets(ToDistinctMappedCustomers(GetQuickbooksCustomers(customerRefs)), maxIterations: 4)
                .Where((mappedCustomer) => IsValidCustomer(mappedCustomer.MappedRet))
                .ToDictionary(mappedCustomer => mappedCustomer.OriginalId, mappedCustomer => CustomerFromCustomerRet(mappedCustomer.MappedRet));
        }

        /// <summary>
        /// Pairs the ID a transaction refers to with the customer record that currently stands in
        /// for it while parents are resolved.
        /// </summary>
        private struct MappedCustomer
        {
            public readonly string OriginalId;
            public CustomerRet MappedRet;

            public MappedCustomer(CustomerRet ret, string originalId = null)
            {
                // A new pair with no explicit originalId takes the record's own ListID.
                OriginalId = originalId ?? ret.ListID;
                MappedRet = ret;
            }
        }

        /// <summary>
        /// Groups by ListID and keeps the first record in each group.
        /// </summary>
        private static IEnumerable<MappedCustomer> ToDistinctMappedCustomers(this IEnumerable<CustomerRet> customerRets)
        {
            return customerRets.Select(customerRet => new MappedCustomer(customerRet))
                .GroupBy(mappedCustomer => mappedCustomer.OriginalId)
                .Select(sameCustomerGroup => sameCustomerGroup.First());
        }

        /// <summary>
        /// Each level sends one query for every parent ID at once. A customer whose parent comes
        /// back takes that record and keeps its original ID; one with no parent, or whose parent is
        /// not returned, keeps its current record. Recursion ends when no record has a parent or
        /// after maxIterations queries. For example, a three-level chain needs two queries, and the
        /// third call finds no parent IDs.
        /// </summary>
        private static IEnumerable<MappedCustomer> ChangeCustomerRetsToParentRets(this IEnumerable<MappedCustomer> mappedCustomers, int maxIterations)
        {
            var parentRefs = mappedCustomers.Select((mappedCustomer) => mappedCustomer.MappedRet.ParentRef?.ListID).Where(id => id != null);
            if (parentRefs.Count() == 0)
                return mappedCustomers;

            var parentRets = GetQuickbooksCustomers(parentRefs);
            var resultsWithChangedRets = mappedCustomers.Select(mappedCustomer => new MappedCustomer(
                parentRets.FirstOrDefault(ret => ret.ListID == mappedCustomer.MappedRet.ParentRef?.ListID) ?? mappedCustomer.MappedRet, mappedCustomer.OriginalId))
                .ToList();
            if (maxIterations <= 1)
                return resultsWithChangedRets;
            return ChangeCustomerRetsToParentRets(resultsWithChangedRets, maxIterations - 1);
        }

        public static IEnumerable<CustomerRet> GetQuickbooksCustomersDefault(IEnumerable<string> customerRefs)
        {
            // An empty ID list returns an empty array without sending a request.
            if (customerRefs.Count() > 0)
            {
                var msgSetRequest = QuickbooksConnection.CreateMsgSetRequest();

                var customerQuery = msgSetRequest.AppendCustomerQueryRq();
                customerRefs.ToList().ForEach(customerQuery.ORCustomerListQuery.ListIDList.Add);

                // The response is read as XML and deserialized into the model types rather than
                // walked through the QBFC objects. DTDs are ignored and no resolver is set, so no
                // external content is loaded.
                var responseXml = QuickbooksConnection.MakeRequest(msgSetRequest).ToXMLString();
                var serializer = new XmlSerializer(typeof(QBXML));
                using (TextReader reader = new StringReader(responseXml))
                using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                {
                    var qbxmlMsgsRs = ((QBXML)serializer.Deserialize(xmlReader))?.Item as QBXMLMsgsRs;
                    // The first non-null message item is taken as the customer query response; if
                    // any step along the way yields null, an empty array is returned.
                    var typedCustomerResult = qbxmlMsgsRs?.Items.Where(item => item != null).Cast<CustomerQueryRsType>().FirstOrDefault();
                    var customerListObject = typedCustomerResult?.CustomerRet;
                    return customerListObject ?? new CustomerRet[0];
                }
            }
            else
            {
                return new CustomerRet[0];
            }
        }

        public static bool IsValidCustomer(CustomerRet customer)
        {
            // A null customer or IsActive counts as inactive. bool.Parse accepts only "true" or
            // "false" in any letter case and throws on other text.
            return bool.Parse(customer?.IsActive ?? "false");
        }

        public static Customer CustomerUpdateFromCustomerRet(CustomerRet customerRet)
        {
            Customer customer = CustomerFromCustomerRet(customerRet);
            // Same as CustomerFromCustomerRet but without the since value.
            customer.since = null;
            return customer;
        }

        public static Customer CustomerFromCustomerRet(CustomerRet customerRet)
        {
            // The phone is the first non-blank of the "Mobile" additional contact, Phone and
            // AltPhone, in that order; it is null if all are blank.
            var phoneNum = new string[] { customerRet.AdditionalContactRef?.FirstOrDefault((contactRef) => contactRef.ContactName == "Mobile")?.ContactValue,
                customerRet.Phone, customerRet.AltPhone }.FirstOrDefault((number) => !string.IsNullOrWhiteSpace(number));
            // TimeCreated is parsed with DateTime.Parse under the current culture, then converted
            // to UTC; a null TimeCreated leaves since null.
            string since = (customerRet.TimeCreated == null) ? null : DateTime.Parse(customerRet.TimeCreated).FromZoneTimeToUniversalTime().ToString("o");

            return new Customer
            {
                id = customerRet.ListID,
                given = customerRet.FirstName,
                surname = customerRet.LastName,
                preferred = null,
                name = (customerRet.FirstName == null) ? customerRet.Name : null,
                email = customerRet.Email,
                phone = phoneNum,
                since = since,
            };
        }
        
        public static Dictionary<string, Provider> GetProviders(IEnumerable<string> providerIDs)
        {
            // Keys providers by ListID; ToDictionary throws if two returned employees share one.
            return GetQuickbooksProviders().AsEnumerable()
                .ToDictionary((IEmployeeRet provider) => provider.ListID.GetValue(),
                (IEmployeeRet provider) => new Provider { id = provider.ListID.GetValue(), name = provider.Name.GetValue() });
        }

        /// <summary>
        /// Cache for UseZeroBalance; null means the registry has not been read yet.
        /// </summary>
        public static bool? useZeroBalance = null;
        public static bool UseZeroBalance
        {
            get
            {
                if (!useZeroBalance.HasValue)
                {
                    // Read from the active state's location registry key. An absent value means
                    // false and is cached, while text other than true or false makes bool.Parse
                    // throw.
                    var useZeroBalanceValue = RegistryKeyUtil.GetRegistryValue(ClientState.GetActiveState().LocationRegistryKeyName, QuickbooksLoader.USERSETTING_ZERO_BALANCE);
                    useZeroBalance = (useZeroBalanceValue != null) ? bool.Parse(useZeroBalanceValue) : false;
                }
                return useZeroBalance ?? false;
            }
        }

        /// <summary>
        /// Cache for UploadableQBClasses. It stays null when the registry value is blank, so the
        /// registry is read again on each access until a value appears.
        /// </summary>
        private static string[] uploadableQBClasses = null;
        public static string[] UploadableQBClasses
        {
            get
            {
                if (uploadableQBClasses == null)
                {
                    var registryClasses = RegistryKeyUtil.GetRegistryValue(ClientState.GetActiveState().LocationRegistryKeyName, QuickbooksLoader.USERSETTING_UPLOADABLE_CLASSES);
                    if (!string.IsNullOrWhiteSpace(registryClasses))
                    {
                        // Entries are split on commas only, with no trimming or removal of blank
                        // entries.
                        uploadableQBClasses = registryClasses.Split(',') ?? new string[0];
                    }
                }
                return uploadableQBClasses;
            }
        }

        /// <summary>
        /// Returns an empty array, so the daily upload sends no locations.
        /// </summary>
        static Location[] GetLocations()
        {
            return new Location[0];
        }
    }
}
