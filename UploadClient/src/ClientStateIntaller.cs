using Microsoft.Win32;
using System.Collections.Generic;
using System.ServiceProcess;

namespace Valdavik
{
  [System.ComponentModel.RunInstaller(true)]
  public class ClientStateIntaller : System.Configuration.Install.Installer
  {
    /// <summary>
    /// A failed install removes the registry settings as well.
    /// </summary>
    public override void Rollback(System.Collections.IDictionary savedState)
    {
      //If the installer fails for any reason then remove everything it has done.
      Uninstall(savedState);
    }

    public override void Uninstall(System.Collections.IDictionary savedState)
    {
      // Also removes every location subkey; passing false means a missing key does not throw.
      base.Uninstall(savedState);
      //Remove the upload client keys.
      Registry.LocalMachine.DeleteSubKeyTree(ClientState.REGISTRY_KEY, false);
    }
  }
}
