/*
 * Walks the user through an installer form. The access key is checked as it is typed. Integration
 * loader types are found by reflection and listed by display name, and the chosen loader's
 * settings become editable controls. Arriving at the upload page saves the loader and settings to
 * the local machine registry, runs the upload client with /Setup and, if it exits with 0, the
 * updater with /install. The output of each child process is redirected into a log box and matched
 * against known phrases to set a status message, always marshalled to the UI thread.
 * Environment.ExitCode is set to success, program error or user cancel along the way, and closing
 * early kills matching processes.
 */
using AeroWizard;
using Valdavik.Properties;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Valdavik
{
    public partial class SetupWizard : Form
    {
        /// <summary>
        /// Exit codes written to Environment.ExitCode; a child process counts as successful only
        /// when its own exit code equals EXIT_SUCCESS.
        /// </summary>
        public int EXIT_USER_CANCEL { get { return 1602; } }
        public int EXIT_PROGRAM_ERROR { get { return 1603; } }
        public int EXIT_SUCCESS { get { return 0; } }
        public bool ranUpdater;
        public const string TEST_ACCESS_KEY = "YOUR_TEST_ACCESS_KEY";

        [STAThread]
        static void Main(string[] args)
        {
            // The first command-line argument, if any, prefills the access key box; with no
            // arguments the box starts empty.
            var wizard = new SetupWizard(args.Length > 0 ? args[0] : null);
            Application.Run(wizard);
            wizard.BringToFront();
        }

        public SetupWizard(string accessKey)
        {
            // Visual styles are enabled before InitializeComponent so that the controls created
            // there pick them up.
            Application.EnableVisualStyles();
            InitializeComponent();
            // Cancel and finish both close the form; SetupWizard_FormClosing then settles the exit
            // code from whichever page is showing.
            wizardControl.Cancelling += wizardControl_Cancelling;
            wizardControl.Finished += wizardControl_Finished;
            // Setting Text raises TextChanged when it changes, so a key given on the command line
            // is validated at once and can enable Next on the key page; a null key leaves the box
            // empty and raises nothing.
            accessKeyInput.Text = accessKey ?? "";
            wizardControl.Title = $"Valdavik Integration Setup v{ProductVersion}";
        }

        /// <summary>
        /// Each page does its own setup when it becomes selected: the picker is refilled on every
        /// visit, the install chain starts on arrival at the upload page, and the settings page
        /// builds its controls once per chosen integration.
        /// </summary>
        private void wizardControl_SelectedPageChanged(object sender, EventArgs e)
        {
            // Detect and load detected integrations
            if (wizardControl.SelectedPage == integrationPickerPage)
            {
                // namesToLoaders follows showingDetectedIntegrations, which starts true, so on the
                // first visit this asks whether any loader was detected; on later visits it checks
                // whichever list was shown last.
                if (!namesToLoaders.Any())
                {
                    MessageBox.Show("No integrations detected. " +
                                    "Verify this is the server machine before continuing. \n " +
                                    "\nThe following list will show all supported integrations.");
                    // Falls back to listing every loader found in the assembly, detected or not.
                    PopulateIntegrationPickerPage(false);
                }
                else
                {
                    PopulateIntegrationPickerPage(true);
                }
            }
            // Arriving here starts the install chain; UploadSetup locks Back, so the earlier pages
            // can't be revisited afterwards.
            if (wizardControl.SelectedPage == initialUploadPage)
                UploadSetup();
            if (wizardControl.SelectedPage == integrationUserSettingsPage)
                PopulateUserSettingsPage();
        }

        private void wizardControl_Cancelling(object sender, CancelEventArgs args)
        {
            Close();
            if (Environment.ExitCode != EXIT_PROGRAM_ERROR)
                Environment.ExitCode = EXIT_USER_CANCEL;
        }

        private void wizardControl_Finished(object sender, EventArgs args)
        {
            Close();
        }

        private void accessKeyLabel_Click(object sender, EventArgs e)
        {
            accessKeyInput.Focus();
        }

        /// <summary>
        /// Next is enabled only while the key passes ClientState.AccessKeyIsValid; the error text
        /// stays hidden for empty or whitespace-only input, so a blank box is not shown as an
        /// error.
        /// </summary>
        private void accessKeyInput_TextChanged(object sender, EventArgs e)
        {
            if (ClientState.AccessKeyIsValid(accessKeyInput.Text))
            {
                accessKeyPage.AllowNext = true;
                accessKeyError.Visible = false;
            }
            else
            {
                accessKeyPage.AllowNext = false;
                var input = accessKeyInput.Text.Trim();
                accessKeyError.Visible = input.Length > 0;
            }
        }

        private void integrationsList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // When nothing is selected, SelectedItem is null and the confirm page keeps the name
            // it showed before.
            integrationNameLabel.Text = (string)integrationsList.SelectedItem ?? integrationNameLabel.Text;
            // Next is allowed only if the shown name is a key in the current list; TryGetValue
            // also sets selectedLoader, to null on a miss. For example, a name kept from the full
            // list that the detected list lacks disables Next after switching to detected only.
            integrationPickerPage.AllowNext = namesToLoaders.TryGetValue(integrationNameLabel.Text, out selectedLoader);
            userSettings = GetUserSettingsFromType(selectedLoader);
            // The settings page is skipped when the loader exposes no settings, including when
            // selectedLoader is null.
            integrationUserSettingsPage.Suppress = (userSettings?.Count ?? 0) == 0;
            // Forces the settings controls to be rebuilt for the new loader on the next visit to
            // that page.
            userSettingsPopulated = false;
        }

        private void onlyShowDetectedCheckbox_CheckedChanged(object sender, EventArgs e)
        {
            PopulateIntegrationPickerPage(onlyShowDetectedCheckbox.Checked);
        }

        Dictionary<string, Type> namesToLoaders
        {
            get { return showingDetectedIntegrations ? namesToDetectedLoaders : namesToAvailableLoaders; }
        }

        string integrationListDescriptorLabelText
        {
            get
            {
                if (!showingDetectedIntegrations)
                {
                    return ("The following management systems are supported by\n" +
                            "your machine.\n" +
                            "\n" +
                            "Choose the integration to install below:");
                }
                return ("The following management systems were detected on\n" +
                        "your machine.\n" +
                        "\n" +
                        "Choose the integration to install below:");
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so both maps are built once, at form
        /// construction, and detection is not repeated later in the session.
        /// </summary>
        bool showingDetectedIntegrations = true;
        Dictionary<string, Type> namesToAvailableLoaders = GetLoaderNames(GetAvailableLoaders());
        /// <summary>
        /// Two loaders with the same display name would make ToDictionary throw while the form is
        /// constructed.
        /// </summary>
        Dictionary<string, Type> namesToDetectedLoaders = GetLoaderNames(GetDetectedLoaders());

        void PopulateIntegrationPickerPage(bool showDetectedIntegrations)
        {
            showingDetectedIntegrations = showDetectedIntegrations;
            integrationListDescriptorLabel.Text = integrationListDescriptorLabelText;

            // Names are sorted with the default string comparer so the list order is stable
            // between refills.
            var integrationNames = (from x in namesToLoaders.Keys orderby x select x).ToArray();
            integrationsList.Items.Clear();
            integrationsList.Items.AddRange(integrationNames);
            // With exactly one name it is selected at once, which raises SelectedIndexChanged and
            // fills in the loader and settings; with zero or several names the user must click
            // one.
            bool shouldAutoadvance = integrationNames.Length == 1;
            if (shouldAutoadvance)
            {
                integrationsList.SelectedIndex = 0;
            }
            // Applied after the selection so that a refill with several names turns off any Next
            // state left by an earlier selection.
            integrationPickerPage.AllowNext = shouldAutoadvance;
        }

        static IEnumerable<Type> GetAvailableLoaders()
        {
            // Loaders are the types in the UploadClient assembly that carry
            // IntegrationDllLoaderAttribute directly, since inherit is false.
            var uploadClientAssembly = Assembly.GetAssembly(typeof(UploadClient));
            var allTypes = uploadClientAssembly.GetTypes();
            return allTypes.Where(t => t.GetCustomAttributes(typeof(IntegrationDllLoaderAttribute), false).Any());
        }

        static string GetIntegrationNameFromType(Type loaderType)
        {
            var attrib = loaderType.GetCustomAttributes(typeof(IntegrationDllLoaderAttribute), false).FirstOrDefault() as IntegrationDllLoaderAttribute;
            // If the attribute or its DisplayName is null, the full type name with every "Loader"
            // removed is used, e.g. "Ns.FooLoader" becomes "Ns.Foo".
            return attrib?.DisplayName ?? loaderType.ToString().Replace("Loader", "");
        }

        static IEnumerable<Type> GetDetectedLoaders()
        {
            // A loader counts as detected when a public property named InstallPath, read as a
            // static value, is not null; these getters run during form construction.
            return GetAvailableLoaders().Where(t => t.GetProperties().Where(p => p.Name.Equals("InstallPath"))
                                                                     .Any(p => p.GetValue(t, null) != null));
        }

        /// <summary>
        /// The loader chosen on the picker page, or null; it is written to the registry when the
        /// upload begins.
        /// </summary>
        Type selectedLoader = null;
        /// <summary>
        /// Cleared on each picker change so the settings controls are rebuilt; once set, a Back
        /// then Next round trip keeps the values the user typed.
        /// </summary>
        bool userSettingsPopulated = false;

        private void SaveLoader()
        {
            // With no loader chosen nothing is written, leaving any earlier registry value in
            // place.
            if (selectedLoader != null)
            {
                // The key lives under HKLM, which needs administrator rights to write;
                // RegistryKey.SetValue stores a Type through its ToString, so the full type name
                // is saved as a string.
                using (var key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Valdavik\\Upload Client", RegistryKeyPermissionCheck.ReadWriteSubTree))
                    key.SetValue("IntegrationDllLoader", selectedLoader);
            }
        }

        static Dictionary<string, Type> GetLoaderNames(IEnumerable<Type> loaderTypes)
        {
            return loaderTypes.ToDictionary(type => GetIntegrationNameFromType(type));
        }

        private void PopulateUserSettingsPage()
        {
            if (userSettingsPopulated) return;
            userSettingsTableLayoutPanel.SuspendLayout();
            userSettingsTableLayoutPanel.Controls.Clear();

            // Row i holds the setting's label in column 0 and its value control in column 1; the
            // control's name encodes i so that GetUserSettingsValue can find it again.
            if (userSettings != null)
            {
                for (int i = 0; i < userSettings.Count; i++)
                {
                    Label label = GetNewUserSettingsLabel(userSettings[i].DisplayText);
                    userSettingsTableLayoutPanel.Controls.Add(label, 0, i);
                    Control valueControl = GetNewUserSettingsValueControl(i);
                    userSettingsTableLayoutPanel.Controls.Add(valueControl, 1, i);
                }
            }

            userSettingsTableLayoutPanel.ResumeLayout();
            userSettingsPopulated = true;
        }

        private Label GetNewUserSettingsLabel(string displayText)
        {
            return new Label()
            {
                Text = displayText,
                AutoSize = true
            };
        }

        private Control GetNewUserSettingsValueControl(int index)
        {
            var settingType = userSettings[index].SettingType;
            // Booleans get a check box and every other type a text box; a bool default that is
            // null or of another type leaves the box unchecked.
            if (settingType == typeof(bool))
            {
                return new CheckBox()
                {
                    Name = GetNameOfValueControl(index),
                    Checked = userSettings[index].DefaultValue as bool? ?? false,
                };
            }
            // Non-bool defaults are shown through ToString, e.g. an int default of 24 appears as
            // "24".
            return new TextBox()
            {
                Name = GetNameOfValueControl(index),
                Text = userSettings[index].DefaultValue.ToString()
            };
        }

        static List<UserSettingSpec> GetUserSettingsFromType(Type loaderType)
        {
            // Settings come from a public property named UserSettings, read as a static value; a
            // missing property, a null value or a value of another type all yield an empty list,
            // so callers never receive null.
            if (loaderType == null) return new List<UserSettingSpec>();
            var fieldInfo = loaderType.GetProperty("UserSettings");
            return fieldInfo?.GetValue(null, null) as List<UserSettingSpec> ??
                   new List<UserSettingSpec>();
        }

        List<UserSettingSpec> userSettings = new List<UserSettingSpec>();

        /// <summary>
        /// Reads every setting once only to surface its exceptions; the first unreadable one shows
        /// its message and makes the page refuse to commit.
        /// </summary>
        private bool ValidateUserSettings()
        {
            try
            {
                if (userSettings != null)
                {
                    for (int i = 0; i < userSettings.Count; i++)
                    {
                        var _ = GetUserSettingsValue(i);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Invalid setting detected:\n\n {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Each setting is written as the string from GetUserSettingsValue, under its RegistryName
        /// in the same key as the loader; bools become "True" or "False".
        /// </summary>
        private void SaveUserSettings()
        {
            if (userSettings != null)
            {
                using (var key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Valdavik\\Upload Client", RegistryKeyPermissionCheck.ReadWriteSubTree))
                    for (int i = 0; i < userSettings.Count; i++)
                    {
                        var value = GetUserSettingsValue(i);
                        key.SetValue(userSettings[i].RegistryName, value);
                    }
            }
        }

        private string GetNameOfValueControl(int index)
        {
            return $"setting{index}Value";
        }

        /// <summary>
        /// Finds the value control by its index-based name, searching nested controls too. Bool
        /// settings yield "True" or "False", other settings yield the raw text once
        /// TextCanConvertToType accepts it, and anything else throws with the setting's display
        /// text.
        /// </summary>
        private string GetUserSettingsValue(int index)
        {
            string result = null;
            if (userSettings != null)
            {
                var setting = userSettings[index];
                var settingValueControl = userSettingsTableLayoutPanel.Controls.Find(GetNameOfValueControl(index), true)
                                                                        .FirstOrDefault();

                if (setting.SettingType == typeof(bool))
                {
                    // A missing control, or one that is not a CheckBox, leaves result null, which
                    // is reported as unreadable.
                    result = (settingValueControl as CheckBox)?.Checked.ToString();
                    if (result == null)
                        throw new Exception($"Setup failed to read the setting:\n\n {setting.DisplayText} \n\n" +
                                             "Please try setting this value again.");
                }
                else
                {
                    // A missing or non-TextBox control gives null text, which still goes through
                    // the conversion check.
                    var text = (settingValueControl as TextBox)?.Text;
                    if (TextCanConvertToType(text, setting.SettingType))
                        result = text;
                    else
                        throw new Exception($"Setup failed to read the setting:\n\n {setting.DisplayText} \n\n" +
                             $"Setup expects a value of type {setting.SettingType}.\n" +
                             "Please try setting this value again.");
                }
            }
            return result;
        }

        private static bool TextCanConvertToType(string text, Type settingType)
        {
            // Accepts the text only when the converter for settingType returns an object of
            // exactly that type; any exception the converter throws reaches ValidateUserSettings,
            // which shows its message.
            var converted = TypeDescriptor.GetConverter(settingType).ConvertTo(text, settingType);
            return converted?.GetType() == settingType;
        }

        private void integrationUserSettingsPage_Commit(object sender, WizardPageConfirmEventArgs e)
        {
            // Cancelling the commit keeps the wizard on the settings page until every value reads
            // cleanly.
            e.Cancel = !ValidateUserSettings();
        }

        /// <summary>
        /// The toggle button's caption names the view that the next click switches to.
        /// </summary>
        const string INITIAL_UPLOAD_TOGGLE_BUTTON_TO_LOG = "View Install Log";
        const string INITIAL_UPLOAD_TOGGLE_BUTTON_TO_MSG = "View Last Message";

        private void UploadSetup()
        {
            // All navigation is locked while child processes run; ReportSuccessfulSetup reopens
            // Next and ReportFailedSetup reopens Cancel.
            initialUploadPage.AllowBack = false;
            initialUploadPage.AllowNext = false;
            initialUploadPage.AllowCancel = false;
            progressBar.MarqueeAnimationSpeed = 50;

            // The loader and settings are saved before the upload client starts, so they are
            // already in the registry while it runs.
            SaveLoader();
            SaveUserSettings();
            // The child is the UploadClient assembly itself, given "/Setup" followed by the access
            // key; UploadSetupExited runs when it ends.
            RunSetupProcess(typeof(UploadClient).Assembly.Location,
                            "/Setup " + accessKeyInput.Text,
                            UploadSetupExited);
        }

        private void RunSetupProcess(string fileName, string arguments, Action<object, EventArgs> runOnExit)
        {
            // Both output streams are redirected, which needs UseShellExecute false, and no
            // console window is shown.
            ProcessStartInfo psi = new ProcessStartInfo()
            {
                FileName = fileName,
                Arguments = arguments,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                Verb = "runas"
            };

            var setupProcess = new Process()
            {
                StartInfo = psi
            };
            setupProcess.OutputDataReceived += setupProcess_OutputDataReceived;
            setupProcess.ErrorDataReceived += setupProcess_OutputDataReceived;
            // Attached before the start, so an exit that comes at once is not missed.
            setupProcess.EnableRaisingEvents = true;
            // With no SynchronizingObject set, the exit handler runs on a thread-pool thread, so
            // each handler marshals to the UI itself.
            setupProcess.Exited += runOnExit.Invoke;
            setupProcess.Start();
            // Starts asynchronous line reads; each line, and a final null when a stream closes,
            // raises setupProcess_OutputDataReceived on a worker thread.
            setupProcess.BeginOutputReadLine();
            setupProcess.BeginErrorReadLine();
        }

        private void UploadSetupExited(object sender, EventArgs e)
        {
            // A nonzero exit code stops the chain here, so the updater never starts.
            if (!HandleProcessExit((Process)sender))
            {
                // ReportFailedSetup changes controls, so it is run on the UI thread through
                // Invoke.
                this.Invoke(new Action(ReportFailedSetup));
                return;
            }

            // On success the updater is started from the UI thread, which reads the access key box.
            this.Invoke(new Action(RunUpdater));
        }

        private void RunUpdater()
        {
            ranUpdater = true;
            // Updater.exe is looked for in the same folder as the UploadClient assembly.
            var updaterPath = Path.Combine(Path.GetDirectoryName(typeof(UploadClient).Assembly.Location), "Updater.exe");

            RunSetupProcess(updaterPath,
                            "/install:" + accessKeyInput.Text,
                            UpdaterInstallExited);
        }

        private void UpdaterInstallExited(object sender, EventArgs e)
        {
            // The exit code is read, and Environment.ExitCode set, on the worker thread before
            // switching to the UI.
            bool success = HandleProcessExit((Process)sender);
            this.Invoke(new Action(() =>
            {
                // Deactivate marquee on the progress bar to show that we are definitely done,
                // as the marquee animation mislead users into thinking we may still not be done.
                progressBar.Style = ProgressBarStyle.Blocks;
                if (success)
                {
                    ReportSuccessfulSetup();
                }
                else
                {
                    this.Invoke(new Action(ReportFailedSetup));
                }
            }));
        }

        private void ReportSuccessfulSetup()
        {
            initialUploadPage.AllowNext = true;
            initialUploadPage.Text = "Success.  Click Next to complete";
            // Filling the bar to Maximum in block style shows the work as complete.
            progressBar.Value = progressBar.Maximum;
        }

        private void ReportFailedSetup()
        {
            // Only Cancel is reopened, so after a failure the user can only leave, and the
            // recorded program error survives the close.
            initialUploadPage.AllowCancel = true;
            initialUploadPage.Text = "Error!";
            progressBar.Style = ProgressBarStyle.Blocks;
            progressBar.Value = progressBar.Minimum;
        }

        private bool HandleProcessExit(Process process)
        {
            // Pause to give the UI a moment to catch up outputting before we join them with the exit event firing
            Thread.Sleep(40);

            // Environment.ExitCode follows the latest child to finish, so the updater's result
            // replaces the upload client's.
            bool success = process.ExitCode == EXIT_SUCCESS;
            Environment.ExitCode = success ? EXIT_SUCCESS : EXIT_PROGRAM_ERROR;
            // Close frees the Process resources, so the exit code has to be read before this call.
            process.Close();
            return success;
        }

        private void setupProcess_OutputDataReceived(object sender, DataReceivedEventArgs args)
        {
            // NOTE: This is called from a different thread than the UI thread!
            OutputToConsole(sender, args);
            // Each line goes both to the full log and to the status label.
            OutputToLabel(sender, args);
        }

        private void OutputToConsole(object sender, DataReceivedEventArgs args)
        {
            // The log box starts hidden, with no handle, so it would not ask for Invoke; the shown form does.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => OutputToConsole(sender, args)));
            }
            else
            {
                // Appends by rebuilding the whole Text; the null sent when a stream ends adds an
                // empty line.
                consoleTextBox.Text += args.Data + Environment.NewLine;
            }
        }

        private void OutputToLabel(object sender, DataReceivedEventArgs args)
        {
            if (initialUploadProgressLabel.InvokeRequired)
            {
                initialUploadProgressLabel.Invoke(new Action(() => OutputToLabel(sender, args)));
            }
            else
            {
                // A null line, sent when a stream ends, becomes empty, matches no phrase, and
                // leaves the label as it is.
                var data = args?.Data ?? "";

                // Phrases are checked top to bottom and the first one contained in the line wins;
                // an unmatched line keeps the current message. For example, a line holding both
                // "Upload completed successfully" and "Exception" shows the updater message, and
                // "Scheduled task execution failed." keeps the label unchanged instead of reaching
                // the generic "Exception" message.
                initialUploadProgressLabel.Text = data.Contains("Installing Upload Client") ? "Installing Upload Client..." :
                                              data.Contains("INFO: Running initial upload") ? "Running initial upload..." :
                                              data.Contains("Uploading: transactions") ? "Testing connection to Valdavik servers..." :
                                              data.Contains("Upload completed successfully") ? "Test upload completed successfully!\nInstalling Updater..." :
                                              data.Contains("/setup command") ? "Testing Updater update download..." :
                                              data.Contains("Update download tested successfully") ? "Finishing Updater setup..." :
                                              data.Contains("Updater.exe /install command completed successfully") ? "All done!" :

                                              data.Contains("Could not load file or assembly 'ChilkatDotNet4.dll'") ? "Please install the MS Visual Studio C++ 2010 Distributable\n" +
                                                                                                                   "Package (x86) from Microsoft at:\n" +
                                                                                                                   "https://www.microsoft.com/en-us/download/details.aspx?id=5555" :

                                              data.Contains("Valdavik.ChilkatHttpWebResponse") ? "The installer encountered connectivity issues when\n" +
                                                                                                  "talking to Valdavik's servers.  Please re-run\n" +
                                                                                                  "the installation." :

                                              data.Contains("Could not load type 'Dtx.Updater.UpdateService.UpdateCheckService'") ? "Error! The installer process seems to have frozen. \n" +
                                                                                                                                    "If this is a Dentrix installation, \n try again and look for a \n" +
                                                                                                                                    "Dentrix login pop-up." :

                                              data.Contains("This application is not allowed to log into this QuickBooks company data file automatically.") ? "Error! There is a problem with permissions and Quickbooks. \n" +
                                                                                                                                                                            "Please verify that:\n" +
                                                                                                                                                                            "- The logged-in Quickbooks User is an administrator,\n" +
                                                                                                                                                                            "- The Quickbooks Company File is not blocking integrations,\n" +
                                                                                                                                                                            "- Quickbooks hasn't been started as a Windows Administrator." :

                                              data.Contains("QBFC install was not successful.") ? "QBFC 13.0 is not installed and \n" +
                                                                                                  "cannot be installed automatically. \n" +
                                                                                                  "Close this setup program, run \n" +
                                                                                                  "the QBFC installer and then try again. \n" :

                                              data.Contains("Scheduled task execution failed.") ? initialUploadProgressLabel.Text :

                                              data.Contains("Exception") ? "The installer ran into a problem with installation.\n" +
                                                                            "Please view the full log for details." :

                                              /* Header messages*/
                                              data.Contains("Searching for Quickbooks QBFC interface library.") ? "Searching for Quickbooks QBFC interface library." :
                                              data.Contains("Downloading Quickbooks QBFC interface installer...") ? "Downloading Quickbooks QBFC interface installer..." :
                                              data.Contains("Running QBFC installer...") ? "Running QBFC installer..." :
                                              data.Contains("Quickbooks QBFC installer completed.") ? "Quickbooks QBFC installer completed." :
                                              data.Contains("Ready to install Upload Client.") ? "Ready to install Upload Client." :
                                              initialUploadProgressLabel.Text;
            }
        }

        private void initialUploadViewToggleButton_Click(object sender, EventArgs e)
        {
            // Swaps which of the label and the log box is visible; the label takes the box's old
            // visibility before the box flips.
            initialUploadProgressLabel.Visible = consoleTextBox.Visible;
            consoleTextBox.Visible = !consoleTextBox.Visible;
            initialUploadViewToggleButton.Text = consoleTextBox.Visible ? INITIAL_UPLOAD_TOGGLE_BUTTON_TO_MSG : INITIAL_UPLOAD_TOGGLE_BUTTON_TO_LOG;
            if (consoleTextBox.Visible)
            {
                consoleTextBox.Focus();
                consoleTextBox.SelectAll();
            }
        }

        private void consoleTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Modifiers == Keys.Control && e.KeyCode == Keys.I)
            {
                if (!ranUpdater)
                {
                    RunUpdater();
                }
                else
                {
                    Environment.ExitCode = EXIT_SUCCESS;
                    ReportSuccessfulSetup();
                }
            }
        }

        private void ExitValdavikProcesses()
        {
            // A process matches when the folder above its executable's folder ends in "Valdavik".
            // For example, an executable in "...\Valdavik\Upload Client\" gives "...\Valdavik" and
            // is killed. A process named "Setup" is spared.
            Process.GetProcesses()
                .Where(process =>
                {
                    try
                    {
                        // Reading MainModule throws for processes this one can't inspect; the
                        // catch treats them as non-matching.
                        var directoryPath = Path.GetDirectoryName(process.MainModule.FileName);
                        return Path.GetDirectoryName(directoryPath).EndsWith("Valdavik") &&
                               process.ProcessName != "Setup";
                    }
                    catch
                    {
                        return false; // This happens if Windows processes like "Adobe Collaboration Synchronizer" are running.
                    }
                }).ToList()
                .ForEach(process =>
                {
                    // The matches are collected into a list first and then killed one at a time.
                    process.Kill();
                });
        }

        /// <summary>
        /// Closing from any page other than the finished page counts as a cancel. Running Valdavik
        /// processes are killed, and a recorded program error is kept rather than replaced.
        /// </summary>
        private void SetupWizard_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The page showing at close decides: for example, closing from the upload page after a
            // successful install still kills matching processes and turns the success code into a
            // user cancel.
            if (wizardControl.SelectedPage != finishedPage)
            {
                ExitValdavikProcesses();
                if (Environment.ExitCode != EXIT_PROGRAM_ERROR)
                    Environment.ExitCode = EXIT_USER_CANCEL;
            }
        }
    }
}
