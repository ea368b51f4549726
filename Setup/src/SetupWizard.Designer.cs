namespace Valdavik
{
    partial class SetupWizard
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SetupWizard));
            this.valdavikVertImage = new System.Windows.Forms.PictureBox();
            this.finishedPage = new AeroWizard.WizardPage();
            this.successLabel = new System.Windows.Forms.Label();
            this.initialUploadPage = new AeroWizard.WizardPage();
            this.initialUploadProgressLabel = new System.Windows.Forms.Label();
            this.initialUploadViewToggleButton = new System.Windows.Forms.Button();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.consoleTextBox = new System.Windows.Forms.TextBox();
            this.confirmPage = new AeroWizard.WizardPage();
            this.label7 = new System.Windows.Forms.Label();
            this.integrationNameLabel = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.integrationPickerPage = new AeroWizard.WizardPage();
            this.onlyShowDetectedCheckbox = new System.Windows.Forms.CheckBox();
            this.integrationListDescriptorLabel = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.integrationsList = new System.Windows.Forms.ListBox();
            this.accessKeyPage = new AeroWizard.WizardPage();
            this.accessKeyError = new System.Windows.Forms.Label();
            this.accessKeyInput = new System.Windows.Forms.TextBox();
            this.accessKeyLabel = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.introPage = new AeroWizard.WizardPage();
            this.label3 = new System.Windows.Forms.Label();
            this.wizardControl = new AeroWizard.WizardControl();
            this.integrationUserSettingsPage = new AeroWizard.WizardPage();
            this.userSettingsTableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            ((System.ComponentModel.ISupportInitialize)(this.valdavikVertImage)).BeginInit();
            this.finishedPage.SuspendLayout();
            this.initialUploadPage.SuspendLayout();
            this.confirmPage.SuspendLayout();
            this.integrationPickerPage.SuspendLayout();
            this.accessKeyPage.SuspendLayout();
            this.introPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.wizardControl)).BeginInit();
            this.integrationUserSettingsPage.SuspendLayout();
            this.SuspendLayout();
            // 
            // valdavikVertImage
            // 
            this.valdavikVertImage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.valdavikVertImage.BackColor = System.Drawing.Color.White;
            this.valdavikVertImage.Image = global::Valdavik.Properties.Resources.Valdavik_Logo_Vert;
            this.valdavikVertImage.Location = new System.Drawing.Point(2, 91);
            this.valdavikVertImage.Name = "valdavikVertImage";
            this.valdavikVertImage.Size = new System.Drawing.Size(40, 260);
            this.valdavikVertImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.valdavikVertImage.TabIndex = 9;
            this.valdavikVertImage.TabStop = false;
            // 
            // finishedPage
            // 
            this.finishedPage.AllowBack = false;
            this.finishedPage.Controls.Add(this.successLabel);
            this.finishedPage.Name = "finishedPage";
            this.finishedPage.ShowCancel = false;
            this.finishedPage.Size = new System.Drawing.Size(527, 261);
            this.finishedPage.TabIndex = 0;
            this.finishedPage.Text = "You are done";
            // 
            // successLabel
            // 
            this.successLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.successLabel.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.successLabel.Location = new System.Drawing.Point(0, 0);
            this.successLabel.Name = "successLabel";
            this.successLabel.Size = new System.Drawing.Size(527, 261);
            this.successLabel.TabIndex = 2;
            this.successLabel.Text = "The Upload Client and Updater are installed and \r\ninitial upload completed successfully.\r\n\r\nThe Upload Client will continue running on an hourly/daily schedule.\r\n\r\nYou may now close this wizard.\r\n\r\n\r\n";
            this.successLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // initialUploadPage
            // 
            this.initialUploadPage.Controls.Add(this.initialUploadProgressLabel);
            this.initialUploadPage.Controls.Add(this.initialUploadViewToggleButton);
            this.initialUploadPage.Controls.Add(this.progressBar);
            this.initialUploadPage.Controls.Add(this.consoleTextBox);
            this.initialUploadPage.Name = "initialUploadPage";
            this.initialUploadPage.Size = new System.Drawing.Size(527, 261);
            this.initialUploadPage.TabIndex = 0;
            this.initialUploadPage.Text = "Verifying and uploading data";
            // 
            // initialUploadProgressLabel
            // 
            this.initialUploadProgressLabel.AutoSize = true;
            this.initialUploadProgressLabel.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.initialUploadProgressLabel.Location = new System.Drawing.Point(24, 28);
            this.initialUploadProgressLabel.Name = "initialUploadProgressLabel";
            this.initialUploadProgressLabel.Size = new System.Drawing.Size(158, 21);
            this.initialUploadProgressLabel.TabIndex = 4;
            this.initialUploadProgressLabel.Text = "Running installation...";
            // 
            // initialUploadViewToggleButton
            // 
            this.initialUploadViewToggleButton.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.initialUploadViewToggleButton.Location = new System.Drawing.Point(10, 211);
            this.initialUploadViewToggleButton.Name = "initialUploadViewToggleButton";
            this.initialUploadViewToggleButton.Size = new System.Drawing.Size(181, 38);
            this.initialUploadViewToggleButton.TabIndex = 3;
            this.initialUploadViewToggleButton.Text = "View Install Log";
            this.initialUploadViewToggleButton.UseVisualStyleBackColor = true;
            this.initialUploadViewToggleButton.Click += new System.EventHandler(this.initialUploadViewToggleButton_Click);
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(10, 3);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(505, 19);
            this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBar.TabIndex = 0;
            // 
            // consoleTextBox
            // 
            this.consoleTextBox.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.consoleTextBox.ForeColor = System.Drawing.Color.Red;
            this.consoleTextBox.Location = new System.Drawing.Point(10, 28);
            this.consoleTextBox.Multiline = true;
            this.consoleTextBox.Name = "consoleTextBox";
            this.consoleTextBox.ReadOnly = true;
            this.consoleTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.consoleTextBox.Size = new System.Drawing.Size(505, 177);
            this.consoleTextBox.TabIndex = 2;
            this.consoleTextBox.Visible = false;
            this.consoleTextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.consoleTextBox_KeyDown);
            // 
            // confirmPage
            // 
            this.confirmPage.Controls.Add(this.label7);
            this.confirmPage.Controls.Add(this.integrationNameLabel);
            this.confirmPage.Controls.Add(this.label5);
            this.confirmPage.Controls.Add(this.label4);
            this.confirmPage.Name = "confirmPage";
            this.confirmPage.Size = new System.Drawing.Size(527, 261);
            this.confirmPage.TabIndex = 3;
            this.confirmPage.Text = "Confirm Settings";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label7.Location = new System.Drawing.Point(24, 133);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(341, 21);
            this.label7.TabIndex = 9;
            this.label7.Text = "If this is correct, select Next to begin installation.";
            // 
            // integrationNameLabel
            // 
            this.integrationNameLabel.AutoSize = true;
            this.integrationNameLabel.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.integrationNameLabel.Location = new System.Drawing.Point(39, 90);
            this.integrationNameLabel.Name = "integrationNameLabel";
            this.integrationNameLabel.Size = new System.Drawing.Size(130, 21);
            this.integrationNameLabel.TabIndex = 8;
            this.integrationNameLabel.Text = "Some Integration";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label5.Location = new System.Drawing.Point(24, 60);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(100, 21);
            this.label5.TabIndex = 5;
            this.label5.Text = "Integration:";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new System.Drawing.Point(24, 15);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(347, 21);
            this.label4.TabIndex = 4;
            this.label4.Text = "A quick review of the configuration of this install:";
            // 
            // integrationPickerPage
            // 
            this.integrationPickerPage.AllowNext = false;
            this.integrationPickerPage.Controls.Add(this.onlyShowDetectedCheckbox);
            this.integrationPickerPage.Controls.Add(this.integrationListDescriptorLabel);
            this.integrationPickerPage.Controls.Add(this.label2);
            this.integrationPickerPage.Controls.Add(this.integrationsList);
            this.integrationPickerPage.Name = "integrationPickerPage";
            this.integrationPickerPage.Size = new System.Drawing.Size(527, 261);
            this.integrationPickerPage.TabIndex = 1;
            this.integrationPickerPage.Text = "Select An Integration";
            // 
            // onlyShowDetectedCheckbox
            // 
            this.onlyShowDetectedCheckbox.AutoSize = true;
            this.onlyShowDetectedCheckbox.Checked = true;
            this.onlyShowDetectedCheckbox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.onlyShowDetectedCheckbox.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.onlyShowDetectedCheckbox.Location = new System.Drawing.Point(28, 209);
            this.onlyShowDetectedCheckbox.Name = "onlyShowDetectedCheckbox";
            this.onlyShowDetectedCheckbox.Size = new System.Drawing.Size(253, 25);
            this.onlyShowDetectedCheckbox.TabIndex = 4;
            this.onlyShowDetectedCheckbox.Text = "Only show detected integrations";
            this.onlyShowDetectedCheckbox.UseVisualStyleBackColor = true;
            this.onlyShowDetectedCheckbox.CheckedChanged += new System.EventHandler(this.onlyShowDetectedCheckbox_CheckedChanged);
            // 
            // integrationListDescriptorLabel
            // 
            this.integrationListDescriptorLabel.AutoSize = true;
            this.integrationListDescriptorLabel.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.integrationListDescriptorLabel.Location = new System.Drawing.Point(24, 3);
            this.integrationListDescriptorLabel.Name = "integrationListDescriptorLabel";
            this.integrationListDescriptorLabel.Size = new System.Drawing.Size(387, 84);
            this.integrationListDescriptorLabel.TabIndex = 3;
            this.integrationListDescriptorLabel.Text = "The following management systems were detected on \r\nyour machine.\r\n\r\nChoose the integration to install below:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(24, 58);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(0, 21);
            this.label2.TabIndex = 1;
            // 
            // integrationsList
            // 
            this.integrationsList.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.integrationsList.FormattingEnabled = true;
            this.integrationsList.ItemHeight = 21;
            this.integrationsList.Location = new System.Drawing.Point(42, 98);
            this.integrationsList.Name = "integrationsList";
            this.integrationsList.Size = new System.Drawing.Size(421, 88);
            this.integrationsList.TabIndex = 0;
            this.integrationsList.SelectedIndexChanged += new System.EventHandler(this.integrationsList_SelectedIndexChanged);
            // 
            // accessKeyPage
            // 
            this.accessKeyPage.AllowNext = false;
            this.accessKeyPage.Controls.Add(this.accessKeyError);
            this.accessKeyPage.Controls.Add(this.accessKeyInput);
            this.accessKeyPage.Controls.Add(this.accessKeyLabel);
            this.accessKeyPage.Controls.Add(this.label1);
            this.accessKeyPage.Name = "accessKeyPage";
            this.accessKeyPage.Size = new System.Drawing.Size(527, 261);
            this.accessKeyPage.TabIndex = 0;
            this.accessKeyPage.Text = "Add Your Access Key";
            // 
            // accessKeyError
            // 
            this.accessKeyError.AutoSize = true;
            this.accessKeyError.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.accessKeyError.ForeColor = System.Drawing.Color.Red;
            this.accessKeyError.Location = new System.Drawing.Point(42, 183);
            this.accessKeyError.Name = "accessKeyError";
            this.accessKeyError.Size = new System.Drawing.Size(247, 21);
            this.accessKeyError.TabIndex = 3;
            this.accessKeyError.Text = "Error: This is not a valid access key";
            this.accessKeyError.Visible = false;
            // 
            // accessKeyInput
            // 
            this.accessKeyInput.Font = new System.Drawing.Font("Segoe UI", 12F);
            this.accessKeyInput.Location = new System.Drawing.Point(42, 63);
            this.accessKeyInput.Multiline = true;
            this.accessKeyInput.Name = "accessKeyInput";
            this.accessKeyInput.Size = new System.Drawing.Size(390, 108);
            this.accessKeyInput.TabIndex = 0;
            this.accessKeyInput.TextChanged += new System.EventHandler(this.accessKeyInput_TextChanged);
            // 
            // accessKeyLabel
            // 
            this.accessKeyLabel.AutoSize = true;
            this.accessKeyLabel.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold);
            this.accessKeyLabel.Location = new System.Drawing.Point(42, 39);
            this.accessKeyLabel.Name = "accessKeyLabel";
            this.accessKeyLabel.Size = new System.Drawing.Size(92, 21);
            this.accessKeyLabel.TabIndex = 1;
            this.accessKeyLabel.Text = "Access Key";
            this.accessKeyLabel.Click += new System.EventHandler(this.accessKeyLabel_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(30, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(463, 21);
            this.label1.TabIndex = 0;
            this.label1.Text = "Please enter the access key provided to you for this specific setup.";
            // 
            // introPage
            // 
            this.introPage.Controls.Add(this.label3);
            this.introPage.Name = "introPage";
            this.introPage.Size = new System.Drawing.Size(527, 261);
            this.introPage.TabIndex = 2;
            this.introPage.Text = "Welcome!";
            // 
            // label3
            // 
            this.label3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.label3.Font = new System.Drawing.Font("Segoe UI", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(0, 0);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(527, 261);
            this.label3.TabIndex = 6;
            this.label3.Text = "Welcome to the Valdavik Integration Installer!    \r\n\r\nLet's get your integration set up.     \r\n\r\n\r\n";
            this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // wizardControl
            // 
            this.wizardControl.BackColor = System.Drawing.Color.White;
            this.wizardControl.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.wizardControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.wizardControl.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.wizardControl.Location = new System.Drawing.Point(0, 0);
            this.wizardControl.Name = "wizardControl";
            this.wizardControl.Pages.Add(this.introPage);
            this.wizardControl.Pages.Add(this.accessKeyPage);
            this.wizardControl.Pages.Add(this.integrationPickerPage);
            this.wizardControl.Pages.Add(this.integrationUserSettingsPage);
            this.wizardControl.Pages.Add(this.confirmPage);
            this.wizardControl.Pages.Add(this.initialUploadPage);
            this.wizardControl.Pages.Add(this.finishedPage);
            this.wizardControl.Size = new System.Drawing.Size(574, 415);
            this.wizardControl.TabIndex = 0;
            this.wizardControl.Title = "Valdavik Integration Setup";
            this.wizardControl.TitleIcon = ((System.Drawing.Icon)(resources.GetObject("wizardControl.TitleIcon")));
            this.wizardControl.SelectedPageChanged += new System.EventHandler(this.wizardControl_SelectedPageChanged);
            // 
            // integrationUserSettingsPage
            // 
            this.integrationUserSettingsPage.Controls.Add(this.userSettingsTableLayoutPanel);
            this.integrationUserSettingsPage.Name = "integrationUserSettingsPage";
            this.integrationUserSettingsPage.Size = new System.Drawing.Size(527, 261);
            this.integrationUserSettingsPage.Suppress = true;
            this.integrationUserSettingsPage.TabIndex = 4;
            this.integrationUserSettingsPage.Text = "Settings";
            this.integrationUserSettingsPage.Commit += new System.EventHandler<AeroWizard.WizardPageConfirmEventArgs>(this.integrationUserSettingsPage_Commit);
            // 
            // userSettingsTableLayoutPanel
            // 
            this.userSettingsTableLayoutPanel.AutoScroll = true;
            this.userSettingsTableLayoutPanel.ColumnCount = 2;
            this.userSettingsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 66.59878F));
            this.userSettingsTableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.40122F));
            this.userSettingsTableLayoutPanel.Location = new System.Drawing.Point(22, 14);
            this.userSettingsTableLayoutPanel.Name = "userSettingsTableLayoutPanel";
            this.userSettingsTableLayoutPanel.RowCount = 1;
            this.userSettingsTableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.userSettingsTableLayoutPanel.Size = new System.Drawing.Size(491, 204);
            this.userSettingsTableLayoutPanel.TabIndex = 0;
            // 
            // SetupWizard
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(574, 415);
            this.Controls.Add(this.valdavikVertImage);
            this.Controls.Add(this.wizardControl);
            this.ForeColor = System.Drawing.Color.Black;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SetupWizard";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SetupWizard_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.valdavikVertImage)).EndInit();
            this.finishedPage.ResumeLayout(false);
            this.initialUploadPage.ResumeLayout(false);
            this.initialUploadPage.PerformLayout();
            this.confirmPage.ResumeLayout(false);
            this.confirmPage.PerformLayout();
            this.integrationPickerPage.ResumeLayout(false);
            this.integrationPickerPage.PerformLayout();
            this.accessKeyPage.ResumeLayout(false);
            this.accessKeyPage.PerformLayout();
            this.introPage.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.wizardControl)).EndInit();
            this.integrationUserSettingsPage.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.PictureBox valdavikVertImage;
        private AeroWizard.WizardPage finishedPage;
        private System.Windows.Forms.Label successLabel;
        private AeroWizard.WizardPage initialUploadPage;
        private System.Windows.Forms.Label initialUploadProgressLabel;
        private System.Windows.Forms.Button initialUploadViewToggleButton;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.TextBox consoleTextBox;
        private AeroWizard.WizardPage confirmPage;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label integrationNameLabel;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label4;
        private AeroWizard.WizardPage integrationPickerPage;
        private System.Windows.Forms.Label integrationListDescriptorLabel;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ListBox integrationsList;
        private AeroWizard.WizardPage accessKeyPage;
        private System.Windows.Forms.Label accessKeyError;
        private System.Windows.Forms.TextBox accessKeyInput;
        private System.Windows.Forms.Label accessKeyLabel;
        private System.Windows.Forms.Label label1;
        private AeroWizard.WizardPage introPage;
        private System.Windows.Forms.Label label3;
        private AeroWizard.WizardControl wizardControl;
        private System.Windows.Forms.CheckBox onlyShowDetectedCheckbox;
        private AeroWizard.WizardPage integrationUserSettingsPage;
        private System.Windows.Forms.TableLayoutPanel userSettingsTableLayoutPanel;
    }
}
