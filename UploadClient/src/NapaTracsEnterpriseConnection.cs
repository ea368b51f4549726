/*
 * Opens one static ODBC connection to a NAPA TRACS Enterprise SQL Server database and runs
 * commands over it. The connection object is created lazily. On Connect it is opened from the
 * client's registry key or else a default local TRACSSE instance, and every command shares it.
 * ConstructCommand and ExecuteQuery need Connect to have run. Disconnect closes the connection but
 * keeps the object. Query results are copied into a DataTable whose columns come from the first
 * row.
 */
using System;
using System.Data.Common;
using System.Data.Odbc;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace Valdavik
{
    public static class NapaTracsEnterpriseConnection
    {
        private static OdbcConnection _connection;

        /// <summary>
        /// Seconds, applied only by ConstructCommand. Commands created with new OdbcCommand keep
        /// the provider default.
        /// </summary>
        public static int Timeout
        {
            get { return 30; }
        }

        public static void Connect()
        {
            GetNapaTracsEnterpriseConnection();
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
        /// ConnectString wins. Otherwise Server and Database must both be non-blank to build a
        /// string, and a blank result is filtered out before connecting.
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
            // For a machine named SHOP01 the server is SHOP01\TRACSSE and the database Tracs.
            string server = Environment.MachineName + "\\TRACSSE";
            string database = "Tracs";
            return BuildConnectionString(server, database);
        }

        private static string BuildConnectionString(string server, string database)
        {
            // The {{ and }} are format escapes that produce the literal {SQL Server} driver name.
            // Trusted_Connection logs in with the Windows account of the process.
            return string.Format("Driver={{SQL Server}};Server={0};Database={1};Trusted_Connection=yes;", server, database);
        }

        public static List<string> GetConnectionStrings()
        {
            // Two candidates in order: the client's registry key, then the machine default.
            return new List<string>
            {
                GetConnectionStringFromRegistry(ClientState.REGISTRY_KEY),
                GetDefaultConnectionString()
            };
        }

        private static void FindAndOpenConnection(List<string> connectionStrings)
        {
            if (connectionStrings.Where(conn => !String.IsNullOrWhiteSpace(conn)).ToList().Count == 0)
                throw new Exception("Cannot connect to database. No connection strings detected.");

            // Strings are tried in order, and First stops at the one that opens. Nothing catches
            // here, so an exception from Open on the registry string leaves Connect and the
            // default is not tried.
            connectionStrings.Where(conn => !String.IsNullOrWhiteSpace(conn)).ToList().First(conn =>
            {
                // Set while the connection is closed, since an open connection does not accept a
                // new ConnectionString.
                _connection.ConnectionString = conn;
                _connection.Open();
                return _connection.State == ConnectionState.Open;
            });
        }

        private static DbConnection GetNapaTracsEnterpriseConnection()
        {
            if (_connection == null)
            {
                _connection = GetConnectionObject();
            }
            // Only a Closed connection is reopened, and the list is rebuilt from the registry each
            // time.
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
            // _connection is null until Connect runs, so this must come after Connect.
            OdbcCommand command = _connection.CreateCommand();
            command.CommandText = queryText;
            command.CommandTimeout = Timeout;
            return command;
        }

        public static DataTable ExecuteQuery(OdbcCommand command)
        {
            DataTable resultTable = new DataTable();
            // Attaching the shared connection here lets commands created with new OdbcCommand, as
            // in the client's customer queries, run.
            command.Connection = _connection;
            DbDataReader reader = command.ExecuteReader();
            try
            {
                // Columns come from the first row only, so an empty result has no columns and no
                // rows.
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
                // Closed in finally so a failed copy does not leave the reader holding the
                // connection.
                reader.Close();
            }

            return resultTable;
        }

        // set the column headers with proper names
        private static void BuildColumnData(DataTable table, DbDataReader reader)
        {
            // The default DataColumn type is string, so values are stored as text; the client
            // reads them with Field<string> for that reason.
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
                // DBNull is skipped, leaving the row's default DBNull, which Field<string> reads
                // as null.
                if (reader[i] != DBNull.Value)
                    row[i] = reader[i];
            }
            table.Rows.Add(row);
        }
    }
}
