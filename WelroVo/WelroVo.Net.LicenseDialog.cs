/*
 * Shows a licence-activation form with two tabs. The online tab sends the authorisation string,
 * customer details, optional proxy credentials and, for a reinstall, original licence text to
 * DicomLicense.ActivateWithServer. The offline tab passes that same authorisation string and a
 * typed licence token to DicomLicense.ActivateOffLine. Both handlers store the returned licence in
 * activatedLicense and pass the outcome to ShowResult, which closes the form only on success.
 * ShowActivation switches between the full activation layout and a compact one that shows OK and a
 * button to bring activation back.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace WelroVo
{
    public class LicenseDialog : System.Windows.Forms.Form
    {
        public TabPage OnLine;

        public TabPage OffLine;

        public Label Description;

        public TabControl ActivationTabs;

        public TextBox CustomerInfo1;

        public TextBox CustomerInfo2;

        public Label CustomerInfo1Label;

        public Label CustomerInfo2Label;

        public TextBox MachineID;

        public Label MachineIDLabel;

        public TextBox LicenseToken;

        public Label LicenseTokenLabel;

        public Button ActivateOnLine;

        public Button ActivateOffLine;

        public Label OnLineDescription;

        public Label OffLineDescription;

        public Button Cancel;

        public Button LicenseInfoButton;

        public Button OkButton;

        public TextBox AuthorisationString;

        public Label AuthorisationStringLabel;

        public PictureBox LogoPictureBox;

        private GroupBox proxySettingsGroup;

        public TextBox ProxyDomainText;

        public Label DomainLabel;

        public Label PasswordLabel;

        public TextBox ProxyUserNameText;

        public TextBox ProxyPasswordText;

        public Label UsernameLabel;

        private TextBox originalLicenseText;

        private CheckBox reinstallCheck;

        private readonly System.ComponentModel.Container components;

        /// <summary>
        /// Holds the licence from the latest activation attempt. Both click handlers set it to null
        /// when their call throws, and a non-null value is what they report to ShowResult as
        /// success.
        /// </summary>
        internal DicomLicense activatedLicense;

        public LicenseDialog()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and places every control. Layout is suspended on the form, both tabs and the
        /// proxy group while properties are set, then resumed so children are arranged once. The
        /// ReInstall box, the original licence box and the buttons get their handlers wired here,
        /// and the original licence box starts disabled with placeholder text.
        /// </summary>
        private void InitializeComponent()
        {
            Description = new System.Windows.Forms.Label();
            ActivationTabs = new System.Windows.Forms.TabControl();
            OnLine = new System.Windows.Forms.TabPage();
            originalLicenseText = new TextBox();
            reinstallCheck = new CheckBox();
            proxySettingsGroup = new GroupBox();
            ProxyDomainText = new System.Windows.Forms.TextBox();
            DomainLabel = new System.Windows.Forms.Label();
            PasswordLabel = new System.Windows.Forms.Label();
            ProxyUserNameText = new System.Windows.Forms.TextBox();
            ProxyPasswordText = new System.Windows.Forms.TextBox();
            UsernameLabel = new System.Windows.Forms.Label();
            AuthorisationString = new System.Windows.Forms.TextBox();
            AuthorisationStringLabel = new System.Windows.Forms.Label();
            OnLineDescription = new System.Windows.Forms.Label();
            ActivateOnLine = new System.Windows.Forms.Button();
            CustomerInfo2Label = new System.Windows.Forms.Label();
            CustomerInfo1 = new System.Windows.Forms.TextBox();
            CustomerInfo2 = new System.Windows.Forms.TextBox();
            CustomerInfo1Label = new System.Windows.Forms.Label();
            OffLine = new System.Windows.Forms.TabPage();
            ActivateOffLine = new System.Windows.Forms.Button();
            LicenseToken = new System.Windows.Forms.TextBox();
            MachineIDLabel = new System.Windows.Forms.Label();
            OffLineDescription = new System.Windows.Forms.Label();
            MachineID = new System.Windows.Forms.TextBox();
            LicenseTokenLabel = new System.Windows.Forms.Label();
            Cancel = new System.Windows.Forms.Button();
            LicenseInfoButton = new System.Windows.Forms.Button();
            OkButton = new System.Windows.Forms.Button();
            LogoPictureBox = new System.Windows.Forms.PictureBox();
            ActivationTabs.SuspendLayout();
            OnLine.SuspendLayout();
            proxySettingsGroup.SuspendLayout();
            OffLine.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(LogoPictureBox)).BeginInit();
            SuspendLayout();
            //
            // Description
            //
            Description.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            Description.Location = new System.Drawing.Point(12, 105);
            Description.Name = "Description";
            Description.Size = new System.Drawing.Size(499, 117);
            Description.TabIndex = 0;
            Description.Text = "The copy of WelroVo on this machine needs to be activated.  This may be done on-line (if the machine has an Internet connection) or off-line using http://activation.vendor.example";
            //
            // ActivationTabs
            //
            ActivationTabs.Appearance = System.Windows.Forms.TabAppearance.Buttons;
            ActivationTabs.Controls.Add(OnLine);
            ActivationTabs.Controls.Add(OffLine);
            ActivationTabs.Location = new System.Drawing.Point(30, 271);
            ActivationTabs.Name = "ActivationTabs";
            ActivationTabs.SelectedIndex = 0;
            ActivationTabs.Size = new System.Drawing.Size(461, 310);
            ActivationTabs.TabIndex = 1;
            //
            // OnLine
            //
            OnLine.BackColor = Color.White;
            OnLine.Controls.Add(originalLicenseText);
            OnLine.Controls.Add(reinstallCheck);
            OnLine.Controls.Add(proxySettingsGroup);
            OnLine.Controls.Add(AuthorisationString);
            OnLine.Controls.Add(AuthorisationStringLabel);
            OnLine.Controls.Add(OnLineDescription);
            OnLine.Controls.Add(ActivateOnLine);
            OnLine.Controls.Add(CustomerInfo2Label);
            OnLine.Controls.Add(CustomerInfo1);
            OnLine.Controls.Add(CustomerInfo2);
            OnLine.Controls.Add(CustomerInfo1Label);
            OnLine.Location = new System.Drawing.Point(4, 25);
            OnLine.Name = "OnLine";
            OnLine.Size = new System.Drawing.Size(453, 281);
            OnLine.TabIndex = 0;
            OnLine.Text = "On-Line Activation";
            //
            // originalLicenseText
            //
            originalLicenseText.Enabled = false;
            originalLicenseText.Location = new System.Drawing.Point(153, 123);
            originalLicenseText.Name = "originalLicenseText";
            originalLicenseText.Size = new System.Drawing.Size(263, 20);
            originalLicenseText.TabIndex = 5;
            originalLicenseText.Text = "Information about the original license, machineID etc.";
            originalLicenseText.Enter += new System.EventHandler(originalLicenseText_Enter);
            //
            // reinstallCheck
            //
            reinstallCheck.AutoSize = true;
            reinstallCheck.Location = new System.Drawing.Point(29, 123);
            reinstallCheck.Name = "reinstallCheck";
            reinstallCheck.Size = new System.Drawing.Size(67, 17);
            reinstallCheck.TabIndex = 4;
            reinstallCheck.Text = "ReInstall";
            reinstallCheck.UseVisualStyleBackColor = true;
            reinstallCheck.CheckedChanged += new System.EventHandler(reinstallCheck_CheckedChanged);
            //
            // groupBox1
            //
            proxySettingsGroup.Controls.Add(ProxyDomainText);
            proxySettingsGroup.Controls.Add(DomainLabel);
            proxySettingsGroup.Controls.Add(PasswordLabel);
            proxySettingsGroup.Controls.Add(ProxyUserNameText);
            proxySettingsGroup.Controls.Add(ProxyPasswordText);
            proxySettingsGroup.Controls.Add(UsernameLabel);
            proxySettingsGroup.Location = new System.Drawing.Point(32, 146);
            proxySettingsGroup.Name = "groupBox1";
            proxySettingsGroup.Size = new System.Drawing.Size(386, 98);
            proxySettingsGroup.TabIndex = 6;
            proxySettingsGroup.TabStop = false;
            proxySettingsGroup.Text = "Proxy Settings";
            //
            // ProxyDomainText
            //
            ProxyDomainText.Location = new System.Drawing.Point(121, 17);
            ProxyDomainText.Name = "ProxyDomainText";
            ProxyDomainText.Size = new System.Drawing.Size(256, 20);
            ProxyDomainText.TabIndex = 7;
            //
            // DomainLabel
            //
            DomainLabel.AutoSize = true;
            DomainLabel.Location = new System.Drawing.Point(51, 20);
            DomainLabel.Name = "DomainLabel";
            DomainLabel.Size = new System.Drawing.Size(43, 13);
            DomainLabel.TabIndex = 15;
            DomainLabel.Text = "Domain";
            DomainLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // PasswordLabel
            //
            PasswordLabel.AutoSize = true;
            PasswordLabel.Location = new System.Drawing.Point(51, 75);
            PasswordLabel.Name = "PasswordLabel";
            PasswordLabel.Size = new System.Drawing.Size(53, 13);
            PasswordLabel.TabIndex = 14;
            PasswordLabel.Text = "Password";
            PasswordLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // ProxyUserNameText
            //
            ProxyUserNameText.Location = new System.Drawing.Point(121, 43);
            ProxyUserNameText.Name = "ProxyUserNameText";
            ProxyUserNameText.Size = new System.Drawing.Size(256, 20);
            ProxyUserNameText.TabIndex = 8;
            //
            // ProxyPasswordText
            //
            ProxyPasswordText.Location = new System.Drawing.Point(121, 73);
            ProxyPasswordText.Name = "ProxyPasswordText";
            ProxyPasswordText.PasswordChar = '*';
            ProxyPasswordText.Size = new System.Drawing.Size(256, 20);
            ProxyPasswordText.TabIndex = 9;
            //
            // UsernameLabel
            //
            UsernameLabel.AutoSize = true;
            UsernameLabel.Location = new System.Drawing.Point(51, 46);
            UsernameLabel.Name = "UsernameLabel";
            UsernameLabel.Size = new System.Drawing.Size(55, 13);
            UsernameLabel.TabIndex = 13;
            UsernameLabel.Text = "Username";
            UsernameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // AuthorisationString
            //
            AuthorisationString.Location = new System.Drawing.Point(153, 37);
            AuthorisationString.Name = "AuthorisationString";
            AuthorisationString.Size = new System.Drawing.Size(263, 20);
            AuthorisationString.TabIndex = 1;
            //
            // AuthorisationStringLabel
            //
            AuthorisationStringLabel.Location = new System.Drawing.Point(27, 37);
            AuthorisationStringLabel.Name = "AuthorisationStringLabel";
            AuthorisationStringLabel.Size = new System.Drawing.Size(120, 20);
            AuthorisationStringLabel.TabIndex = 9;
            AuthorisationStringLabel.Text = "Authorisation String";
            AuthorisationStringLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // OnLineDescription
            //
            OnLineDescription.Location = new System.Drawing.Point(8, 8);
            OnLineDescription.Name = "OnLineDescription";
            OnLineDescription.Size = new System.Drawing.Size(444, 29);
            OnLineDescription.TabIndex = 8;
            OnLineDescription.Text = "Please enter basic details of the user site, sufficient to identify the license into the boxes below, then press Activate On-Line";
            //
            // ActivateOnLine
            //
            ActivateOnLine.Location = new System.Drawing.Point(156, 250);
            ActivateOnLine.Name = "ActivateOnLine";
            ActivateOnLine.Size = new System.Drawing.Size(127, 24);
            ActivateOnLine.TabIndex = 10;
            ActivateOnLine.Text = "Activate On-Line";
            ActivateOnLine.Click += new System.EventHandler(ActivateOnLine_Click);
            //
            // CustomerInfo2Label
            //
            CustomerInfo2Label.Location = new System.Drawing.Point(27, 95);
            CustomerInfo2Label.Name = "CustomerInfo2Label";
            CustomerInfo2Label.Size = new System.Drawing.Size(120, 16);
            CustomerInfo2Label.TabIndex = 6;
            CustomerInfo2Label.Text = "CustomerInfo2";
            CustomerInfo2Label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // CustomerInfo1
            //
            CustomerInfo1.Location = new System.Drawing.Point(153, 66);
            CustomerInfo1.Name = "CustomerInfo1";
            CustomerInfo1.Size = new System.Drawing.Size(263, 20);
            CustomerInfo1.TabIndex = 2;
            //
            // CustomerInfo2
            //
            CustomerInfo2.Location = new System.Drawing.Point(153, 95);
            CustomerInfo2.Name = "CustomerInfo2";
            CustomerInfo2.Size = new System.Drawing.Size(263, 20);
            CustomerInfo2.TabIndex = 3;
            //
            // CustomerInfo1Label
            //
            CustomerInfo1Label.Location = new System.Drawing.Point(27, 66);
            CustomerInfo1Label.Name = "CustomerInfo1Label";
            CustomerInfo1Label.Size = new System.Drawing.Size(120, 20);
            CustomerInfo1Label.TabIndex = 5;
            CustomerInfo1Label.Text = "CustomerInfo1";
            CustomerInfo1Label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // OffLine
            //
            OffLine.BackColor = Color.White;
            OffLine.Controls.Add(ActivateOffLine);
            OffLine.Controls.Add(LicenseToken);
            OffLine.Controls.Add(MachineIDLabel);
            OffLine.Controls.Add(OffLineDescription);
            OffLine.Controls.Add(MachineID);
            OffLine.Controls.Add(LicenseTokenLabel);
            OffLine.Location = new System.Drawing.Point(4, 25);
            OffLine.Name = "OffLine";
            OffLine.Size = new System.Drawing.Size(453, 281);
            OffLine.TabIndex = 1;
            OffLine.Text = "Off-Line Activation";
            //
            // ActivateOffLine
            //
            ActivateOffLine.Location = new System.Drawing.Point(128, 124);
            ActivateOffLine.Name = "ActivateOffLine";
            ActivateOffLine.Size = new System.Drawing.Size(176, 24);
            ActivateOffLine.TabIndex = 4;
            ActivateOffLine.Text = "Activate Off-Line";
            ActivateOffLine.Click += new System.EventHandler(ActivateOffLine_Click);
            //
            // LicenseToken
            //
            LicenseToken.Location = new System.Drawing.Point(128, 88);
            LicenseToken.Name = "LicenseToken";
            LicenseToken.Size = new System.Drawing.Size(192, 20);
            LicenseToken.TabIndex = 3;
            //
            // MachineIDLabel
            //
            MachineIDLabel.Location = new System.Drawing.Point(16, 64);
            MachineIDLabel.Name = "MachineIDLabel";
            MachineIDLabel.Size = new System.Drawing.Size(104, 16);
            MachineIDLabel.TabIndex = 2;
            MachineIDLabel.Text = "Machine ID";
            MachineIDLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            //
            // OffLineDescription
            //
            OffLineDescription.Location = new System.Drawing.Point(8, 8);
            OffLineDescription.Name = "OffLineDescription";
            OffLineDescription.Size = new System.Drawing.Size(448, 48);
            OffLineDescription.TabIndex = 1;
            OffLineDescription.Text = "You, or someone you contact by telephone etc. must enter the Machine ID and your authorisation string into the activation page at http://activation.vendor.example/";
            //
            // MachineID
            //
            MachineID.Location = new System.Drawing.Point(128, 64);
            MachineID.Name = "MachineID";
            MachineID.Size = new System.Drawing.Size(192, 20);
            MachineID.TabIndex = 0;
            //
            // LicenseTokenLabel
            //
            LicenseTokenLabel.Location = new System.Drawing.Point(16, 88);
            LicenseTokenLabel.Name = "LicenseTokenLabel";
            LicenseTokenLabel.Size = new System.Drawing.Size(104, 16);
            LicenseTokenLabel.TabIndex = 2;
            LicenseTokenLabel.Text = "License Token";
            LicenseTokenLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            //
            // Cancel
            //
            Cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Cancel.Location = new System.Drawing.Point(352, 587);
            Cancel.Name = "Cancel";
            Cancel.Size = new System.Drawing.Size(134, 25);
            Cancel.TabIndex = 10;
            Cancel.Text = "Cancel";
            //
            // LicenseInfoButton
            //
            LicenseInfoButton.Location = new System.Drawing.Point(247, 225);
            LicenseInfoButton.Name = "LicenseInfoButton";
            LicenseInfoButton.Size = new System.Drawing.Size(176, 32);
            LicenseInfoButton.TabIndex = 7;
            LicenseInfoButton.Text = "Show New License Form";
            LicenseInfoButton.Visible = false;
            LicenseInfoButton.Click += new System.EventHandler(LicenseInfoButton_Click);
            //
            // OK1
            //
            OkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            OkButton.Location = new System.Drawing.Point(116, 225);
            OkButton.Name = "OK1";
            OkButton.Size = new System.Drawing.Size(60, 32);
            OkButton.TabIndex = 6;
            OkButton.Text = "OK";
            OkButton.Visible = false;
            //
            // LogoPictureBox
            //
            LogoPictureBox.Image = (System.Drawing.Image)(WelroVo.Resources.Resource1.MC_Logo);
            LogoPictureBox.Location = new System.Drawing.Point(158, 12);
            LogoPictureBox.Name = "LogoPictureBox";
            LogoPictureBox.Size = new System.Drawing.Size(193, 87);
            LogoPictureBox.TabIndex = 8;
            LogoPictureBox.TabStop = false;
            //
            // LicenseDialog
            //
            AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            BackColor = System.Drawing.Color.White;
            ClientSize = new System.Drawing.Size(522, 630);
            Controls.Add(LogoPictureBox);
            Controls.Add(OkButton);
            Controls.Add(LicenseInfoButton);
            Controls.Add(Cancel);
            Controls.Add(ActivationTabs);
            Controls.Add(Description);
            Name = "LicenseDialog";
            Text = "WelroVo .NET Licensing";
            Load += new System.EventHandler(LicenseDialog_Load);
            ActivationTabs.ResumeLayout(false);
            OnLine.ResumeLayout(false);
            OnLine.PerformLayout();
            proxySettingsGroup.ResumeLayout(false);
            proxySettingsGroup.PerformLayout();
            OffLine.ResumeLayout(false);
            OffLine.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(LogoPictureBox)).EndInit();
            ResumeLayout(false);

        }

        /// <summary>
        /// Fills the offline tab's machine ID from DicomLicense before the form first shows; the
        /// box stays editable.
        /// </summary>
        private void LicenseDialog_Load(object sender, System.EventArgs e)
        {
            MachineID.Text = DicomLicense.MachineID;
        }

        /// <summary>
        /// Cancel's bottom is 587 + 25 = 612, so Show true gives a client height of 624.
        /// LicenseInfoButton's bottom is 225 + 32 = 257, so Show false gives 269. That crops away
        /// the tabs, which start at 271, and Cancel, without hiding them.
        /// </summary>
        public void ShowActivation(bool Show)
        {
            // Resizes the form so the client area ends 12 pixels below Cancel when activation
            // controls show, or below LicenseInfoButton when they don't; Height -
            // ClientSize.Height adds back the title bar and borders.
            Height = (((Show ? Cancel.Bottom : LicenseInfoButton.Bottom) + 12) + (Height - ClientSize.Height));
            LicenseInfoButton.Visible = !Show;
            OkButton.Visible = !Show;
            AuthorisationString.Visible = Show;
            AuthorisationStringLabel.Visible = Show;
        }

        private void ActivateOnLine_Click(object sender, System.EventArgs e)
        {
            string message = null;

            // The box holds placeholder text until it is entered, so this check passes if the user
            // ticks ReInstall without typing; it only catches text that was entered and then
            // deleted.
            if (reinstallCheck.Checked && String.IsNullOrEmpty(originalLicenseText.Text))
            {
                // Returns before any server contact, leaving activatedLicense as it was.
                ShowResult(false, "Original License Information cannot be empty");
                return;
            }

            // The ReInstall tick alone decides between the reactivation mode and the standard
            // online mode.
            WelroVo.ZenmeRen.LicenseActivationMethod activationMode = reinstallCheck.Checked ? WelroVo.ZenmeRen.LicenseActivationMethod.ReActivateOnline_Dialog : WelroVo.ZenmeRen.LicenseActivationMethod.Online_Dialog;

            try
            {
                Description.Text = "Trying to contact licensing server - please wait a few seconds";
                // Repaints now so the wait message shows before the blocking server call.
                Refresh();

                // The proxy credentials are set only when all three boxes are filled; otherwise
                // any values already on DicomLicense are left unchanged.
                if (!String.IsNullOrEmpty(ProxyDomainText.Text) && !String.IsNullOrEmpty(ProxyUserNameText.Text) && !String.IsNullOrEmpty(ProxyPasswordText.Text))
                {
                    DicomLicense.ProxyDomain = ProxyDomainText.Text;
                    DicomLicense.ProxyUsername = ProxyUserNameText.Text;
                    DicomLicense.ProxyPassword = ProxyPasswordText.Text;
                }

                // The original licence text is sent even for a standard activation, when it still
                // holds the placeholder.
                activatedLicense = DicomLicense.ActivateWithServer(AuthorisationString.Text, originalLicenseText.Text, CustomerInfo1.Text,
                    CustomerInfo2.Text, out message, activationMode);
            }
            catch (Exception ex)
            {
                // Clears any earlier result so a failed attempt never leaves a stale licence
                // behind.
                activatedLicense = null;
                message = "License Activation failed - error was : " + ex.Message;
            }
            // Success is judged only by a non-null licence; the message is shown either way.
            ShowResult(activatedLicense != null, message);
        }

        /// <summary>
        /// The out parameter guarantees message is set on success, and the catch sets it on
        /// failure, so ShowResult always gets a value.
        /// </summary>
        private void ActivateOffLine_Click(object sender, System.EventArgs e)
        {
            string message;
            try
            {
                // Offline activation also reads AuthorisationString from the online tab, so that
                // box must be filled there first.
                activatedLicense = DicomLicense.ActivateOffLine(AuthorisationString.Text, LicenseToken.Text, out message);
            }
            catch (Exception exception)
            {
                activatedLicense = null;
                message = "License Activation failed - error was : " + exception.Message;
            }
            ShowResult(activatedLicense != null, message);
        }

        /// <summary>
        /// Maps the success flag to a title, then shows the message.
        /// </summary>
        private void ShowResult(bool success, string message)
        {
            string title;
            if (success)
            {
                title = "License Activation";
            }
            else
            {
                title = "License Activation Error";
            }
            // Both outcomes use the Asterisk icon; only the title tells success from error.
            DicomHelpers.ShowMessage(message, title, System.Windows.Forms.MessageBoxIcon.Asterisk);
            if (success)
            {
                // Closes only on success so the user can correct input and retry.
                Close();
            }
        }

        /// <summary>
        /// Restores the full activation layout after the compact one.
        /// </summary>
        private void LicenseInfoButton_Click(object sender, System.EventArgs e)
        {
            ShowActivation(true);
        }

        /// <summary>
        /// Enables the original licence box only while ReInstall is ticked.
        /// </summary>
        private void reinstallCheck_CheckedChanged(object sender, System.EventArgs e)
        {
            originalLicenseText.Enabled = reinstallCheck.Checked;
            if (!reinstallCheck.Checked)
            {
                // Restores the placeholder so it is shown again when the box is disabled.
                originalLicenseText.Text = "Information about the original license, machineID etc.";
            }
        }

        /// <summary>
        /// Fires each time focus enters, which can only happen while the box is enabled, that is
        /// while ReInstall is ticked.
        /// </summary>
        private void originalLicenseText_Enter(object sender, System.EventArgs e)
        {
            // Entering the box clears any text, including a value the user already typed.
            originalLicenseText.Text = "";
        }
    }
}
