using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Valdavik
{
  public static class SystemInfo
  {
    /// <summary>
    /// A short report of the machine the Upload Client runs on, for the daily log.
    /// </summary>
    public static string GetSystemReport()
    {
      var drives = DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
        .Select(d => string.Format("{0} {1:N0} MB free of {2:N0} MB", d.Name, d.AvailableFreeSpace / 1048576, d.TotalSize / 1048576));
      return string.Join(Environment.NewLine, new[] {
        "System report:",
        "Machine:      " + Environment.MachineName,
        "OS:           " + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit"),
        "CLR:          " + Environment.Version,
        "Processors:   " + Environment.ProcessorCount,
        "Client:       " + Assembly.GetEntryAssembly()?.Location,
        "Drives:       " + string.Join("; ", drives)
      });
    }
  }
}
