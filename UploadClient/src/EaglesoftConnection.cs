/*
 * Keeps one shared ODBC connection to the Eaglesoft database, found by trying candidate connection
 * strings in turn, and runs commands into DataTables. Connect gathers up to three candidates from
 * the registry, decrypting one with the given passphrase, and opens the first that works, but only
 * while the connection is closed. ConstructCommand and ExecuteQuery use the shared connection
 * directly, so Connect must run first. Results are copied row by row into columns named from the
 * reader, with null fields left as DBNull.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Linq;

namespace Valdavik
{
    public static class EaglesoftConnection
    {
        /// <summary>
        /// Created once and reused; Disconnect closes it without clearing it, so the next Connect
        /// reruns the search on the same object.
        /// </summary>
        private static OdbcConnection _connection;
        /// <summary>
        /// Used only for Eaglesoft's own ConnectString under HKEY_LOCAL_MACHINE; the other two
        /// candidates come from ClientState.REGISTRY_KEY.
        /// </summary>
        public const string REGISTRY_KEY = @"SOFTWARE\Eaglesoft\Database";

        public static int Timeout
        {
            get
            {
                return 30;
            }
        }

        public static void Connect(string encryptPassphrase)
        {
            GetEaglesoftConnection(encryptPassphrase);
        }

        public static void Disconnect()
        {
            if (_connection != null && _connection.State == ConnectionState.Open)
            {
                _connection.Close();
            }
        }

        /// <summary>
        /// Order sets priority: the decrypted DataString first, then this program's plain
        /// ConnectString, then Eaglesoft's own; null or blank entries are dropped, so the list may
        /// be empty.
        /// </summary>
        public static List<string> GetConnectionStrings(string encryptPassphrase)
        {
            return new List<string>() {
                    GetEncryptedConnectionString(encryptPassphrase),
                    RegistryKeyUtil.FindRegistryValue(ClientState.REGISTRY_KEY, "ConnectString"),
                    GetConnectionStringFromEaglesoftRegistryKey()
            }.Where(conn => !string.IsNullOrWhiteSpace(conn)).ToList();

        }

        /// <summary>
        /// Returns null without decrypting when either the stored value or the passphrase is blank.
        /// </summary>
        public static string GetEncryptedConnectionString(string passphrase)
        {
            var encryptedConnectionString = RegistryKeyUtil.FindRegistryValue(ClientState.REGISTRY_KEY, "DataString");
            return string.IsNullOrWhiteSpace(encryptedConnectionString) || string.IsNullOrWhiteSpace(passphrase) ?
                null :
                Encryption.DecryptString(encryptedConnectionString, passphrase);
        }

        private static string GetConnectionStringFromEaglesoftRegistryKey()
        {

            using (var key = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY))
            {
                // A missing key or value gives null, which GetConnectionStrings then drops.
                return key == null ? null : (string)key.GetValue("ConnectString");
            }
        }

        private static void FindAndOpenConnection(List<string> connectionStrings)
        {
            // An empty list fails here with a clear message rather than in First.
            if (connectionStrings.Count == 0)
            {
                throw new Exception("Cannot connect to database. No connection strings detected.");
            }
            // Open either leaves the connection open, ending the search at that candidate, or
            // throws, and the next candidate is tried. Only the last candidate's exception leaves
            // First.
            var connectionWorks = connectionStrings.First(conn =>
            {
                _connection.ConnectionString = conn;
                try
                {
                    _connection.Open();
                }
                catch (Exception) when (conn != connectionStrings.Last())
                {
                    return false;
                }
                // An Open that returns without throwing but leaves the state not Open moves on to
                // the next candidate; if that happens on the last one too, First throws
                // InvalidOperationException.
                return _connection.State == ConnectionState.Open;
            });
        }

        private static DbConnection GetEaglesoftConnection(string encryptPassphrase)
        {
            if (_connection == null)
            {
                _connection = GetConnectionObject();
            }

            // An open connection is reused as is, so a different passphrase passed later has no
            // effect until Disconnect.
            if (_connection.State == ConnectionState.Closed)
            {
                FindAndOpenConnection(GetConnectionStrings(encryptPassphrase));
            }

            return _connection;
        }

        private static OdbcConnection GetConnectionObject()
        {
            return new OdbcConnection();
        }

        /// <summary>
        /// Throws NullReferenceException if Connect has never run; every command gets the 30-second
        /// Timeout.
        /// </summary>
        public static OdbcCommand ConstructCommand(string queryText)
        {
            var command = _connection.CreateCommand();
            command.CommandText = queryText;
            command.CommandTimeout = Timeout;
            return command;
        }

        public static DataTable ExecuteQuery(OdbcCommand command)
        {
            DataTable result = new DataTable();
            command.Connection = _connection;
            var reader = command.ExecuteReader();
            try
            {
                // Columns are created from the first row, so an empty result has no columns as
                // well as no rows.
                bool first = false;
                while (reader.Read())
                {
                    if (!first)
                    {
                        BuildColumnData(result, reader);
                        first = true;
                    }
                    AddDataRow(result, reader);
                }
            }
            finally
            {
                reader.Close();
            }
            return result;
        }
        private static void BuildColumnData(DataTable table, DbDataReader reader)
        {
            // reader defines what the result columns should be
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // No DataType is set, so DataColumn's default of string applies and values are
                // stored as text.
                DataColumn col = new DataColumn();
                col.ColumnName = reader.GetName(i);
                table.Columns.Add(col);
            }
        }

        private static void AddDataRow(DataTable table, DbDataReader reader)
        {
            DataRow row = table.NewRow();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // Null fields are skipped and stay DBNull, which a new row starts with.
                if (reader[i] != DBNull.Value)
                {
                    row[i] = reader[i]; // read the entire value into row
                }
            }
            table.Rows.Add(row);
        }
    }
}
