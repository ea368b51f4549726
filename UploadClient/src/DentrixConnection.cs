/*
 * Keeps one shared ODBC connection to the Dentrix database and turns query commands into
 * DataTables. Connect stores the password and opens the connection; each time the connection is
 * found closed, it asks DentrixAPI.GetConnectionString for a fresh connection string built from
 * the fixed user name. ConstructCommand and ExecuteQuery both use that shared connection directly,
 * so Connect must run before either. Results are read row by row through the ReaderSafe path,
 * which copies only non-null fields into columns named by the reader.
 */
using OpenDentBusiness;
using System;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;

namespace Valdavik
{
    public static class DentrixConnection
    {
        public static string DB => "DentrixSQL";
        public static string UserName => "YOUR_DDP_USER_ID";
        /// <summary>
        /// Set only by Connect and read only when a closed connection is reopened, so a later
        /// Connect with another password takes effect only after Disconnect has closed the
        /// connection.
        /// </summary>
        public static string Password { get; private set; }

        public static string Host => "localhost";
        public static int Timeout => 30;


        /// <summary>
        /// Created on first use and then kept; Disconnect closes it but never clears it, so the
        /// same object is reopened later.
        /// </summary>
        private static OdbcConnection _connection;

        /// <summary>
        /// Fixed at ReaderSafe, so ExecuteQuery always takes the row-by-row branch.
        /// </summary>
        public static DtxReaderType ConnectionType
        {
            get
            {
                return DtxReaderType.ReaderSafe;
            }
        }

        /// <summary>
        /// ExecuteQuery gives Reader and ReaderSafe their own branches; every other value goes to
        /// the data adapter branch.
        /// </summary>
        public enum DtxReaderType
        {
            Reader,
            Adapter,
            ReaderSafe,
            FaircomReader,
            FaircomAdapter,
            FaircomReaderSafe
        }

        /// <summary>
        /// If the connection is already open, this only replaces the stored password.
        /// </summary>
        public static void Connect(string password)
        {
            Password = password;
            GetDentrixConnection();
        }

        /// <summary>
        /// Closes only an open connection, so a second call, or a call before any Connect, does
        /// nothing.
        /// </summary>
        public static void Disconnect()
        {
            if (_connection != null && _connection.State == ConnectionState.Open)
            {
                _connection.Close();
            }
        }

        private static DbConnection GetDentrixConnection()
        {
            if (_connection == null)
            {
                _connection = GetConnectionObject();
            }

            if (_connection.State == ConnectionState.Closed)
            {
                // A new connection string is requested on every reopen, which for Dentrix 16.2 and
                // later starts the helper process again each time.
                _connection.ConnectionString = Valdavik.DentrixAPI.GetConnectionString(UserName, Password);
                _connection.Open();
            }
            return _connection;
        }
                
        private static OdbcConnection GetConnectionObject()
        {
            return new OdbcConnection();
        }

        /// <summary>
        /// Uses _connection directly, so it throws NullReferenceException if Connect has never run;
        /// every command gets the 30-second Timeout.
        /// </summary>
        internal static OdbcCommand ConstructCommand(string queryText)
        {
            var command = _connection.CreateCommand();
            command.CommandText = queryText;
            command.CommandTimeout = Timeout;
            return command;
        }

        

        internal static DataTable ExecuteQuery(OdbcCommand command)
        {
            DataTable result = new DataTable();
            command.Connection = _connection;
            switch (ConnectionType)
            {
                case DtxReaderType.Reader:
                    {
                        var reader = command.ExecuteReader();
                        try
                        {
                            result.Load(reader, LoadOption.OverwriteChanges);
                        }
                        finally
                        {
                            reader.Close();
                        }
                        break;
                    }
                // Columns are built from the reader on the first row, then each row is copied
                // field by field; a query with no rows returns a table with no columns at all.
                case DtxReaderType.ReaderSafe:
                    {
                        var reader = command.ExecuteReader();
                        try
                        {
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
                        break;
                    }
                case DtxReaderType.FaircomAdapter:
                case DtxReaderType.Adapter:
                default:
                    using (var adapter = new OdbcDataAdapter(command))
                    {
                        // BeginLoadData suspends notifications, index upkeep and constraints while
                        // Fill adds rows, and EndLoadData turns them back on.
                        result.BeginInit();
                        result.BeginLoadData();
                        adapter.Fill(result);
                        result.EndLoadData();
                        result.EndInit();

                        adapter.Dispose();
                    }
                    break;
            }
            return result;
        }

        // ReaderSafe below--allows corrupt fields to be safely read
        private static void BuildColumnData(DataTable table, DbDataReader reader)
        {
            // reader defines what the result columns should be
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // No DataType is set, so each column takes DataColumn's default of string and
                // values are stored as text.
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
