using Microsoft.Win32;
using System;
using System.Collections.Generic;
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

    /// <summary>What the cloud stand-in received, one entry a request.</summary>
    public class Received
    {
        public string method, host, path, user, userAgent, requestId;
        public object body;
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
