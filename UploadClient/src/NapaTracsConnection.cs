namespace Valdavik {
  using FirebirdSql.Data.FirebirdClient;
  using System.Data;
  using System.Collections.Generic;
  using Microsoft.Win32;
  using System.Linq;
  using System;
  using System.Data.Common;
  using System.Text;

  /// <summary>
  /// Handles all connections and data access to the NapaTracs repair shop management system DB
  /// </summary>
  public static class NapaTracsConnection {

    public const string REGISTRY_KEY_NAPA_TRACS = @"SOFTWARE\NAPA\TRACS";

    /// <summary>
    /// One shared connection for the whole process. Every query runs on whatever connection Connect
    /// last opened.
    /// </summary>
    private static FbConnection _connection;
    
    /// <summary>
    /// Connect to the NapaTracs Firebird DB, reconnecting if already connected
    /// </summary>
    public static void Connect() {
      // Any open connection is closed first, so Connect always starts from a fresh connection.
      if (IsConnected()) {
        Disconnect();
      }

      // The registry ConnectString wins when set. The built default is never blank, so First()
      // always finds one.
      string connectString = GetConnectionStrings().Where(c => !String.IsNullOrWhiteSpace(c)).First();
      _connection = new FbConnection(connectString);
      _connection.Open();
    }

    public static void Disconnect() {
      if (IsConnected()) {
        _connection.Close();
        _connection = null;
      }
    }

    /// <summary>
    /// Check if we already have an open connect, returned false if _connection is not open and ready
    /// to execute commands.
    /// </summary>
    public static bool IsConnected() {
      return _connection != null && _connection.State == System.Data.ConnectionState.Open;
    }

    public static string GetFirebirdDefaultUser() {
      var bytes = System.Convert.FromBase64String("U1lTREJB");
      return Encoding.UTF8.GetString(bytes);
    }

    public static string GetFirebirdDefaultPwd() {
      var bytes = System.Convert.FromBase64String("UExBQ0VIT0xERVI=");
      return Encoding.UTF8.GetString(bytes);
    }

    public static string GetNapaTracsDefaultUser() {
      var bytes = System.Convert.FromBase64String("VFJBQ1M=");
      return Encoding.UTF8.GetString(bytes);
    }

    public static string GetNapaTracsDefaultPwd() {
      var bytes = System.Convert.FromBase64String("UExBQ0VIT0xERVI=");
      return Encoding.UTF8.GetString(bytes);
    }

    private static string BuildConnectionString(string user, string password, string serverPath) {
      // Always a local server. serverPath comes straight from the TRACS ServerPath registry value.
      return string.Format("Server=localhost;User={0};Password={1};Database={2}", user, password, serverPath);
    }

    public static List<string> GetConnectionStrings() {
      return new List<string> {
                RegistryKeyUtil.FindRegistryValue(ClientState.REGISTRY_KEY, "ConnectString"),  // check first if we have a string set
                BuildConnectionString(GetNapaTracsDefaultUser(), GetNapaTracsDefaultPwd(), RegistryKeyUtil.FindRegistryValue(REGISTRY_KEY_NAPA_TRACS, "ServerPath"))  // next try default connect
            };
    }

    /// <summary>
    /// Create a plain text command for the given query
    /// </summary>
    public static FbCommand ConstructCommand(string queryText) {
      return new FbCommand {
        CommandText = queryText,
        CommandType = CommandType.Text
      };
    }

    /// <summary>
    /// Execute a database query. Append a list of parameters, which will be passed to the query context in their specified order.
    /// Returns a DataTable with a variety of different data values.
    /// </summary>
    public static DataTable ExecuteQuery(string queryText, params object[] args) {
      var table = new DataTable();
      FbCommand command = ConstructCommand(queryText);

      //construct aliased parameters to the constructed command
      for (var i = 0; i < args.Length; i++) {
        // Parameters are named by position, so @arg1 is args[0]. Query text must use @argN in the
        // same order as args.
        command.Parameters.Add(new FbParameter {
          ParameterName = String.Format("@arg{0}", i + 1),
          FbDbType = MapObjectTypeToDbType(args[i]),
          Value = args[i]
        });
      }

      // Must be set after Connect. Before that, or after Disconnect, _connection is null.
      command.Connection = _connection;

      DbDataReader reader = command.ExecuteReader();
      try {
        var buildColumnsData = false;

        // Columns are built from the first row. An empty result gives a table with no columns, but
        // callers read fields only through rows, so none are looked up.
        while (reader.Read()) {
          if (!buildColumnsData) {
            BuildColumnData(table, reader);
            buildColumnsData = true;
          }
          AddDataRow(table, reader);
        }
      } finally {
        reader.Close();
      }
      return table;
    }
    
    /// <summary>
    /// Convert an arg list object to a FbDbType required for command parameters by native C# type
    /// </summary>
    public static FbDbType MapObjectTypeToDbType(object obj) {
      if (obj is DateTime) {
        return FbDbType.Date;
      } else if (obj is Int32) {
        return FbDbType.Integer;
      } else {
        return FbDbType.Text;
      }
    }


    /// <summary>
    /// Append the columns to an existing DataTable based on the result of a DbDataReader
    /// </summary>
    private static void BuildColumnData(DataTable table, DbDataReader reader) {
      for (int i = 0; i < reader.FieldCount; i++) {
        // A new DataColumn defaults to type string, so every value, dates and counts included, is
        // stored in its string form.
        var col = new DataColumn();
        col.ColumnName = reader.GetName(i);
        table.Columns.Add(col);
      }
    }

    /// <summary>
    /// Append a row to an existing DataTable based on the result of a DbDataReader.  This DataTable's columns
    /// are already built from the BuildColumnData function call.  For consistency, always use BuildColumnData
    /// to populate a DataTable prior to calling the AddDataRow.  This ensures that the order of the columns and 
    /// row data is maintained.
    /// </summary>
    private static void AddDataRow(DataTable table, DbDataReader reader) {
      var row = table.NewRow();
      for (int i = 0; i < reader.FieldCount; i++) {
        // Skipping DBNull leaves the column at its default, so Field<string> later returns null
        // for it.
        if (reader[i] != DBNull.Value) { 
          row[i] = reader[i];
        }
      }
      table.Rows.Add(row);
    }
  }
}
