/*
 * Shows a licensing window where the user activates the product on-line, sending an authorisation
 * string and customer details to DicomLicense.ActivateOnLine, or off-line, pairing the
 * authorisation string with a license token through DicomLicense.ActivateOffLine. When the form
 * loads, the off-line tab is filled with the machine identifier from DicomLicense. Both paths
 * store their result in activatedLicense and pass success (a non-null license) plus a message to
 * LogDisplayMessage. That method shows the message and closes the form on success. ShowActivation
 * switches between the activation layout and a shorter layout with OK and license-info buttons,
 * resizing the window to fit.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using WelroVo.Resources;

namespace WelroVo
{
	public class LicenseDialog : System.Windows.Forms.Form {

		public System.Windows.Forms.TabPage OnLine;
		public System.Windows.Forms.TabPage OffLine;
		public System.Windows.Forms.Label Description;
		public System.Windows.Forms.TabControl ActivationTabs;
		public System.Windows.Forms.TextBox CustomerInfo1;
		public System.Windows.Forms.TextBox CustomerInfo2;
		public System.Windows.Forms.Label CustomerInfo1Label;
		public System.Windows.Forms.Label CustomerInfo2Label;
		public System.Windows.Forms.TextBox MachineID;
		public System.Windows.Forms.Label MachineIDLabel;
		public System.Windows.Forms.TextBox LicenseToken;
		public System.Windows.Forms.Label LicenseTokenLabel;
		public System.Windows.Forms.Button ActivateOnLine;
		public System.Windows.Forms.Button ActivateOffLine;
		public System.Windows.Forms.Label OnLineDescription;
		public System.Windows.Forms.Label OffLineDescription;
		public System.Windows.Forms.Button Cancel;
		public System.Windows.Forms.Button LicenseInfoButton;
		public System.Windows.Forms.Button OK1;
		public System.Windows.Forms.TextBox AuthorisationString;
		public System.Windows.Forms.Label AuthorisationStringLabel;
		public System.Windows.Forms.PictureBox LogoPictureBox;
		private System.Windows.Forms.GroupBox groupBox1;
		public System.Windows.Forms.TextBox ProxyDomainText;
		public System.Windows.Forms.Label DomainLabel;
		public System.Windows.Forms.Label PasswordLabel;
		public System.Windows.Forms.TextBox ProxyUserNameText;
		public System.Windows.Forms.TextBox ProxyPasswordText;
		public System.Windows.Forms.Label UsernameLabel;
		private System.Windows.Forms.TextBox originalLicenseText;
		private System.Windows.Forms.CheckBox reinstallCheck;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private readonly System.ComponentModel.Container components = null;
		/// <summary>
		/// Holds the license from the latest activation attempt; it is set to null when an attempt
		/// throws.
		/// </summary>
		internal DicomLicense activatedLicense;

		/// <summary>
		/// Initializes a new instance of the LicenseDialog class.
		/// </summary>
		public LicenseDialog() {
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
            this.Description = new System.Windows.Forms.Label();
            this.ActivationTabs = new System.Windows.Forms.TabControl();
            this.OnLine = new System.Windows.Forms.TabPage();
            this.originalLicenseText = new System.Windows.Forms.TextBox();
            this.reinstallCheck = new System.Windows.Forms.CheckBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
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
            this.OK1 = new System.Windows.Forms.Button();
            this.LogoPictureBox = new System.Windows.Forms.PictureBox();
            this.ActivationTabs.SuspendLayout();
            this.OnLine.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.OffLine.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.LogoPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // Description
            // 
            this.Description.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Description.Location = new System.Drawing.Point(12, 105);
            this.Description.Name = "Description";
            this.Description.Size = new System.Drawing.Size(499, 117);
            this.Description.TabIndex = 0;
            this.Description.Text = "The copy of WelroVo on this machine needs to be activated.  This may be don" +
                "e on-line (if the machine has an Internet connection) or off-line using http://ac" +
                "tivation.vendor.example";
            // 
            // ActivationTabs
            // 
            this.ActivationTabs.Appearance = System.Windows.Forms.TabAppearance.Buttons;
            this.ActivationTabs.Controls.Add(this.OnLine);
            this.ActivationTabs.Controls.Add(this.OffLine);
            this.ActivationTabs.Location = new System.Drawing.Point(30, 271);
            this.ActivationTabs.Name = "ActivationTabs";
            this.ActivationTabs.SelectedIndex = 0;
            this.ActivationTabs.Size = new System.Drawing.Size(461, 310);
            this.ActivationTabs.TabIndex = 1;
            // 
            // OnLine
            // 
            this.OnLine.BackColor = System.Drawing.Color.White;
            this.OnLine.Controls.Add(this.originalLicenseText);
            this.OnLine.Controls.Add(this.reinstallCheck);
            this.OnLine.Controls.Add(this.groupBox1);
            this.OnLine.Controls.Add(this.AuthorisationString);
            this.OnLine.Controls.Add(this.AuthorisationStringLabel);
            this.OnLine.Controls.Add(this.OnLineDescription);
            this.OnLine.Controls.Add(this.ActivateOnLine);
            this.OnLine.Controls.Add(this.CustomerInfo2Label);
            this.OnLine.Controls.Add(this.CustomerInfo1);
            this.OnLine.Controls.Add(this.CustomerInfo2);
            this.OnLine.Controls.Add(this.CustomerInfo1Label);
            this.OnLine.Location = new System.Drawing.Point(4, 25);
            this.OnLine.Name = "OnLine";
            this.OnLine.Size = new System.Drawing.Size(453, 281);
            this.OnLine.TabIndex = 0;
            this.OnLine.Text = "On-Line Activation";
            // 
            // originalLicenseText
            // 
            this.originalLicenseText.Enabled = false;
            this.originalLicenseText.Location = new System.Drawing.Point(153, 123);
            this.originalLicenseText.Name = "originalLicenseText";
            this.originalLicenseText.Size = new System.Drawing.Size(263, 20);
            this.originalLicenseText.TabIndex = 5;
            this.originalLicenseText.Text = "Information about the original license, machineID etc.";
            this.originalLicenseText.Enter += new System.EventHandler(this.originalLicenseText_Enter);
            // 
            // reinstallCheck
            // 
            this.reinstallCheck.AutoSize = true;
            this.reinstallCheck.Location = new System.Drawing.Point(29, 123);
            this.reinstallCheck.Name = "reinstallCheck";
            this.reinstallCheck.Size = new System.Drawing.Size(67, 17);
            this.reinstallCheck.TabIndex = 4;
            this.reinstallCheck.Text = "ReInstall";
            this.reinstallCheck.UseVisualStyleBackColor = true;
            this.reinstallCheck.CheckedChanged += new System.EventHandler(this.reinstallCheck_CheckedChanged);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.ProxyDomainText);
            this.groupBox1.Controls.Add(this.DomainLabel);
            this.groupBox1.Controls.Add(this.PasswordLabel);
            this.groupBox1.Controls.Add(this.ProxyUserNameText);
            this.groupBox1.Controls.Add(this.ProxyPasswordText);
            this.groupBox1.Controls.Add(this.UsernameLabel);
            this.groupBox1.Location = new System.Drawing.Point(32, 146);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(386, 98);
            this.groupBox1.TabIndex = 6;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Proxy Settings";
            // 
            // ProxyDomainText
            // 
            this.ProxyDomainText.Location = new System.Drawing.Point(121, 17);
            this.ProxyDomainText.Name = "ProxyDomainText";
            this.ProxyDomainText.Size = new System.Drawing.Size(256, 20);
            this.ProxyDomainText.TabIndex = 7;
            // 
            // DomainLabel
            // 
            this.DomainLabel.AutoSize = true;
            this.DomainLabel.Location = new System.Drawing.Point(51, 20);
            this.DomainLabel.Name = "DomainLabel";
            this.DomainLabel.Size = new System.Drawing.Size(43, 13);
            this.DomainLabel.TabIndex = 15;
            this.DomainLabel.Text = "Domain";
            this.DomainLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // PasswordLabel
            // 
            this.PasswordLabel.AutoSize = true;
            this.PasswordLabel.Location = new System.Drawing.Point(51, 75);
            this.PasswordLabel.Name = "PasswordLabel";
            this.PasswordLabel.Size = new System.Drawing.Size(53, 13);
            this.PasswordLabel.TabIndex = 14;
            this.PasswordLabel.Text = "Password";
            this.PasswordLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // ProxyUserNameText
            // 
            this.ProxyUserNameText.Location = new System.Drawing.Point(121, 43);
            this.ProxyUserNameText.Name = "ProxyUserNameText";
            this.ProxyUserNameText.Size = new System.Drawing.Size(256, 20);
            this.ProxyUserNameText.TabIndex = 8;
            // 
            // ProxyPasswordText
            // 
            this.ProxyPasswordText.Location = new System.Drawing.Point(121, 73);
            this.ProxyPasswordText.Name = "ProxyPasswordText";
            this.ProxyPasswordText.PasswordChar = '*';
            this.ProxyPasswordText.Size = new System.Drawing.Size(256, 20);
            this.ProxyPasswordText.TabIndex = 9;
            // 
            // UsernameLabel
            // 
            this.UsernameLabel.AutoSize = true;
            this.UsernameLabel.Location = new System.Drawing.Point(51, 46);
            this.UsernameLabel.Name = "UsernameLabel";
            this.UsernameLabel.Size = new System.Drawing.Size(55, 13);
            this.UsernameLabel.TabIndex = 13;
            this.UsernameLabel.Text = "Username";
            this.UsernameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // AuthorisationString
            // 
            this.AuthorisationString.Location = new System.Drawing.Point(153, 37);
            this.AuthorisationString.Name = "AuthorisationString";
            this.AuthorisationString.Size = new System.Drawing.Size(263, 20);
            this.AuthorisationString.TabIndex = 1;
            // 
            // AuthorisationStringLabel
            // 
            this.AuthorisationStringLabel.Location = new System.Drawing.Point(27, 37);
            this.AuthorisationStringLabel.Name = "AuthorisationStringLabel";
            this.AuthorisationStringLabel.Size = new System.Drawing.Size(120, 20);
            this.AuthorisationStringLabel.TabIndex = 9;
            this.AuthorisationStringLabel.Text = "Authorisation String";
            this.AuthorisationStringLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // OnLineDescription
            // 
            this.OnLineDescription.Location = new System.Drawing.Point(8, 8);
            this.OnLineDescription.Name = "OnLineDescription";
            this.OnLineDescription.Size = new System.Drawing.Size(444, 29);
            this.OnLineDescription.TabIndex = 8;
            this.OnLineDescription.Text = "Please enter basic details of the user site, sufficient to identify the license i" +
                "nto the boxes below, then press Activate On-Line";
            // 
            // ActivateOnLine
            // 
            this.ActivateOnLine.Location = new System.Drawing.Point(156, 250);
            this.ActivateOnLine.Name = "ActivateOnLine";
            this.ActivateOnLine.Size = new System.Drawing.Size(127, 24);
            this.ActivateOnLine.TabIndex = 10;
            this.ActivateOnLine.Text = "Activate On-Line";
            this.ActivateOnLine.Click += new System.EventHandler(this.ActivateOnLine_Click);
            // 
            // CustomerInfo2Label
            // 
            this.CustomerInfo2Label.Location = new System.Drawing.Point(27, 95);
            this.CustomerInfo2Label.Name = "CustomerInfo2Label";
            this.CustomerInfo2Label.Size = new System.Drawing.Size(120, 16);
            this.CustomerInfo2Label.TabIndex = 6;
            this.CustomerInfo2Label.Text = "CustomerInfo2";
            this.CustomerInfo2Label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // CustomerInfo1
            // 
            this.CustomerInfo1.Location = new System.Drawing.Point(153, 66);
            this.CustomerInfo1.Name = "CustomerInfo1";
            this.CustomerInfo1.Size = new System.Drawing.Size(263, 20);
            this.CustomerInfo1.TabIndex = 2;
            // 
            // CustomerInfo2
            // 
            this.CustomerInfo2.Location = new System.Drawing.Point(153, 95);
            this.CustomerInfo2.Name = "CustomerInfo2";
            this.CustomerInfo2.Size = new System.Drawing.Size(263, 20);
            this.CustomerInfo2.TabIndex = 3;
            // 
            // CustomerInfo1Label
            // 
            this.CustomerInfo1Label.Location = new System.Drawing.Point(27, 66);
            this.CustomerInfo1Label.Name = "CustomerInfo1Label";
            this.CustomerInfo1Label.Size = new System.Drawing.Size(120, 20);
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
            this.OffLine.Location = new System.Drawing.Point(4, 25);
            this.OffLine.Name = "OffLine";
            this.OffLine.Size = new System.Drawing.Size(453, 281);
            this.OffLine.TabIndex = 1;
            this.OffLine.Text = "Off-Line Activation";
            // 
            // ActivateOffLine
            // 
            this.ActivateOffLine.Location = new System.Drawing.Point(128, 124);
            this.ActivateOffLine.Name = "ActivateOffLine";
            this.ActivateOffLine.Size = new System.Drawing.Size(176, 24);
            this.ActivateOffLine.TabIndex = 4;
            this.ActivateOffLine.Text = "Activate Off-Line";
            this.ActivateOffLine.Click += new System.EventHandler(this.ActivateOffLine_Click);
            // 
            // LicenseToken
            // 
            this.LicenseToken.Location = new System.Drawing.Point(128, 88);
            this.LicenseToken.Name = "LicenseToken";
            this.LicenseToken.Size = new System.Drawing.Size(192, 20);
            this.LicenseToken.TabIndex = 3;
            // 
            // MachineIDLabel
            // 
            this.MachineIDLabel.Location = new System.Drawing.Point(16, 64);
            this.MachineIDLabel.Name = "MachineIDLabel";
            this.MachineIDLabel.Size = new System.Drawing.Size(104, 16);
            this.MachineIDLabel.TabIndex = 2;
            this.MachineIDLabel.Text = "Machine ID";
            this.MachineIDLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // OffLineDescription
            // 
            this.OffLineDescription.Location = new System.Drawing.Point(8, 8);
            this.OffLineDescription.Name = "OffLineDescription";
            this.OffLineDescription.Size = new System.Drawing.Size(448, 48);
            this.OffLineDescription.TabIndex = 1;
            this.OffLineDescription.Text = "You, or someone you contact by telephone etc. must enter the Machine ID and your" +
                " authorisation string into the activation page at http://activation.vendor.exam" +
                "ple/";
            // 
            // MachineID
            // 
            this.MachineID.Location = new System.Drawing.Point(128, 64);
            this.MachineID.Name = "MachineID";
            this.MachineID.Size = new System.Drawing.Size(192, 20);
            this.MachineID.TabIndex = 0;
            // 
            // LicenseTokenLabel
            // 
            this.LicenseTokenLabel.Location = new System.Drawing.Point(16, 88);
            this.LicenseTokenLabel.Name = "LicenseTokenLabel";
            this.LicenseTokenLabel.Size = new System.Drawing.Size(104, 16);
            this.LicenseTokenLabel.TabIndex = 2;
            this.LicenseTokenLabel.Text = "License Token";
            this.LicenseTokenLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // Cancel
            // 
            this.Cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.Cancel.Location = new System.Drawing.Point(352, 587);
            this.Cancel.Name = "Cancel";
            this.Cancel.Size = new System.Drawing.Size(134, 25);
            this.Cancel.TabIndex = 10;
            this.Cancel.Text = "Cancel";
            // 
            // LicenseInfoButton
            // 
            this.LicenseInfoButton.Location = new System.Drawing.Point(247, 225);
            this.LicenseInfoButton.Name = "LicenseInfoButton";
            this.LicenseInfoButton.Size = new System.Drawing.Size(176, 32);
            this.LicenseInfoButton.TabIndex = 7;
            this.LicenseInfoButton.Text = "Show New License Form";
            this.LicenseInfoButton.Visible = false;
            this.LicenseInfoButton.Click += new System.EventHandler(this.LicenseInfoButton_Click);
            // 
            // OK1
            // 
            this.OK1.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.OK1.Location = new System.Drawing.Point(116, 225);
            this.OK1.Name = "OK1";
            this.OK1.Size = new System.Drawing.Size(60, 32);
            this.OK1.TabIndex = 6;
            this.OK1.Text = "OK";
            this.OK1.Visible = false;
            // 
            // LogoPictureBox
            // 
            this.LogoPictureBox.Image = Resource1.MC_Logo;
            this.LogoPictureBox.Location = new System.Drawing.Point(158, 12);
            this.LogoPictureBox.Name = "LogoPictureBox";
            this.LogoPictureBox.Size = new System.Drawing.Size(193, 87);
            this.LogoPictureBox.TabIndex = 8;
            this.LogoPictureBox.TabStop = false;
            // 
            // LicenseDialog
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(522, 630);
            this.Controls.Add(this.LogoPictureBox);
            this.Controls.Add(this.OK1);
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
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.OffLine.ResumeLayout(false);
            this.OffLine.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.LogoPictureBox)).EndInit();
            this.ResumeLayout(false);

		}
		#endregion

		private void LicenseDialog_Load(object sender, System.EventArgs e) {
			MachineID.Text = DicomLicense.MachineID;
		}

		public void ShowActivation(bool Show) {
			// The outer height is the bottom of the last visible control, plus a 12 pixel margin,
			// plus the frame height (Height minus ClientSize.Height). With Cancel the client area
			// is 587+25+12 = 624; with LicenseInfoButton it is 225+32+12 = 269.
			Height = (Show ?  Cancel.Bottom : LicenseInfoButton.Bottom) + 12 + (Height - ClientSize.Height);
			LicenseInfoButton.Visible = !Show;
			OK1.Visible = !Show;
			AuthorisationString.Visible = Show;
			AuthorisationStringLabel.Visible = Show;
		}

		private void ActivateOnLine_Click(object sender, System.EventArgs e)
		{
			string Message;
			ActivationState type = ActivationState.None;

			// A reinstall needs the original license text; an empty box stops the request before
			// any server contact.
			if (reinstallCheck.Checked)
			{
				if (string.IsNullOrEmpty(originalLicenseText.Text))
				{
					LogDisplayMessage(false, "Original License Information cannot be empty");
					return;
				}
				type = ActivationState.ReInstall;
			}

			try
			{
				Description.Text = "Trying to contact licensing server - please wait a few seconds";
				// Repaints now so the wait message is visible before the blocking activation call.
				this.Refresh();

				// Proxy credentials are copied to DicomLicense only when all three boxes are
				// filled; otherwise whatever values DicomLicense already holds stay unchanged.
				if (!string.IsNullOrEmpty(ProxyDomainText.Text) && !string.IsNullOrEmpty(ProxyUserNameText.Text) && !string.IsNullOrEmpty(ProxyPasswordText.Text))
				{
					DicomLicense.ProxyDomain = ProxyDomainText.Text;
					DicomLicense.ProxyUsername = ProxyUserNameText.Text;
					DicomLicense.ProxyPassword = ProxyPasswordText.Text;
				}

				// The original license text is sent even when type is None.
				activatedLicense = DicomLicense.ActivateOnLine(AuthorisationString.Text, originalLicenseText.Text, CustomerInfo1.Text, CustomerInfo2.Text, out Message, type);
			}
			catch( System.Exception Ex )
			{
				// Any exception becomes a failure: the license is cleared and the exception text
				// is shown to the user.
				activatedLicense = null;
				Message = "License Activation failed - error was : "+Ex.Message;
			}

			this.LogDisplayMessage(activatedLicense != null, Message);
		}

		private void ActivateOffLine_Click(object sender, System.EventArgs e)
		{
			string Message;
			try
			{
				activatedLicense = DicomLicense.ActivateOffLine(AuthorisationString.Text, LicenseToken.Text, out Message);
			}
			catch( System.Exception Ex )
			{
				activatedLicense = null;
				Message = "License Activation failed - error was : "+Ex.Message;
			}

			this.LogDisplayMessage(activatedLicense != null, Message);
		}

		private void LogDisplayMessage(bool ValidLicense, string ActivationMessage)
		{
			string Category;
			if (ValidLicense)
				Category = "License Activation";
			else 
				Category = "License Activation Error";

			// Both outcomes use the Information icon; only the caption tells success from error.
			BufferAllocator.ShowMessage(ActivationMessage, Category, MessageBoxIcon.Information);

			// The form closes only on success, so a failed attempt leaves the fields in place for
			// another try.
			if (ValidLicense)
				Close();
		}

		private void LicenseInfoButton_Click(object sender, System.EventArgs e)
		{
			ShowActivation(true);
		}

		private void reinstallCheck_CheckedChanged(object sender, EventArgs e)
		{
            // Unchecking disables the box and restores its hint text.
            originalLicenseText.Enabled = reinstallCheck.Checked;
            if (!reinstallCheck.Checked)
            {
                originalLicenseText.Text = "Information about the original license, machineID etc.";
            }

        }

		private void originalLicenseText_Enter(object sender, EventArgs e)
		{
			// Entering the box clears its hint text so the user types into an empty field.
			originalLicenseText.Text = "";
		}
    }
}
