using NDesk.Options;
using System;
using System.Linq;
using System.Reflection;

namespace Valdavik
{
    /// <summary>
    /// The start of the Upload Client: runs the Main of the loader saved for the location.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Commands that change nothing, so the account is not synced around them.
        /// </summary>
        static readonly string[] READ_ONLY_COMMANDS = { "Help", "Status" };

        public static int Main(string[] args)
        {
            try
            {
                string location = null;
                new OptionSet() { { "Location=", "Run one {LOCATION_KEY}", locationKey => location = locationKey } }.Parse(args);

                var state = ClientState.InitializeNewActiveState(location);
                if (state.LoaderType == null)
                {
                    Console.WriteLine("No integration is configured in HKLM\\" + state.LocationRegistryKeyName + "\\IntegrationDllLoader.");
                    return 1;
                }

                bool changesState = !args.Any(arg => READ_ONLY_COMMANDS.Contains(arg.TrimStart('/', '-')));
                if (changesState && state.HasHttpCredentials)
                {
                    RemoteAccountSync.SyncFromCloud(state.LocationRegistryKeyName);
                    state = ClientState.InitializeNewActiveState(location);
                }

                int result = (int)state.LoaderType.GetMethod("Main").Invoke(null, new object[] { args });

                if (changesState && result == 0)
                    RemoteAccountSync.SyncToCloud(ClientState.GetActiveState().LocationRegistryKeyName);
                return result;
            }
            catch (Exception e)
            {
                Logger.Notify("{0}", (e as TargetInvocationException)?.InnerException ?? e);
                return 1;
            }
        }
    }
}
