using System;
using System.Net;
using System.Diagnostics;

namespace Valdavik {
  /// <summary>Provides log output to the event log, the console and the remote logger.</summary>
  public static class Logger {
    public const string LOG_SOURCE = "Valdavik Upload Client";
    public const string LOG_NAME = "Valdavik";
    private static EventLog eventLog = new EventLog(LOG_NAME, ".", LOG_SOURCE);

    public static EventLogInstaller GetInstaller() {
      return new EventLogInstaller {
        Source = Logger.LOG_SOURCE,
        Log = Logger.LOG_NAME
      };
		}

    /// <summary>Logs an informational message</summary>
    public static void Log(string message, params object[] args) {
      string m = string.Format(message, args);
      // Only the event log entry carries the connection ID; console and remote copies do not.
      eventLog.WriteEntry(HttpConnection.ConnectionId + " " + m, EventLogEntryType.Information);
      Console.WriteLine("INFO: " + m);
      SendLogMessage(LogLevel.info, m);
    }

    /// <summary>Logs a warning message</summary>
    public static void Warning(string message) {
      eventLog.WriteEntry(
        HttpConnection.ConnectionId + " " + message,
        EventLogEntryType.Warning);
      Console.WriteLine("WARN: " + message);
      SendLogMessage(LogLevel.warn, message);
    }

    /// <summary>Logs an error message</summary>
    public static void Error(string message, params object[] args) {
      string m = string.Format(message, args);
      eventLog.WriteEntry(
        HttpConnection.ConnectionId + " " + m,
        EventLogEntryType.Error);
      Console.WriteLine("ERROR: " + m);
      SendLogMessage(LogLevel.error, m);
    }

    /// <summary>Logs an error message as a notification</summary>
    public static void Notify(string message, params object[] args) {
      string m = string.Format(message, args);
      eventLog.WriteEntry(
        HttpConnection.ConnectionId + " " + m,
        EventLogEntryType.Error);
      Console.WriteLine("ERROR: " + m);
      // Locally this is recorded as an error; only the remote level distinguishes a notification.
      SendLogMessage(LogLevel.notify, m);
    }

    public static void SetIntegrationStatusOK(string source, int transactionCount) {
      // A null or blank source records no status at all.
      if (!String.IsNullOrWhiteSpace(source)) {
        Log(string.Format("intgstatus {0} OK {1}", source, transactionCount));
      }
    }

    public static void SetIntegrationStatusError(string source) {
      if (!String.IsNullOrWhiteSpace(source)) {
        Error(string.Format("intgstatus {0} ERROR", source));
      }
    }

    /// <summary>
    /// Sends a log level and message to the server. This is fire-and-forget, so any errors are 
    /// silently ignored.
    /// </summary>
    private static void SendLogMessage(LogLevel level, string message) {
      // Failures are written straight to eventLog rather than through Warning or Error, because
      // those call SendLogMessage again and a failing send would recurse.
      try {
        ClientState state = ClientState.GetActiveState();
        // Without credentials the message stays in the event log and console only.
        if (!state.HasHttpCredentials) {
          // Can't send log messages without global key, lane key, and business/location ID.
          return;
        }

        LogMessage body = new LogMessage {
          businessID = state.BusinessID,
          locationID = state.LocationID,
          level = level.ToString(),
          message = message
        };

        // Fire and forget. If it fails, oh well!
        HttpConnection.SendPostRequest("https://connect-api.valdavik.example/logger/v1/log", body,
          HttpStatusCode.OK, null);

      } catch (Exception x) {
        // But catch exceptions so they don't percolate up!
        eventLog.WriteEntry(x.ToString(), EventLogEntryType.Warning);
      }
    }
  }
}
