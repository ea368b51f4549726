using System;
using System.Diagnostics;

namespace Valdavik
{
    public partial class Updater
    {
        /// <summary>
        /// Waits up to msToWait milliseconds in all for the other processes of the same name to exit.
        /// </summary>
        public static void WaitForSimilarProcessesToExit(Process process, int msToWait)
        {
            var deadline = DateTime.Now.AddMilliseconds(msToWait);
            foreach (var similarProcess in GetSimilarProcesses(process))
            {
                var remaining = (int)Math.Max(0, (deadline - DateTime.Now).TotalMilliseconds);
                similarProcess.WaitForExit(remaining);
            }
        }
    }
}
