using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ECGControl;
using WelroVo.Enums;
using WelroVo.Tests.Viewer;
using Xunit;

namespace WelroVo.Tests.Ecg
{
    public class EcgTests
    {
        /// <summary>
        /// A lead's index k fixes its row in the drawing tests, so this order matters.
        /// </summary>
        private static readonly string[] Leads = { "I", "II", "III", "aVR", "aVL", "aVF", "V1", "V2", "V3", "V4", "V5", "V6" };

        /// <summary>
        /// Every code has the same CodeValue, so only CodeMeaning tells the channels apart.
        /// </summary>
        private static DicomDataSet Code(string meaning)
        {
            DicomDataSet code = new DicomDataSet();
            code.Add(Keyword.CodeValue, "1");
            code.Add(Keyword.CodingSchemeDesignator, "MDC");
            code.Add(Keyword.CodingSchemeVersion, "1");
            code.Add(Keyword.CodeMeaning, meaning);
            return code;
        }

        // A 12-lead ECG of 2000 samples at 500 Hz; lead k steps from 0 to (k + 1) * 100 uV halfway.
        internal static DicomDataSet TwelveLeads()
        {
            return Ecg(Leads.Select(lead => "Lead " + lead).ToArray());
        }

        // An ECG with one channel per code meaning, laid out as TwelveLeads.
        private static DicomDataSet Ecg(params string[] meanings)
        {
            // 2000 samples at 500 Hz is 4 s.
            const int samples = 2000;
            int n = meanings.Length;
            DicomDataSetCollection channels = new DicomDataSetCollection();
            // Samples are interleaved: sample j of channel k sits at j * n + k. The first half
            // stays 0 and the second half holds the step.
            short[] data = new short[samples * n];
            for (int k = 0; k < n; k++)
            {
                DicomDataSet channel = new DicomDataSet();
                channel.Add(Keyword.ChannelSourceSequence, new DicomDataSetCollection { Code(meanings[k]) });
                // Sensitivity 1 with correction factor 1 makes each stored value one microvolt.
                channel.Add(Keyword.ChannelSensitivity, "1");
                channel.Add(Keyword.ChannelSensitivityUnitsSequence, new DicomDataSetCollection { Code("microvolt") });
                channel.Add(Keyword.ChannelSensitivityCorrectionFactor, "1");
                channel.Add(Keyword.WaveformBitsStored, 16);
                channels.Add(channel);
                for (int j = samples / 2; j < samples; j++)
                    data[j * n + k] = (short)((k + 1) * 100);
            }
            DicomDataSet waveform = new DicomDataSet(ValidationTypes.None);
            waveform.Add(Keyword.NumberOfWaveformChannels, n);
            waveform.Add(Keyword.NumberOfWaveformSamples, samples);
            waveform.Add(Keyword.SamplingFrequency, "500");
            waveform.Add(Keyword.ChannelDefinitionSequence, channels);
            waveform.Add(Keyword.WaveformBitsAllocated, 16);
            // "SS" marks signed 16-bit samples, matching the short[] data.
            waveform.Add(Keyword.WaveformSampleInterpretation, "SS");
            waveform.Add(Keyword.WaveformData, data);
            DicomDataSet ecg = new DicomDataSet();
            ecg.Add(Keyword.SOPClassUID, (string)DicomUIDs.SOPClasses.TwelveLeadECGWaveform);
            ecg.Add(Keyword.WaveformSequence, new DicomDataSetCollection { waveform });
            return ecg;
        }

        [Fact]
        public void LoadEcgDrawsTwelveLeadsOverTheirSamples()
        {
            using (MyECGControl control = new MyECGControl { Size = new Size(200, 390) })
            using (Bitmap drawn = new Bitmap(200, 390))
            {
                control.LoadECG(TwelveLeads());
                control.DrawToBitmap(drawn, new Rectangle(0, 0, 200, 390));

                // 4 s at 25 mm/s is 100 mm and 13 rows of 15 mm are 195 mm: 2 pixels a millimetre.
                // Lead k's baseline is 30 (k + 1) down; its step of (k + 1) 100 uV at 10 mm/mV
                // rises 2 (k + 1) pixels, from the middle to the last sample.
                for (int k = 0; k < 12; k++)
                {
                    int baseline = 30 * (k + 1);
                    Assert.Equal(Color.Blue.ToArgb(), drawn.GetPixel(50, baseline).ToArgb());
                    Assert.Equal(Color.Blue.ToArgb(), drawn.GetPixel(196, baseline - 2 * (k + 1)).ToArgb());
                    // Past the step at x 100 the trace has left the baseline, so x 150 on the
                    // baseline must not be blue.
                    Assert.NotEqual(Color.Blue.ToArgb(), drawn.GetPixel(150, baseline).ToArgb());
                }
            }
        }

        [Fact]
        public void LoadEcgTakesAugmentedLeadsWrittenInCapitals()
        {
            using (MyECGControl control = new MyECGControl { Size = new Size(200, 390) })
            using (Bitmap drawn = new Bitmap(200, 390))
            {
                // Turns aVR, aVL and aVF into AVR, AVL and AVF.
                control.LoadECG(Ecg(Leads.Select(lead => "Lead " + (lead.StartsWith("a") ? lead.ToUpperInvariant() : lead)).ToArray()));
                control.DrawToBitmap(drawn, new Rectangle(0, 0, 200, 390));

                // aVR, aVL and aVF (k = 3, 4, 5) are drawn in their rows as in the test above.
                for (int k = 3; k < 6; k++)
                    Assert.Equal(Color.Blue.ToArgb(), drawn.GetPixel(196, 30 * (k + 1) - 2 * (k + 1)).ToArgb());
            }
        }

        [Fact]
        public void LoadEcgWithoutLimbLeadsIAndIILoadsTheChestLeads()
        {
            // This passes as long as loading six chest leads alone does not throw.
            using (MyECGControl control = new MyECGControl { Size = new Size(200, 390) })
                control.LoadECG(Ecg("Lead V1", "Lead V2", "Lead V3", "Lead V4", "Lead V5", "Lead V6"));
        }

        [Fact]
        public void Form1ShowsAnEcgInItsOwnControlAndLeavesACtImageToTheViewer()
        {
            DicomGlobal.SetRegWord("SuppressLicenceExceptionGUI", 1);
            using (global::TestApplication.Form1 form = new global::TestApplication.Form1())
            {
                form.Show();
                DicomViewer viewer = form.Controls.OfType<DicomViewer>().Single();
                DicomImage ct = DicomViewerTests.Checker(false);
                ct.DataSet.Add(Keyword.SOPClassUID, (string)DicomUIDs.SOPClasses.CT);
                // The ECG goes in first so that it takes cell 0.
                viewer.Images.Add(new DicomImage(TwelveLeads()));
                viewer.Images.Add(ct);
                // Two columns give each image its own cell.
                viewer.MultiColumns = 2;
                using (Bitmap bitmap = new Bitmap(viewer.Width, viewer.Height))
                using (Graphics graphics = Graphics.FromImage(bitmap))
                    viewer.PaintImages(new PaintEventArgs(graphics, viewer.ClientRectangle));

                // Exactly one child control must exist: the ECG gets one and the CT image gets
                // none.
                MyECGControl ecg = (MyECGControl)viewer.Controls.Cast<Control>().Single();
                Assert.Equal(viewer.CellArea(0), ecg.Bounds);
            }
        }
    }
}
