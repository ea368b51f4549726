/*
 * Registers the no-management-system option with the integration loader. Main forwards to
 * NoSystemClient, and the properties report no source, no install path and the fixed version "v0".
 */
namespace Valdavik {
  using System;

  [IntegrationDllLoader(DisplayName = "No management system (manual config)")]
  public class NoSystemLoader {
    public static int Main(string[] args) {
      return NoSystemClient.Main(args);
    }

    public static string Source {
      get {
        return null;
      }
    }

    public static string InstallPath {
      get {
        return null;
      }
    }

    public static string Version {
      get {
        return "v0";
      }
    }
  }
}
