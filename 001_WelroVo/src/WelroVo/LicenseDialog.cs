/*
 * Activates a license on-line or off-line and reports the outcome. On-line activation sends the
 * authorisation string, both customer fields, the original license text and, when all three are
 * filled, proxy credentials to DicomLicense.ActivateLicense. Off-line activation sends the
 * authorisation string and license token to DicomLicense.ActivateOffLine. Both paths store the
 * result in activatedLicense and pass it to ShowResult, which closes the form only on success.
 * ShowActivation switches between the full activation layout and a shorter one by resizing the
 * form and swapping which controls are visible.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace WelroVo
{
    /// <summary>
    /// Dialog used to activate the license on-line or off-line.
    /// </summary>
    public class LicenseDialog : System.Windows.Forms.Form
    {
        public TabPage OnLine;
        public TabPage OffLine;
        public System.Windows.Forms.Label Description;
        public System.Windows.Forms.TabControl ActivationTabs;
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

        private GroupBox proxyGroupBox;
        public TextBox ProxyDomainText;
        public Label DomainLabel;
        public Label PasswordLabel;
        public TextBox ProxyUserNameText;
        public TextBox ProxyPasswordText;
        public Label UsernameLabel;
       
        /// <summary>
        /// Starts disabled with placeholder text, is enabled only while reinstallCheck is checked,
        /// and is cleared whenever it gains focus.
        /// </summary>
        private TextBox originalLicenseText;

        CheckBox reinstallCheck;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;
        /// <summary>
        /// Set by both activation handlers and left null when activation returns nothing or throws,
        /// so a non-null value marks success.
        /// </summary>
        internal DicomLicense activatedLicense;


        public LicenseDialog()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null) { components.Dispose(); }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {



            this.Description = new System.Windows.Forms.Label();
            this.ActivationTabs = new System.Windows.Forms.TabControl();
            this.OnLine = new System.Windows.Forms.TabPage();
            originalLicenseText = new System.Windows.Forms.TextBox();
            this.reinstallCheck = new System.Windows.Forms.CheckBox();
            this.proxyGroupBox = new System.Windows.Forms.GroupBox();
            this.ProxyDomainText = new System.Windows.Forms.TextBox();
            this.DomainLabel = new System.Windows.Forms.Label();
            this.PasswordLabel = new System.Windows.Forms.Label();
            this.ProxyUserNameText = new System.Windows.Forms.TextBox();
            this.ProxyPasswordText = new System.Windows.Forms.TextBox();
            this.UsernameLabel = new System.Windows.Forms.Label();
            this.AuthorisationString = new System.Windows.Forms.TextBox();
            this.AuthorisationStringLabel = new System.Windows.Forms.Label();
            this.OnLineDescription = new System.Windows.Forms.Label();
            this.ActivateOnLine = new System.Windows.Forms.Button();
            this.CustomerInfo2Label = new System.Windows.Forms.Label();
            this.CustomerInfo1 = new System.Windows.Forms.TextBox();
            this.CustomerInfo2 = new System.Windows.Forms.TextBox();
            this.CustomerInfo1Label = new System.Windows.Forms.Label();
            this.OffLine = new System.Windows.Forms.TabPage();
            this.ActivateOffLine = new System.Windows.Forms.Button();
            this.LicenseToken = new System.Windows.Forms.TextBox();
            this.MachineIDLabel = new System.Windows.Forms.Label();
            this.OffLineDescription = new System.Windows.Forms.Label();
            this.MachineID = new System.Windows.Forms.TextBox();
            this.LicenseTokenLabel = new System.Windows.Forms.Label();
            this.Cancel = new System.Windows.Forms.Button();
            this.LicenseInfoButton = new System.Windows.Forms.Button();
            this.OkButton = new System.Windows.Forms.Button();
            this.LogoPictureBox = new System.Windows.Forms.PictureBox();
            this.ActivationTabs.SuspendLayout();
            this.OnLine.SuspendLayout();
            this.proxyGroupBox.SuspendLayout();
            this.OffLine.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.LogoPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // Description
            // 
            this.Description.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Description.Location = new System.Drawing.Point(14, 121);
            this.Description.Name = "Description";
            this.Description.Size = new System.Drawing.Size(599, 135);
            this.Description.TabIndex = 0;
            this.Description.Text = "The copy of WelroVo on this machine needs to be activated.  This may be done" +
                " on-line (if the machine has an Internet connection) or off-line using http://acti" +
                "vation.licensing.example";
            // 
            // ActivationTabs
            // 
            this.ActivationTabs.Appearance = System.Windows.Forms.TabAppearance.Buttons;
            this.ActivationTabs.Controls.Add(this.OnLine);
            this.ActivationTabs.Controls.Add(this.OffLine);
            this.ActivationTabs.Location = new System.Drawing.Point(26, 314);
            this.ActivationTabs.Name = "ActivationTabs";
            this.ActivationTabs.SelectedIndex = 0;
            this.ActivationTabs.Size = new System.Drawing.Size(554, 357);
            this.ActivationTabs.TabIndex = 1;
            // 
            // OnLine
            // 
            this.OnLine.BackColor = System.Drawing.Color.White;
            this.OnLine.Controls.Add(originalLicenseText);
            this.OnLine.Controls.Add(this.reinstallCheck);
            this.OnLine.Controls.Add(this.proxyGroupBox);
            this.OnLine.Controls.Add(this.AuthorisationString);
            this.OnLine.Controls.Add(this.AuthorisationStringLabel);
            this.OnLine.Controls.Add(this.OnLineDescription);
            this.OnLine.Controls.Add(this.ActivateOnLine);
            this.OnLine.Controls.Add(this.CustomerInfo2Label);
            this.OnLine.Controls.Add(this.CustomerInfo1);
            this.OnLine.Controls.Add(this.CustomerInfo2);
            this.OnLine.Controls.Add(this.CustomerInfo1Label);
            this.OnLine.Location = new System.Drawing.Point(4, 28);
            this.OnLine.Name = "OnLine";
            this.OnLine.Size = new System.Drawing.Size(546, 325);
            this.OnLine.TabIndex = 0;
            this.OnLine.Text = "On-Line Activation";
            // 
            // originalLicenseText
            // 
            originalLicenseText.Enabled = false;
            originalLicenseText.Location = new System.Drawing.Point(184, 142);
            originalLicenseText.Name = "originalLicenseText";
            originalLicenseText.Size = new System.Drawing.Size(315, 22);
            originalLicenseText.TabIndex = 5;
            originalLicenseText.Text = "Information about the original license, machineID etc.";
            originalLicenseText.Enter += new System.EventHandler(this.OriginalLicenseText_Enter);
            // 
            // reinstallCheck
            // 
            this.reinstallCheck.AutoSize = true;
            this.reinstallCheck.Location = new System.Drawing.Point(35, 142);
            this.reinstallCheck.Name = "reinstallCheck";
            this.reinstallCheck.Size = new System.Drawing.Size(81, 21);
            this.reinstallCheck.TabIndex = 4;
            this.reinstallCheck.Text = "ReInstall";
            this.reinstallCheck.UseVisualStyleBackColor = true;
            this.reinstallCheck.CheckedChanged += new System.EventHandler(this.ReinstallCheck_CheckedChanged);
            // 
            // groupBox1
            // 
            this.proxyGroupBox.Controls.Add(this.ProxyDomainText);
            this.proxyGroupBox.Controls.Add(this.DomainLabel);
            this.proxyGroupBox.Controls.Add(this.PasswordLabel);
            this.proxyGroupBox.Controls.Add(this.ProxyUserNameText);
            this.proxyGroupBox.Controls.Add(this.ProxyPasswordText);
            this.proxyGroupBox.Controls.Add(this.UsernameLabel);
            this.proxyGroupBox.Location = new System.Drawing.Point(39, 169);
            this.proxyGroupBox.Name = "groupBox1";
            this.proxyGroupBox.Size = new System.Drawing.Size(463, 113);
            this.proxyGroupBox.TabIndex = 6;
            this.proxyGroupBox.TabStop = false;
            this.proxyGroupBox.Text = "Proxy Settings";
            // 
            // ProxyDomainText
            // 
            this.ProxyDomainText.Location = new System.Drawing.Point(145, 20);
            this.ProxyDomainText.Name = "ProxyDomainText";
            this.ProxyDomainText.Size = new System.Drawing.Size(308, 22);
            this.ProxyDomainText.TabIndex = 7;
            // 
            // DomainLabel
            // 
            this.DomainLabel.AutoSize = true;
            this.DomainLabel.Location = new System.Drawing.Point(61, 23);
            this.DomainLabel.Name = "DomainLabel";
            this.DomainLabel.Size = new System.Drawing.Size(56, 17);
            this.DomainLabel.TabIndex = 15;
            this.DomainLabel.Text = "Domain";
            this.DomainLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // PasswordLabel
            // 
            this.PasswordLabel.AutoSize = true;
            this.PasswordLabel.Location = new System.Drawing.Point(61, 87);
            this.PasswordLabel.Name = "PasswordLabel";
            this.PasswordLabel.Size = new System.Drawing.Size(69, 17);
            this.PasswordLabel.TabIndex = 14;
            this.PasswordLabel.Text = "Password";
            this.PasswordLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // ProxyUserNameText
            // 
            this.ProxyUserNameText.Location = new System.Drawing.Point(145, 50);
            this.ProxyUserNameText.Name = "ProxyUserNameText";
            this.ProxyUserNameText.Size = new System.Drawing.Size(308, 22);
            this.ProxyUserNameText.TabIndex = 8;
            // 
            // ProxyPasswordText
            // 
            this.ProxyPasswordText.Location = new System.Drawing.Point(145, 84);
            this.ProxyPasswordText.Name = "ProxyPasswordText";
            this.ProxyPasswordText.PasswordChar = '*';
            this.ProxyPasswordText.Size = new System.Drawing.Size(308, 22);
            this.ProxyPasswordText.TabIndex = 9;
            // 
            // UsernameLabel
            // 
            this.UsernameLabel.AutoSize = true;
            this.UsernameLabel.Location = new System.Drawing.Point(61, 53);
            this.UsernameLabel.Name = "UsernameLabel";
            this.UsernameLabel.Size = new System.Drawing.Size(73, 17);
            this.UsernameLabel.TabIndex = 13;
            this.UsernameLabel.Text = "Username";
            this.UsernameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // AuthorisationString
            // 
            this.AuthorisationString.Location = new System.Drawing.Point(184, 43);
            this.AuthorisationString.Name = "AuthorisationString";
            this.AuthorisationString.Size = new System.Drawing.Size(315, 22);
            this.AuthorisationString.TabIndex = 1;
            // 
            // AuthorisationStringLabel
            // 
            this.AuthorisationStringLabel.Location = new System.Drawing.Point(32, 43);
            this.AuthorisationStringLabel.Name = "AuthorisationStringLabel";
            this.AuthorisationStringLabel.Size = new System.Drawing.Size(144, 23);
            this.AuthorisationStringLabel.TabIndex = 9;
            this.AuthorisationStringLabel.Text = "Authorisation String";
            this.AuthorisationStringLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // OnLineDescription
            // 
            this.OnLineDescription.Location = new System.Drawing.Point(10, 9);
            this.OnLineDescription.Name = "OnLineDescription";
            this.OnLineDescription.Size = new System.Drawing.Size(533, 34);
            this.OnLineDescription.TabIndex = 8;
            this.OnLineDescription.Text = "Please enter basic details of the user site, sufficient to identify the license" +
                " into the boxes below, then press Activate On-Line";
            // 
            // ActivateOnLine
            // 
            this.ActivateOnLine.Location = new System.Drawing.Point(187, 289);
            this.ActivateOnLine.Name = "ActivateOnLine";
            this.ActivateOnLine.Size = new System.Drawing.Size(153, 27);
            this.ActivateOnLine.TabIndex = 10;
            this.ActivateOnLine.Text = "Activate On-Line";
            this.ActivateOnLine.Click += new System.EventHandler(this.ActivateOnLine_Click);
            // 
            // CustomerInfo2Label
            // 
            this.CustomerInfo2Label.Location = new System.Drawing.Point(32, 110);
            this.CustomerInfo2Label.Name = "CustomerInfo2Label";
            this.CustomerInfo2Label.Size = new System.Drawing.Size(144, 18);
            this.CustomerInfo2Label.TabIndex = 6;
            this.CustomerInfo2Label.Text = "CustomerInfo2";
            this.CustomerInfo2Label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // CustomerInfo1
            // 
            this.CustomerInfo1.Location = new System.Drawing.Point(184, 76);
            this.CustomerInfo1.Name = "CustomerInfo1";
            this.CustomerInfo1.Size = new System.Drawing.Size(315, 22);
            this.CustomerInfo1.TabIndex = 2;
            // 
            // CustomerInfo2
            // 
            this.CustomerInfo2.Location = new System.Drawing.Point(184, 110);
            this.CustomerInfo2.Name = "CustomerInfo2";
            this.CustomerInfo2.Size = new System.Drawing.Size(315, 22);
            this.CustomerInfo2.TabIndex = 3;
            // 
            // CustomerInfo1Label
            // 
            this.CustomerInfo1Label.Location = new System.Drawing.Point(32, 76);
            this.CustomerInfo1Label.Name = "CustomerInfo1Label";
            this.CustomerInfo1Label.Size = new System.Drawing.Size(144, 23);
            this.CustomerInfo1Label.TabIndex = 5;
            this.CustomerInfo1Label.Text = "CustomerInfo1";
            this.CustomerInfo1Label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // OffLine
            // 
            this.OffLine.BackColor = System.Drawing.Color.White;
            this.OffLine.Controls.Add(this.ActivateOffLine);
            this.OffLine.Controls.Add(this.LicenseToken);
            this.OffLine.Controls.Add(this.MachineIDLabel);
            this.OffLine.Controls.Add(this.OffLineDescription);
            this.OffLine.Controls.Add(this.MachineID);
            this.OffLine.Controls.Add(this.LicenseTokenLabel);
            this.OffLine.Location = new System.Drawing.Point(4, 28);
            this.OffLine.Name = "OffLine";
            this.OffLine.Size = new System.Drawing.Size(546, 325);
            this.OffLine.TabIndex = 1;
            this.OffLine.Text = "Off-Line Activation";
            // 
            // ActivateOffLine
            // 
            this.ActivateOffLine.Location = new System.Drawing.Point(154, 143);
            this.ActivateOffLine.Name = "ActivateOffLine";
            this.ActivateOffLine.Size = new System.Drawing.Size(211, 28);
            this.ActivateOffLine.TabIndex = 4;
            this.ActivateOffLine.Text = "Activate Off-Line";
            this.ActivateOffLine.Click += new System.EventHandler(this.ActivateOffLine_Click);
            // 
            // LicenseToken
            // 
            this.LicenseToken.Location = new System.Drawing.Point(154, 102);
            this.LicenseToken.Name = "LicenseToken";
            this.LicenseToken.Size = new System.Drawing.Size(230, 22);
            this.LicenseToken.TabIndex = 3;
            // 
            // MachineIDLabel
            // 
            this.MachineIDLabel.Location = new System.Drawing.Point(19, 74);
            this.MachineIDLabel.Name = "MachineIDLabel";
            this.MachineIDLabel.Size = new System.Drawing.Size(125, 18);
            this.MachineIDLabel.TabIndex = 2;
            this.MachineIDLabel.Text = "Machine ID";
            this.MachineIDLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // OffLineDescription
            // 
            this.OffLineDescription.Location = new System.Drawing.Point(10, 9);
            this.OffLineDescription.Name = "OffLineDescription";
            this.OffLineDescription.Size = new System.Drawing.Size(537, 56);
            this.OffLineDescription.TabIndex = 1;
            this.OffLineDescription.Text = "You, or someone you contact by telephone etc. must enter the Machine ID and your " +
                "authorisation string into the activation page at http://activation.licensing" +
                ".example/";
            // 
            // MachineID
            // 
            this.MachineID.Location = new System.Drawing.Point(154, 74);
            this.MachineID.Name = "MachineID";
            this.MachineID.Size = new System.Drawing.Size(230, 22);
            this.MachineID.TabIndex = 0;
            // 
            // LicenseTokenLabel
            // 
            this.LicenseTokenLabel.Location = new System.Drawing.Point(19, 102);
            this.LicenseTokenLabel.Name = "LicenseTokenLabel";
            this.LicenseTokenLabel.Size = new System.Drawing.Size(125, 18);
            this.LicenseTokenLabel.TabIndex = 2;
            this.LicenseTokenLabel.Text = "License Token";
            this.LicenseTokenLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // Cancel
            // 
            this.Cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.Cancel.Location = new System.Drawing.Point(428, 677);
            this.Cancel.Name = "Cancel";
            this.Cancel.Size = new System.Drawing.Size(161, 29);
            this.Cancel.TabIndex = 10;
            this.Cancel.Text = "Cancel";
            // 
            // LicenseInfoButton
            // 
            this.LicenseInfoButton.Location = new System.Drawing.Point(296, 260);
            this.LicenseInfoButton.Name = "LicenseInfoButton";
            this.LicenseInfoButton.Size = new System.Drawing.Size(212, 37);
            this.LicenseInfoButton.TabIndex = 7;
            this.LicenseInfoButton.Text = "Show New License Form";
            this.LicenseInfoButton.Visible = false;
            this.LicenseInfoButton.Click += new System.EventHandler(this.LicenseInfoButton_Click);
            // 
            // OK1
            // 
            this.OkButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.OkButton.Location = new System.Drawing.Point(139, 260);
            this.OkButton.Name = "OK1";
            this.OkButton.Size = new System.Drawing.Size(72, 37);
            this.OkButton.TabIndex = 6;
            this.OkButton.Text = "OK";
            this.OkButton.Visible = false;
            // 
            // LogoPictureBox
            // 
            this.LogoPictureBox.Image = global::WelroVo.Resources.Resource1.MC200_PNG;
            this.LogoPictureBox.Location = new System.Drawing.Point(190, 14);
            this.LogoPictureBox.Name = "LogoPictureBox";
            this.LogoPictureBox.Size = new System.Drawing.Size(231, 100);
            this.LogoPictureBox.TabIndex = 8;
            this.LogoPictureBox.TabStop = false;
            // 
            // LicenseDialog
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(6, 15);
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(601, 718);
            this.Controls.Add(this.LogoPictureBox);
            this.Controls.Add(this.OkButton);
            this.Controls.Add(this.LicenseInfoButton);
            this.Controls.Add(this.Cancel);
            this.Controls.Add(this.ActivationTabs);
            this.Controls.Add(this.Description);
            this.Name = "LicenseDialog";
            this.Text = "WelroVo .NET Licensing";
            this.Load += new System.EventHandler(this.LicenseDialog_Load);
            this.ActivationTabs.ResumeLayout(false);
            this.OnLine.ResumeLayout(false);
            this.OnLine.PerformLayout();
            this.proxyGroupBox.ResumeLayout(false);
            this.proxyGroupBox.PerformLayout();
            this.OffLine.ResumeLayout(false);
            this.OffLine.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.LogoPictureBox)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

        private void LicenseDialog_Load(object sender, EventArgs e)
        {
            // Filled on load so the user can copy the machine ID for off-line activation.
            MachineID.Text = DicomLicense.MachineID;
        }

        public void ShowActivation(bool Show)
        {
            int bottom = this.Cancel.Bottom;

            if (!Show)
                bottom = this.LicenseInfoButton.Bottom ;

            // Adds a 12-pixel margin plus the title bar and border height to the chosen bottom
            // edge. For example, Cancel.Bottom is 677 + 29 = 706, which gives a client height of
            // 718. LicenseInfoButton.Bottom is 260 + 37 = 297, which gives a client height of 309
            // and hides the tabs (top 314) and Cancel.
            this.Height = bottom + 12 + (this.Height - this.ClientSize.Height); 

            this.LicenseInfoButton.Visible = !Show;
            this.OkButton.Visible = !Show;
            this.AuthorisationString.Visible = Show;

            AuthorisationStringLabel.Visible = Show;
        }

        private void ActivateOnLine_Click(object sender, EventArgs e)
        {
            string error;

            // Rejects an empty reinstall request before the server is contacted.
            if (reinstallCheck.Checked && string.IsNullOrEmpty(originalLicenseText.Text))
            {
                this.ShowResult(false, "Original License Information cannot be empty");
                return;
            }

            ZenmeRen.LicenseActivationMethod method = reinstallCheck.Checked
                ? ZenmeRen.LicenseActivationMethod.Reinstall
                : ZenmeRen.LicenseActivationMethod.Normal;

            try
            {
                Description.Text = "Trying to contact licensing server - please wait a few seconds";
                // Forces a repaint so the wait message appears before the blocking activation
                // call.
                Refresh();

                // The proxy settings are copied only when all three fields are filled. Otherwise
                // the values already held by DicomLicense are left as they are.
                if (!string.IsNullOrEmpty(ProxyDomainText.Text) && !string.IsNullOrEmpty(ProxyUserNameText.Text) && !string.IsNullOrEmpty(ProxyPasswordText.Text))
                {
                    DicomLicense.ProxyDomain = ProxyDomainText.Text;
                    DicomLicense.ProxyUsername = ProxyUserNameText.Text;
                    DicomLicense.ProxyPassword = ProxyPasswordText.Text;
                }

                activatedLicense = DicomLicense.ActivateLicense(AuthorisationString.Text, originalLicenseText.Text, CustomerInfo1.Text, CustomerInfo2.Text, out error, method);
            }
            catch (Exception ex)
            {
                // Nulls the license so the failure path below reports the exception message.
                activatedLicense = null;
                error = "License Activation failed - error was : " + ex.Message;
            }

            // Success depends only on whether a license came back. The out error text is shown
            // either way.
            this.ShowResult(activatedLicense != null, error);
        }

        private void ActivateOffLine_Click(object sender, EventArgs e)
        {
            string Error;
            try
            {
                activatedLicense = DicomLicense.ActivateOffLine(AuthorisationString.Text, LicenseToken.Text, out Error);
            }
            catch (Exception ex)
            {
                activatedLicense = null;
                Error = "License Activation failed - error was : " + ex.Message;
            }

            ShowResult(activatedLicense != null, Error);
        }

        private void ShowResult(bool success, string message)
        {
            // The caption tells success from failure. The form stays open after a failure so the
            // user can retry.
            MessageBox.Show(message, success ? "License Activation" : "License Activation Error");
            if (success)
                Close();
        }

        private void LicenseInfoButton_Click(object sender, EventArgs e)
        {
            ShowActivation(true);
        }
        private void OriginalLicenseText_Enter(object sender, EventArgs e)
        {
            originalLicenseText.Text = "";
        }
        private void ReinstallCheck_CheckedChanged(object sender, EventArgs e)
        {
            originalLicenseText.Enabled = reinstallCheck.Checked;
            // Unchecking restores the placeholder text shown at start-up.
            if (!reinstallCheck.Checked)
                originalLicenseText.Text = "Information about the original license, machineID etc.";
        }
    }

    /// <summary>
    /// Records one position: an attribute, the data set it belonged to at construction and an
    /// index. Only code inside the assembly can change these values.
    /// </summary>
    public class ItemLocation
    {
        DicomDataSet dataSet;
        internal ItemLocation Clone()
        {
            // The copy is shallow, so the clone shares the same DataSet and Attribute objects. Its
            // Index can change without affecting the original.
            return MemberwiseClone() as ItemLocation;
        }
        public DicomDataSet DataSet
        {
            get { return dataSet; }
            internal set { dataSet = value; }
        }

        int index;
        public int Index
        {
            get { return index; }
            internal set { index = value; }
        }

        DicomAttribute attribute;
        public DicomAttribute Attribute
        {
            get { return attribute; }
            internal set { attribute = value; }
        }

        internal ItemLocation(DicomAttribute attribute, int index)
        {
            Attribute = attribute;
            // The data set is captured once here and does not follow any later change to
            // attribute.parentDataSet. A null attribute throws a NullReferenceException.
            DataSet = attribute.parentDataSet;
            Index = index;
        }
    }
}
