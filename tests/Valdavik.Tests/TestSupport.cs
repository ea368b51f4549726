using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using Xunit;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using Valdavik;

namespace Valdavik.Tests
{
    /// <summary>
    /// A request factory of the tests' own, behind the Chilkat licence check: the one
    /// ChilkatHttpWebRequestFactory would make if it were licensed.
    /// </summary>
    public class LicensedChilkatFactory : IHttpWebRequestFactory
    {
        public IHttpWebRequest Create(string uri)
        {
            return new ChilkatHttpWebRequest(uri, new Chilkat.Http());
        }
    }

    public static class TestSupport
    {
        public const string BusinessID = "biz-1001";
        public const string ApiKey = "key-1001";
        public static readonly string AccessKey = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"businessID\":\"" + BusinessID + "\",\"apiKey\":\"" + ApiKey + "\"}"));

        public static string CloudLog
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("CLOUD_STATE_DIR") ?? "/var/lib/valdavik-cloud", "received.jsonl"); }
        }

        public static string BinFolder
        {
            get { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(TestSupport).Assembly.Location), "..")); }
        }

        /// <summary>The requests the cloud received after the mark.</summary>
        public static List<Dictionary<string, object>> ReceivedSince(long mark)
        {
            var lines = File.Exists(CloudLog) ? File.ReadAllLines(CloudLog).Skip((int)mark) : Enumerable.Empty<string>();
            return lines.Select(line => new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line)).ToList();
        }

        public static long CloudMark()
        {
            return File.Exists(CloudLog) ? File.ReadAllLines(CloudLog).Length : 0;
        }

        /// <summary>A fresh Upload Client key with the loader and the values given.</summary>
        public static void ResetRegistry(string loader = null, Dictionary<string, string> values = null)
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Valdavik", false);
            if (loader == null)
                return;
            using (var key = Registry.LocalMachine.CreateSubKey(ClientState.REGISTRY_KEY))
            {
                key.SetValue("IntegrationDllLoader", loader);
                foreach (var value in values ?? new Dictionary<string, string>())
                    key.SetValue(value.Key, value.Value);
            }
        }

        /// <summary>
        /// A fresh Upload Client key, whose account the cloud then holds too, so that the sync
        /// before a command keeps these values.
        /// </summary>
        public static void ResetAccount(string loader, Dictionary<string, string> values)
        {
            ResetRegistry(loader, values);
            ClientState.InitializeNewActiveState();
            HttpConnection.webRequestFactory = new LicensedChilkatFactory();
            RemoteAccountSync.SyncToCloud(ClientState.REGISTRY_KEY);
        }

        /// <summary>Registers the Upload Client's tasks, as its installer does, so that /Daily finds them.</summary>
        public static void InstallTasks()
        {
            ScheduledTasksInstaller.getExecPath = () => BinFolder + "/UploadClient.exe";
            new ScheduledTasksInstaller().Install(new System.Collections.Hashtable());
        }

        public static Dictionary<string, string> Credentials()
        {
            return new Dictionary<string, string> { { "BusinessID", BusinessID }, { "ApiKey", ApiKey } };
        }

        /// <summary>Runs the Upload Client's start in this process, with the console captured.</summary>
        public static int RunProgram(out string output, params string[] args)
        {
            var console = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                HttpConnection.webRequestFactory = new LicensedChilkatFactory();
                return Program.Main(args);
            }
            finally
            {
                Console.SetOut(console);
                output = writer.ToString();
            }
        }

        /// <summary>Runs an exe of bin/ under Mono, as its users start it.</summary>
        public static int RunExe(string exe, string arguments, out string output, int timeoutMs = 120000)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(BinFolder, exe) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(info))
            {
                var stderr = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit(timeoutMs);
                output += stderr.Result;
                return process.ExitCode;
            }
        }
    }
}

namespace Valdavik.Tests
{
    /// <summary>Runs a loader's commands from the start of the Upload Client against its stand-in database.</summary>
    public abstract class LoaderTestBase : IDisposable
    {
        public static readonly DateTime Now = new DateTime(2025, 6, 11, 12, 0, 0);

        /// <summary>The ODBC connection string of a stand-in MariaDB database.</summary>
        public static string Odbc(string database, string extra = "")
        {
            return "Driver={MariaDB Unicode};Server=localhost;Database=" + database + ";Uid=valdavik;Pwd=odbc-1001;" + extra;
        }

        protected LoaderTestBase(string loader, Dictionary<string, string> values)
        {
            var all = TestSupport.Credentials();
            all["LastUpload"] = new DateTime(2025, 6, 10, 6, 0, 0).ToString();
            foreach (var value in values)
                all[value.Key] = value.Value;
            TestSupport.ResetAccount(loader, all);
            DateTimeExtensions.GetDateTimeNow = () => Now;
        }

        public virtual void Dispose()
        {
            DateTimeExtensions.GetDateTimeNow = () => DateTime.Now;
            HttpConnection.webRequestFactory = null;
        }

        /// <summary>Runs the command and gives the body of the one upload it made.</summary>
        protected static Dictionary<string, object> Upload(params string[] args)
        {
            var mark = TestSupport.CloudMark();
            string output;
            Assert.True(TestSupport.RunProgram(out output, args) == 0, output);
            return (Dictionary<string, object>)TestSupport.ReceivedSince(mark).Single(r => (string)r["path"] == "/v1/upload")["body"];
        }

        protected static List<Dictionary<string, object>> Items(Dictionary<string, object> parent, string name)
        {
            return parent != null && parent.ContainsKey(name) ? ((System.Collections.IEnumerable)parent[name]).Cast<Dictionary<string, object>>().ToList() : new List<Dictionary<string, object>>();
        }

        protected static IEnumerable<string> Ids(Dictionary<string, object> parent, string name)
        {
            return Items(parent, name).Select(item => (string)item["id"]).OrderBy(id => id);
        }

        protected static string Output(params string[] args)
        {
            string output;
            Assert.True(TestSupport.RunProgram(out output, args) == 0, output);
            return output;
        }

        /// <summary>A table of text columns, as the connection classes give them.</summary>
        public static DataTable Table(string columns, params object[][] rows)
        {
            var table = new DataTable();
            foreach (var column in columns.Split(','))
                table.Columns.Add(column.Trim());
            foreach (var row in rows)
                table.Rows.Add(row);
            return table;
        }

        public static object Scalar(string connectString, string sql)
        {
            using (var connection = new System.Data.Odbc.OdbcConnection(connectString))
            using (var command = new System.Data.Odbc.OdbcCommand(sql, connection))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }
    }
}
