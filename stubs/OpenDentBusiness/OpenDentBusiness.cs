// Stand-in for Open Dental's OpenDentBusiness.dll, which can't be had: only the members the
// Upload Client calls, reading the appointment, patient and provider tables of a MySQL or MariaDB
// database over ODBC (the driver is the one the environment variable OPENDENTAL_ODBC_DRIVER names,
// "MariaDB Unicode" by default). stubs/databases/mariadb/opendental.sql makes such a database, and
// DentalConfig.xml, deployed beside this library in the install folder, names it.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Linq;

namespace OpenDentBusiness
{
  public enum DatabaseType { MySql, Oracle }

  public enum ApptStatus { None, Scheduled, Complete, UnschedList, ASAP, Broken, Planned, PtNote, PtNoteCompleted }

  public enum PatientStatus { Patient, NonPatient, Inactive, Archived, Deleted, Deceased, Prospective }

  public enum ContactMethod { None, DoNotCall, HmPhone, WkPhone, WirelessPh, Email, SeeNotes, Mail, TextMessage }

  public enum DefCat { ApptConfirmed = 2 }

  public class Def
  {
    public long DefNum;
    public string ItemValue;
  }

  public class DataConnection
  {
    static string connectionString;

    public static DatabaseType DBtype { get; set; }

    public void SetDb(string server, string db, string user, string password, string userLow, string passLow, DatabaseType dbtype)
    {
      if (dbtype != DatabaseType.MySql)
        throw new NotSupportedException("Only MySQL databases are supported.");
      var driver = Environment.GetEnvironmentVariable("OPENDENTAL_ODBC_DRIVER") ?? "MariaDB Unicode";
      connectionString = string.Format("Driver={{{0}}};Server={1};Database={2};Uid={3};Pwd={4};", driver, server, db, user, password);
      DBtype = dbtype;
    }

    internal static List<T> Query<T>(string sql, Func<DataRow, T> read, params object[] values)
    {
      if (connectionString == null)
        throw new InvalidOperationException("No database was set.");
      using (var connection = new OdbcConnection(connectionString))
      using (var command = new OdbcCommand(sql, connection))
      {
        foreach (var value in values)
          command.Parameters.AddWithValue("?", value);
        var table = new DataTable();
        connection.Open();
        using (var reader = command.ExecuteReader())
          table.Load(reader);
        return table.Rows.Cast<DataRow>().Select(read).ToList();
      }
    }

    internal static string InList(ICollection<long> numbers)
    {
      return numbers.Count == 0 ? "NULL" : string.Join(",", numbers.Select(n => "?"));
    }

    internal static DateTime Date(DataRow row, string column)
    {
      return row[column] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row[column]);
    }

    internal static string Text(DataRow row, string column)
    {
      return row[column] == DBNull.Value ? null : Convert.ToString(row[column]);
    }
  }

  public class Appointment
  {
    public long AptNum;
    public long PatNum;
    public long ProvNum;
    public long ClinicNum;
    public ApptStatus AptStatus;
    public DateTime AptDateTime;

    internal static Appointment Read(DataRow row)
    {
      return new Appointment
      {
        AptNum = Convert.ToInt64(row["AptNum"]),
        PatNum = Convert.ToInt64(row["PatNum"]),
        ProvNum = Convert.ToInt64(row["ProvNum"]),
        ClinicNum = Convert.ToInt64(row["ClinicNum"]),
        AptStatus = (ApptStatus)Convert.ToInt32(row["AptStatus"]),
        AptDateTime = DataConnection.Date(row, "AptDateTime"),
      };
    }
  }

  public static class Appointments
  {
    /// <summary>The appointments from the start of dateStart's day to the end of dateEnd's.</summary>
    public static Appointment[] GetForPeriod(DateTime dateStart, DateTime dateEnd)
    {
      return DataConnection.Query("SELECT * FROM appointment WHERE AptDateTime >= ? AND AptDateTime < ?",
        Appointment.Read, dateStart.Date, dateEnd.Date.AddDays(1)).ToArray();
    }

    /// <summary>The appointments changed since changedSince, none of them dated before excludeOlderThan.</summary>
    public static List<Appointment> GetChangedSince(DateTime changedSince, DateTime excludeOlderThan)
    {
      return DataConnection.Query("SELECT * FROM appointment WHERE DateTStamp > ? AND AptDateTime > ?",
        Appointment.Read, changedSince, excludeOlderThan);
    }
  }

  public class Patient
  {
    public long PatNum;
    public string LName;
    public string FName;
    public string Preferred;
    public string HmPhone;
    public string WkPhone;
    public string WirelessPhone;
    public string Email;
    public DateTime Birthdate;
    public DateTime DateFirstVisit;
    public PatientStatus PatStatus;
    public ContactMethod PreferContactMethod;

    internal static Patient Read(DataRow row)
    {
      return new Patient
      {
        PatNum = Convert.ToInt64(row["PatNum"]),
        LName = DataConnection.Text(row, "LName"),
        FName = DataConnection.Text(row, "FName"),
        Preferred = DataConnection.Text(row, "Preferred"),
        HmPhone = DataConnection.Text(row, "HmPhone"),
        WkPhone = DataConnection.Text(row, "WkPhone"),
        WirelessPhone = DataConnection.Text(row, "WirelessPhone"),
        Email = DataConnection.Text(row, "Email"),
        Birthdate = DataConnection.Date(row, "Birthdate"),
        DateFirstVisit = DataConnection.Date(row, "DateFirstVisit"),
        PatStatus = (PatientStatus)Convert.ToInt32(row["PatStatus"]),
        PreferContactMethod = (ContactMethod)Convert.ToInt32(row["PreferContactMethod"]),
      };
    }
  }

  public static class Patients
  {
    public static long[] GetAllPatNums()
    {
      return DataConnection.Query("SELECT PatNum FROM patient", row => Convert.ToInt64(row["PatNum"])).ToArray();
    }

    public static List<Patient> GetChangedSince(DateTime changedSince)
    {
      return DataConnection.Query("SELECT * FROM patient WHERE DateTStamp > ?", Patient.Read, changedSince);
    }

    public static Patient[] GetMultPats(List<long> patNums)
    {
      return DataConnection.Query("SELECT * FROM patient WHERE PatNum IN (" + DataConnection.InList(patNums) + ")",
        Patient.Read, patNums.Cast<object>().ToArray()).ToArray();
    }
  }

  public class Provider
  {
    public long ProvNum;
    public string FName;
    public string MI;
    public string LName;
    public string Suffix;
    public bool IsHidden;

    /// <summary>"First M. Last, Suffix", leaving out what is blank.</summary>
    public string GetFormalName()
    {
      var name = string.Join(" ", new[] { FName, string.IsNullOrEmpty(MI) ? null : MI.TrimEnd('.') + ".", LName }.Where(s => !string.IsNullOrEmpty(s)));
      return string.IsNullOrEmpty(Suffix) ? name : name + ", " + Suffix;
    }
  }

  public static class Providers
  {
    public static List<Provider> GetMultProviders(List<long> provNums)
    {
      return DataConnection.Query("SELECT * FROM provider WHERE ProvNum IN (" + DataConnection.InList(provNums) + ")", row => new Provider
      {
        ProvNum = Convert.ToInt64(row["ProvNum"]),
        FName = DataConnection.Text(row, "FName"),
        MI = DataConnection.Text(row, "MI"),
        LName = DataConnection.Text(row, "LName"),
        Suffix = DataConnection.Text(row, "Suffix"),
        IsHidden = Convert.ToBoolean(row["IsHidden"]),
      }, provNums.Cast<object>().ToArray());
    }
  }
}
