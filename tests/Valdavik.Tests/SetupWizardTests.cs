using AeroWizard;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Valdavik.Tests
{
    /// <summary>The Setup Wizard, driven in this process on a display of Xvfb's.</summary>
    public class SetupWizardTests : IDisposable
    {
        readonly string installs = Path.Combine(Path.GetTempPath(), "valdavik-installs-" + Guid.NewGuid().ToString("N"));

        /// <summary>Dentrix and QuickBooks are detected: their install folders exist. QBFC is not installed.</summary>
        public SetupWizardTests()
        {
            TestSupport.ResetRegistry();
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\QBFC13", false);
            Directory.CreateDirectory(Path.Combine(installs, "Dentrix"));
            Directory.CreateDirectory(Path.Combine(installs, "Intuit"));
            Registry.LocalMachine.CreateSubKey(DentrixLoader.REGISTRY_KEY).SetValue("ExePath", Path.Combine(installs, "Dentrix"));
            Registry.LocalMachine.CreateSubKey(QuickbooksLoader.REGISTRY_KEY).SetValue("CommonFilesPath", Path.Combine(installs, "Intuit"));
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Dentrix Dental Systems, Inc.", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Intuit", false);
            Directory.Delete(installs, true);
        }

        static T Get<T>(SetupWizard wizard, string name)
        {
            return (T)typeof(SetupWizard).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wizard);
        }

        /// <summary>Runs the body on a thread of its own with the wizard shown, then closes it.</summary>
        static void WithWizard(string accessKey, Action<SetupWizard, WizardControl> body)
        {
            Exception failure = null;
            var thread = new Thread(() =>
            {
                SetupWizard wizard = null;
                try
                {
                    wizard = new SetupWizard(accessKey);
                    wizard.Show();
                    Application.DoEvents();
                    body(wizard, Get<WizardControl>(wizard, "wizardControl"));
                }
                catch (Exception e)
                {
                    failure = e;
                }
                finally
                {
                    wizard?.Dispose();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null)
                throw new Exception("The wizard failed", failure);
        }

        [Fact]
        public void TheWizardRunsThroughItsPagesToTheInstall()
        {
            // The child must run the system chosen here, not the one saved before.
            TestSupport.ResetRegistry("Valdavik.ROWriterLoader");
            WithWizard(TestSupport.AccessKey, (wizard, control) =>
            {
                Assert.Equal("introPage", control.SelectedPage.Name);
                control.NextPage();
                Assert.True(control.SelectedPage.AllowNext);
                control.NextPage();
                Assert.Equal("integrationPickerPage", control.SelectedPage.Name);
                var list = Get<ListBox>(wizard, "integrationsList");
                Assert.Equal(new object[] { "Dentrix", "Quickbooks (Desktop)" }, list.Items.Cast<object>());
                list.SelectedItem = "Quickbooks (Desktop)";
                control.NextPage();
                Assert.Equal("integrationUserSettingsPage", control.SelectedPage.Name);
                control.NextPage();
                Assert.Equal("confirmPage", control.SelectedPage.Name);
                control.NextPage();

                var installPage = Get<WizardPage>(wizard, "initialUploadPage");
                Assert.Same(installPage, control.SelectedPage);
                Assert.False(installPage.AllowNext);
                var console = Get<TextBox>(wizard, "consoleTextBox");
                for (int i = 0; i < 1200 && !(installPage.Text == "Error!" && console.Text.Contains("Chilkat library is not licensed.")); i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                Assert.Equal("Error!", installPage.Text);
                Assert.Matches(@"Installing Upload Client \S+ \(Quickbooks Desktop ", console.Text);
                Assert.Contains("Chilkat library is not licensed.", console.Text);
                Assert.True(installPage.AllowCancel);
                using (var key = Registry.LocalMachine.OpenSubKey(ClientState.REGISTRY_KEY))
                {
                    Assert.Equal("Valdavik.QuickbooksLoader", key.GetValue("IntegrationDllLoader"));
                    Assert.Equal("False", key.GetValue(QuickbooksLoader.USERSETTING_ZERO_BALANCE));
                }
            });
        }

        [Fact]
        public void OnlyAValidKeyAllowsNextAndOnlyOtherTextShowsTheError()
        {
            WithWizard(null, (wizard, control) =>
            {
                var input = Get<TextBox>(wizard, "accessKeyInput");
                var page = Get<WizardPage>(wizard, "accessKeyPage");
                var error = Get<Label>(wizard, "accessKeyError");
                control.NextPage();
                Assert.False(page.AllowNext);
                Assert.False(error.Visible);
                input.Text = "not a key";
                Assert.False(page.AllowNext);
                Assert.True(error.Visible);
                input.Text = "   ";
                Assert.False(error.Visible);
                input.Text = TestSupport.AccessKey;
                Assert.True(page.AllowNext);
                Assert.False(error.Visible);
            });
        }

        [Fact]
        public void ALoaderWithoutSettingsSkipsTheSettingsPage()
        {
            WithWizard(TestSupport.AccessKey, (wizard, control) =>
            {
                control.NextPage();
                control.NextPage();
                Get<ListBox>(wizard, "integrationsList").SelectedItem = "Dentrix";
                Assert.True(Get<WizardPage>(wizard, "integrationUserSettingsPage").Suppress);
                control.NextPage();
                Assert.Equal("confirmPage", control.SelectedPage.Name);
                Get<CheckBox>(wizard, "onlyShowDetectedCheckbox").Checked = false;
                Assert.Contains("No management system (manual config)", Get<ListBox>(wizard, "integrationsList").Items.Cast<object>());
            });
        }

        [Fact]
        public void SettingsAreReadFromTheirControls()
        {
            WithWizard(TestSupport.AccessKey, (wizard, control) =>
            {
                control.NextPage();
                control.NextPage();
                Get<ListBox>(wizard, "integrationsList").SelectedItem = "Quickbooks (Desktop)";
                control.NextPage();
                var read = typeof(SetupWizard).GetMethod("GetUserSettingsValue", BindingFlags.NonPublic | BindingFlags.Instance);
                var panel = Get<TableLayoutPanel>(wizard, "userSettingsTableLayoutPanel");
                ((CheckBox)panel.Controls.Find("setting0Value", true)[0]).Checked = true;
                ((TextBox)panel.Controls.Find("setting1Value", true)[0]).Text = "Retail,Service";
                Assert.Equal("True", read.Invoke(wizard, new object[] { 0 }));
                Assert.Equal("Retail,Service", read.Invoke(wizard, new object[] { 1 }));
                panel.Controls.Clear();
                var failure = Assert.Throws<TargetInvocationException>(() => read.Invoke(wizard, new object[] { 0 }));
                Assert.Contains("Setup failed to read the setting", failure.InnerException.Message);
            });
        }
    }
}
