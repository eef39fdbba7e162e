using System;
using System.Windows.Forms;
using WelroVo;
using WelroVo.EventArguments;
using WelroVo.Delegates;
using System.IO;
using DicomUIDs = WelroVo.DicomUIDs;

namespace TestApplication
{
    /// <summary>
    /// Summary description for Form1.
    /// </summary>
    public class Form1 : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Button loadBTN;

        private WelroVo.DicomViewer viewer;
        private System.ComponentModel.IContainer components = null;

        public Form1()
        {
            InitializeComponent();
        }

        private void loadBTN_Click(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();

            string current = System.Environment.CurrentDirectory;
            // Starts three folders above the working directory, e.g. X:\a\b\c\d gives X:\a\.
            dlg.InitialDirectory = Path.GetFullPath(Path.Combine(current, @"..\..\..\"));

            if (dlg.ShowDialog() == DialogResult.OK && !String.IsNullOrEmpty(dlg.FileName))
            {
                // Cleared first so the new file replaces, rather than adds to, the images already
                // held.
                viewer.Images.Clear();
                viewer.Images.Read(dlg.FileName);
            }
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // Important - register for events on the viewer
            viewer.MakeControl += new MakeControlHandler(Viewer_MakeControl);
        }

        /// <summary>
        /// Returning a control makes the viewer show it in place of the image; returning null
        /// leaves the viewer to draw the image itself, so only the two ECG waveform classes get the
        /// trace control.
        /// </summary>
        private Control Viewer_MakeControl(MakeControlArgs e)
        {
            if (e.Image.SOPClass == DicomUIDs.SOPClasses.GeneralECGWaveform || e.Image.SOPClass == DicomUIDs.SOPClasses.TwelveLeadECGWaveform)
            {
                ECGControl.MyECGControl ecgControl = new ECGControl.MyECGControl();
                ecgControl.LoadECG(e.Image.DataSet);
                return ecgControl;
            }
            else
                return null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.loadBTN = new System.Windows.Forms.Button();
            this.viewer = new WelroVo.DicomViewer();
            this.SuspendLayout();
            // 
            // loadBTN
            // 
            this.loadBTN.Location = new System.Drawing.Point(784, 12);
            this.loadBTN.Name = "loadBTN";
            this.loadBTN.Size = new System.Drawing.Size(89, 44);
            this.loadBTN.TabIndex = 1;
            this.loadBTN.Text = "Load ECG";
            this.loadBTN.UseVisualStyleBackColor = true;
            this.loadBTN.Click += new System.EventHandler(this.loadBTN_Click);
            // 
            // viewer
            // 
            this.viewer.AutoDisplay = false;
            this.viewer.BackColor = System.Drawing.Color.Black;
            this.viewer.BackColour = System.Drawing.Color.Black;
            this.viewer.Border = 0;
            this.viewer.CellSpacing = 0;
            this.viewer.CineUpdateTime = 0;
            this.viewer.CurrentIndex = 0;
            this.viewer.HitMargin = 3;
            this.viewer.Location = new System.Drawing.Point(12, 12);
            this.viewer.MultiColumns = 1;
            this.viewer.MultiRows = 1;
            this.viewer.Name = "viewer";
            this.viewer.PixelSize = new System.Drawing.SizeF(0.3F, 0.3F);
            this.viewer.ShowLabels = true;
            this.viewer.Size = new System.Drawing.Size(754, 399);
            this.viewer.TabIndex = 0;
            this.viewer.Text = "dicomViewer1";
            this.viewer.ViewerMode = WelroVo.Enums.ViewerMode.StackMode;
            this.viewer.VSync = false;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(885, 423);
            this.Controls.Add(this.loadBTN);
            this.Controls.Add(this.viewer);
            this.Name = "Form1";
            this.Text = "Sample ECG Application";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);

        }
    }
}
