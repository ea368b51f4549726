/*
 * Opens one shared ODBC connection to the Mitchell Manager SE SQL Server database and runs
 * commands over it. Connect creates the connection object once. Whenever that connection is
 * closed, Connect tries candidate connection strings in order: one from each of four registry
 * keys, then a default built from the machine name. ConstructCommand, ExecuteQuery and
 * ExecuteNonQuery all use the static connection, so Connect must run before them. Disconnect
 * closes the connection but keeps the object for the next Connect. Query results are copied row by
 * row into a DataTable whose columns are named after the reader's fields.
 */
using System;
using System.Data.Common;
using System.Data.Odbc;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace Valdavik
{
    public static class MitchellManagerSEConnection
    {
        private static OdbcConnection _connection;

        /// <summary>
        /// Command timeout in seconds, applied to every command built by ConstructCommand.
        /// </summary>
        public static int Timeout
        {
            get { return 30; }
        }

        public const string REGISTRY_KEY_BOT_M1SK = @"SOFTWARE\ODBC\ODBC.INI\BOT_M1SK";
        public const string REGISTRY_KEY_MITCHELL1 = @"SOFTWARE\ODBC\ODBC.INI\Mitchell1";
        public const string REGISTRY_KEY_VALDAVIK_MITCHELL = @"SOFTWARE\ODBC\ODBC.INI\Valdavik Mitchell";

        public static void Connect()
        {
            GetMitchellManagerSEConnection();
        }

        public static void Disconnect()
        {
            if (_connection != null && _connection.State == System.Data.ConnectionState.Open)
                _connection.Close();
        }

        public static bool IsConnected
        {
            get
            {
                return _connection != null && _connection.State == System.Data.ConnectionState.Open;
            }
        }

        /// <summary>
        /// The key's full ConnectString value wins. Only when it is blank is a string built from
        /// Server and Database, and both of those must be non-blank. Otherwise the blank or null
        /// ConnectString is returned, and FindAndOpenConnection filters it out.
        /// </summary>
        private static string GetConnectionStringFromRegistry(string regKey)
        {
            string connectionString = RegistryKeyUtil.FindRegistryValue(regKey, "ConnectString");
            if (String.IsNullOrWhiteSpace(connectionString))
            {
                string server = RegistryKeyUtil.FindRegistryValue(regKey, "Server");
                string database = RegistryKeyUtil.FindRegistryValue(regKey, "Database");
                if (!String.IsNullOrWhiteSpace(server) && !String.IsNullOrWhiteSpace(database))
                {
                    connectionString = BuildConnectionString(server, database);
                }
            }
            
            return connectionString;
        }

        public static string GetDefaultConnectionString()
        {
            // For a machine named SHOP01 this gives server SHOP01\SHOPSTREAM, a named SQL Server
            // instance on the local host.
            string server = Environment.MachineName + "\\SHOPSTREAM";
            string database = "ShopMgt";
            return BuildConnectionString(server, database);
        }

        private static string BuildConnectionString(string server, string database)
        {
            // The doubled braces are format escapes, so the result reads Driver={SQL
            // Server};Server=...;Database=...;Trusted_Connection=yes; and logs in with the Windows
            // account running the process.
            return string.Format("Driver={{SQL Server}};Server={0};Database={1};Trusted_Connection=yes;", server, database);
        }

        public static List<string> GetConnectionStrings()
        {
            // The list order is the search order: the client's own key first, then the three ODBC
            // data source keys, and the machine default last. The default is the only entry that
            // is never blank.
            return new List<string>
            {
                GetConnectionStringFromRegistry(ClientState.REGISTRY_KEY),
                GetConnectionStringFromRegistry(REGISTRY_KEY_BOT_M1SK),
                GetConnectionStringFromRegistry(REGISTRY_KEY_MITCHELL1),
                GetConnectionStringFromRegistry(REGISTRY_KEY_VALDAVIK_MITCHELL),
                GetDefaultConnectionString()
            };
        }

        private static void FindAndOpenConnection(List<string> connectionStrings)
        {
            // Blank entries from unset registry keys are dropped before the search.
            if (connectionStrings.Where(conn => !String.IsNullOrWhiteSpace(conn)).ToList().Count == 0)
                throw new Exception("Cannot connect to database. No connection strings detected.");

            // First stops at the first string that opens. A string whose Open throws gives way to
            // the next; only the machine default's exception, the last, leaves this method.
            connectionStrings.Where(conn => !String.IsNullOrWhiteSpace(conn)).ToList().First(conn =>
            {
                // Each attempt overwrites the previous string on the same object. That is allowed
                // because a failed attempt leaves the connection closed.
                _connection.ConnectionString = conn;
                try
                {
                    _connection.Open();
                }
                catch (Exception) when (conn != connectionStrings.Last())
                {
                    return false;
                }
                // If Open returns without throwing but the state is not Open, the search moves on
                // to the next string. If every remaining string returns false this way, First
                // itself throws.
                return _connection.State == ConnectionState.Open;
            });
        }

        private static DbConnection GetMitchellManagerSEConnection()
        {
            // The object is created lazily once and reused across every Connect and Disconnect
            // cycle.
            if (_connection == null)
            {
                _connection = GetConnectionObject();
            }

            // Only a Closed connection is reopened. Each reopen rebuilds the list from the
            // registry and restarts the search at the first key, so a changed registry value takes
            // effect on the next Connect.
            if (_connection.State == System.Data.ConnectionState.Closed)
            {
                FindAndOpenConnection(GetConnectionStrings());
            }
            return _connection;
        }

        private static OdbcConnection GetConnectionObject()
        {
            return new OdbcConnection();
        }

        public static OdbcCommand ConstructCommand(string queryText)
        {
            // _connection is null until Connect runs, so commands can only be built after Connect.
            OdbcCommand command = _connection.CreateCommand();
            command.CommandText = queryText;
            command.CommandTimeout = Timeout;
            return command;
        }

        public static DataTable ExecuteQuery(OdbcCommand command)
        {
            DataTable resultTable = new DataTable();
            // Attaching the shared connection here lets callers pass commands that were created
            // without one.
            command.Connection = _connection;
            DbDataReader reader = command.ExecuteReader();
            try
            {
                // Columns are built from the reader on the first row only, so a query that returns
                // no rows yields a table with no columns.
                bool headersDone = false;
                while (reader.Read())
                {
                    if (!headersDone)
                    {
                        BuildColumnData(resultTable, reader);
                        headersDone = true;
                    }
                    AddDataRow(resultTable, reader);
                }
            }
            finally
            {
                // The reader is closed even if copying a row throws, which frees the connection
                // for the next command.
                reader.Close();
            }

            return resultTable;
        }

        public static int ExecuteNonQuery(OdbcCommand command)
        {
            command.Connection = _connection;
            // Returns the provider's count of affected rows.
            return command.ExecuteNonQuery();
        }

        // set the column headers with proper names
        private static void BuildColumnData(DataTable table, DbDataReader reader)
        {
            // Each column gets the default DataColumn type, string, so every value copied into the
            // table is stored as text.
            for (int i = 0; i < reader.FieldCount; i++)
            {
                DataColumn column = new DataColumn();
                column.ColumnName = reader.GetName(i);
                table.Columns.Add(column);
            }
        }

        private static void AddDataRow(DataTable table, DbDataReader reader)
        {
            DataRow row = table.NewRow();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // A database null is skipped, leaving the new row's default DBNull, which
                // Field<string> later reads as null.
                if (reader[i] != DBNull.Value)
                    row[i] = reader[i];
            }
            table.Rows.Add(row);
        }
    }
}
