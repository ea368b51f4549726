/*
 * Exposes the NAPA TRACS integration through the IntegrationDllLoader attribute. Main forwards to
 * NapaTracsClient, and the properties report the source name, the install folder from the registry
 * and the file version of TRACS.exe.
 */
namespace Valdavik {
  using System;
  using System.Diagnostics;
  using System.IO;

  [IntegrationDllLoader(DisplayName = "NAPA TRACS (Legacy)")]
  public class NapaTracsLoader {

    public const string REGISTRY_KEY_NAPA_TRACS = @"SOFTWARE\NAPA\TRACS";

    private static string version;

    public static int Main(string[] args) {
      return NapaTracsClient.Main(args);
    }

    public static string Source {
      get {
        return NapaTracsClient.GetOptions().source.name;
      }
    }

    public static string InstallPath {
      get {
        return RegistryKeyUtil.FindRegistryValue(REGISTRY_KEY_NAPA_TRACS, "InstallDir");
      }
    }

    public static string Version {
      get {
        // The result is computed once and cached in the static field, including the "(Not
        // Detected)" text, so later reads skip the file check.
        if (version == null) {
          if (File.Exists(InstallPath + @"\TRACS.exe")) {
            version = FileVersionInfo.GetVersionInfo(InstallPath + @"\TRACS.exe").FileVersion;
          }
          else {
            version = "(Not Detected)";
          }
        }
        return version;
      }
    }

  }
}
