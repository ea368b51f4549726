/*
 * Writes each message to three places: the Windows event log under its own source, the console
 * with a level prefix, and a remote logging API as JSON. The four public methods differ only in
 * event type, console prefix and the LogLevel they send; Notify uses the error entry type but the
 * notify level. Both remote and local failures are swallowed, so logging does not throw to the
 * caller, and remote failures are recorded locally as warnings. LoggedToApi records that at least
 * one remote post succeeded.
 */
using Valdavik;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;

namespace Valdavik
{
    /// <summary>
    /// Body of the POST to the log API. locationID is left out of the JSON while it is null, and
    /// nothing here sets it.
    /// </summary>
    [DataContract]
    public class LogMessage
    {
        [DataMember(IsRequired = true)]
        public string businessID;

        [DataMember(EmitDefaultValue = false)]
        public string locationID;

        [DataMember(IsRequired = true)]
        public string level;

        [DataMember(IsRequired = true)]
        public string message;
    }

    public static class Logger
    {

        public const string LOG_SOURCE = "Valdavik Updater";

        public const string LOG_NAME = "Valdavik";

        /// <summary>
        /// Set once the source check has passed, so the source lookup happens once per process. If
        /// the check throws, the flag stays false and the check is retried on the next write.
        /// </summary>
        private static bool logCreated = false;

        /// <summary>
        /// Becomes true only after a post returns 200 and is never reset here; the setup command
        /// fails while it is still false.
        /// </summary>
        public static bool LoggedToApi { get; set; }

        /// <summary>
        /// Log a message that is purely informative, such as progress on a process, without any actionable content.
        /// </summary>
        public static void Log(string message, params object[] args)
        {
            var formattedMessage = FormatMessage(message, args);
            WriteLocalEvent(EventLogEntryType.Information, formattedMessage);
            Console.WriteLine($"INFO: {formattedMessage}");
            SendLogMessage(LogLevel.info, formattedMessage);
        }

        /// <summary>
        /// Log a warning about a process.
        /// </summary>
        public static void Warning(string message, params object[] args)
        {
            var formattedMessage = FormatMessage(message, args);
            WriteLocalEvent(EventLogEntryType.Warning, formattedMessage);
            Console.WriteLine($"WARN: {formattedMessage}");
            SendLogMessage(LogLevel.warn, formattedMessage);
        }

        /// <summary>
        /// Log an error.
        /// </summary>
        public static void Error(string message, params object[] args)
        {
            var formattedMessage = FormatMessage(message, args);
            WriteLocalEvent(EventLogEntryType.Error, formattedMessage);
            Console.WriteLine($"ERROR: {formattedMessage}");
            SendLogMessage(LogLevel.error, formattedMessage);
        }

        /// <summary>
        /// Log an error at notify level, so that Valdavik can be notified of critical failures.
        /// </summary>
        public static void Notify(string message, params object[] args)
        {
            var formattedMessage = FormatMessage(message, args);
            WriteLocalEvent(EventLogEntryType.Error, formattedMessage);
            Console.WriteLine($"ERROR: {formattedMessage}");
            SendLogMessage(LogLevel.notify, formattedMessage);
        }

        /// <summary>
        /// Falls back when string.Format throws. For example, "Got {0} {1}" with the single
        /// argument "x" gives "Got {0} {1}|x", and a message with stray braces and no arguments,
        /// such as exception text, is kept unchanged. The fallback first logs a warning of its own
        /// through the full pipeline.
        /// </summary>
        private static string FormatMessage(string message, params object[] args)
        {
            string formattedMessage = null;
            try
            {
                formattedMessage = string.Format(message, args);
            }
            catch
            {
                Warning("Failed to properly format string from log, sending log without formatting.");
                var everything = new object[] { message }.Concat(args).ToArray();
                formattedMessage = string.Join("|", everything);
            }

            return formattedMessage;
        }

        /// <summary>
        /// Returns without sending when the active state has no HTTP credentials, which leaves
        /// LoggedToApi unchanged. Otherwise every log call makes its own blocking POST.
        /// </summary>
        private static void SendLogMessage(LogLevel level, string message)
        {
            try
            {
                var state = UpdaterState.GetActiveState();
                if (!state.HasHttpCredentials)
                    return;

                var logMessage = new LogMessage
                {
                    businessID = state.BusinessID,
                    level = level.ToString(),
                    message = message,
                };
                HttpConnection.SendPostRequest("https://connect-api.vendor.example/logger/v1/log", logMessage, HttpStatusCode.OK);
                LoggedToApi = true;
            }
            catch (Exception e)
            {
                // The exception is written straight to the event log rather than through Log,
                // which would post again and could hit the same failure.
                WriteLocalEvent(EventLogEntryType.Warning, e.ToString());
            }
        }

        private static void WriteLocalEvent(EventLogEntryType entryType, string message)
        {
            try
            {
                // Creating an event source needs administrator rights; if it fails, the catch
                // below drops the entry.
                if (!logCreated)
                {
                    if (!EventLog.SourceExists(LOG_SOURCE))
                        EventLog.CreateEventSource(LOG_SOURCE, LOG_NAME);
                    logCreated = true;
                }

                // Each entry starts with the ConnectionId so it can be matched with the
                // X-Request-Id the server received.
                EventLog.WriteEntry(LOG_SOURCE, $"{HttpConnection.ConnectionId} {message}", entryType);
            }
            catch
            {
                /* Suppress errors in saving locally */
            }
        }
    }
}
