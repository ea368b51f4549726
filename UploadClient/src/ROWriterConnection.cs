using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Linq;

namespace Valdavik
{
    /// <summary>
    /// One shared ODBC connection to the R.O. Writer database serves the whole process, as in
    /// MitchellManagerSEConnection: Connect must run before ConstructCommand.
    /// </summary>
    public static class ROWriterConnection
    {
        private static OdbcConnection _connection;

        public static int Timeout
        {
            get { return 30; }
        }

        public static void Connect()
        {
            if (_connection == null)
                _connection = new OdbcConnection();

            // Only a Closed connection is reopened; an open one is reused as it is.
            if (_connection.State == ConnectionState.Closed)
                FindAndOpenConnection(GetConnectionStrings());
        }

        public static void Disconnect()
        {
            if (_connection != null && _connection.State == ConnectionState.Open)
                _connection.Close();
        }

        /// <summary>
        /// True when the connection opened is to SQL Server, whose drivers are SQLSRV32,
        /// SQLNCLI and MSODBCSQL; R.O. Writer's other databases take another dialect.
        /// </summary>
        public static bool IsSQLServerConnection
        {
            get
            {
                Connect();
                var driver = _connection.Driver.ToUpperInvariant();
                return driver.Contains("SQLSRV") || driver.Contains("SQLNCLI") || driver.Contains("MSODBCSQL");
            }
        }

        /// <summary>
        /// The Upload Client key's ConnectString, else one built from its Server and Database.
        /// </summary>
        public static List<string> GetConnectionStrings()
        {
            string connectionString = RegistryKeyUtil.FindRegistryValue(ClientState.REGISTRY_KEY, "ConnectString");
            if (String.IsNullOrWhiteSpace(connectionString))
            {
                string server = RegistryKeyUtil.FindRegistryValue(ClientState.REGISTRY_KEY, "Server");
                string database = RegistryKeyUtil.FindRegistryValue(ClientState.REGISTRY_KEY, "Database");
                if (!String.IsNullOrWhiteSpace(server) && !String.IsNullOrWhiteSpace(database))
                    connectionString = string.Format("Driver={{SQL Server}};Server={0};Database={1};Trusted_Connection=yes;", server, database);
            }
            return new List<string> { connectionString }.Where(conn => !String.IsNullOrWhiteSpace(conn)).ToList();
        }

        private static void FindAndOpenConnection(List<string> connectionStrings)
        {
            if (connectionStrings.Count == 0)
                throw new Exception("Cannot connect to database. No connection strings detected.");

            connectionStrings.First(conn =>
            {
                _connection.ConnectionString = conn;
                _connection.Open();
                return _connection.State == ConnectionState.Open;
            });
        }

        public static OdbcCommand ConstructCommand(string queryText)
        {
            OdbcCommand command = _connection.CreateCommand();
            command.CommandText = queryText;
            command.CommandTimeout = Timeout;
            return command;
        }

        /// <summary>
        /// Every value arrives as text, as MitchellManagerSEConnection.ExecuteQuery gives it.
        /// </summary>
        public static DataTable ExecuteQuery(OdbcCommand command)
        {
            command.Connection = _connection;
            var resultTable = new DataTable();
            using (DbDataReader reader = command.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                    resultTable.Columns.Add(reader.GetName(i));
                while (reader.Read())
                {
                    DataRow row = resultTable.NewRow();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        if (reader[i] != DBNull.Value)
                            row[i] = reader[i];
                    }
                    resultTable.Rows.Add(row);
                }
            }
            return resultTable;
        }
    }
}
