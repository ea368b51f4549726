// Stand-in for Intuit's QBFC 13.0 installer: there is no QuickBooks SDK to install here, so it
// records the installed program as Windows Installer would, under the Uninstall key.
using Microsoft.Win32;

static class QBFCInstaller
{
    static int Main()
    {
        using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\QBFC13"))
        {
            key.SetValue("DisplayName", "QBFC 13.0");
            key.SetValue("DisplayVersion", "13.0");
            key.SetValue("Publisher", "Intuit Inc.");
        }
        return 0;
    }
}
