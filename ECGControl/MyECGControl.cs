using WelroVo;
using WelroVo.Enums;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace ECGControl
{
    public class MyECGControl : Control
    {
        /// <summary>
        /// Gain choices, which AmpInMsPerS turns into 10 or 20 millimetres per millivolt.
        /// </summary>
        public enum Amplitudes
        {
            Amp_10mmPerMv,
            Amp_20mmPerMv
        }

        /// <summary>
        /// Paper speed choices, which SpeedInMsPerS turns into 25 or 50 millimetres per second.
        /// </summary>
        public enum Speeds
        {
            Speed_25mmPerSec,
            Speed_50mmPerSec
        }

        /// <summary>
        /// Layout choices: Format_12x1 stacks 12 rows in one column, and Format_6x2 uses 6 rows in
        /// each of 2 columns.
        /// </summary>
        public enum LeadFormats
        {
            Format_12x1,
            Format_6x2
        }

        public Pen ThickGridPen { get; set; }
        public Pen ThinGridPen { get; set; }
        public Pen LinePen { get; set; }
        public LeadFormats LeadFormat { get; set; }
        public Amplitudes Amplitude { get; set; }
        public Speeds Speed { get; set; }
        public Brush Background { get; set; }
        public Font TextFont { get; set; }
        public Brush TextBrush { get; set; }

        /// <summary>
        /// Vertical distance, in millimetres before scaling, between one trace baseline and the
        /// next. RenderECG also uses it to set the total height, which is (rows + 1) times this
        /// value.
        /// </summary>
        public int ChannelSpacing { get; set; }

        /// <summary>
        /// Maps a channel source CodeMeaning to a ChannelID, ignoring case. LoadWaveform also
        /// searches it in reverse to name the leads it computes.
        /// </summary>
        static Dictionary<string, ChannelID> mapping = new Dictionary<string, ChannelID>(StringComparer.OrdinalIgnoreCase)
        {
            { "Lead I",  ChannelID.I },
            { "Lead II", ChannelID.II }, 
            { "Lead III", ChannelID.III },
            { "Lead V1", ChannelID.V1 },
            { "Lead V2", ChannelID.V2 },
            { "Lead V3", ChannelID.V3 },
            { "Lead V4", ChannelID.V4 },
            { "Lead V5", ChannelID.V5 },
            { "Lead V6", ChannelID.V6 },
            { "Lead aVF", ChannelID.aVF },
            { "Lead aVL", ChannelID.aVL },
            { "Lead aVR", ChannelID.aVR }
        };

        /// <summary>
        /// Header values and per-lead data for one waveform group. Channels is keyed by ChannelID,
        /// so each lead appears at most once.
        /// </summary>
        internal class Waveform
        {
            public int MultiplexGroupTimeOffset { get; set; }
            public int TriggerTimeOffset { get; set; }
            public string Originality { get; set; }
            public int NumberOfChannels { get; set; }
            public int NumberOfSamples { get; set; }
            public int SamplingFrequency { get; set; }

            public Dictionary<ChannelID, WaveformChannel> Channels { get; set; }

            public int BitsAllocated { get; set; }

            public string SampleInterpretation { get; set; }
            public long[] PaddingValue { get; set; }

            public Waveform()
            {
                Channels = new();
            }
        }

        /// <summary>
        /// The numeric values set the drawing order, because RenderECG sorts channels by this enum:
        /// I, II, III, aVR, aVL, aVF, then V1 to V6.
        /// </summary>
        internal enum ChannelID
        {
            I = 1,
            II = 2,
            III = 3,
            aVR = 4,
            aVL = 5,
            aVF = 6,
            V1 = 7,
            V2 = 8,
            V3 = 9,
            V4 = 10,
            V5 = 11,
            V6 = 12
        }

        /// <summary>
        /// Per-channel scaling values. A computed lead holds the same instance as lead I, so
        /// changing one changes both.
        /// </summary>
        internal class ChanellInfo
        {
            public float Sensitivity { get; set; }
            public DICOMCode SensitivityUnit { get; set; }
            public int SensitivityCorrectionFactor { get; set; }
            public int Baseline { get; set; }
            public int SampleSkew { get; set; }
            public ushort BitsStored { get; set; }
        }

        internal class WaveformChannel
        {
            //(3801608) | Waveform Channel | CODE | 1
            public DICOMCode source { get; set; }

            public ChannelID channelID { get; set; }

            //(3801616) | Channel Sensitivity | DS | 1 | In volts
            //(3801617) | Channel Sensitivity Units | CODE | 1    
            //(3801618) | Channel Sensitivity Correction Factor | US | 1 | Multiplier.
            //(3801619) | Channel Baseline | SS | 1
            //(3801621) | Channel Sample Skew | SS | 1
            //(3801626) | Bits Stored | US | 1
            public ChanellInfo info { get; set; }

            /// <summary>
            /// Zero-based position of the channel in the channel definition sequence. It is the
            /// channel's offset inside each interleaved sample frame.
            /// </summary>
            public int index { get; set; }

            /// <summary>
            /// Raw stored sample values converted to float. Sensitivity, correction factor and
            /// display gain are applied only when drawing.
            /// </summary>
            public float[] channelData { get; set; }
        }

        /// <summary>
        /// Holds the four text parts of a DICOM coded entry, copied in the order the constructor
        /// receives them.
        /// </summary>
        internal class DICOMCode
        {
            public string CodeValue { get; set; }
            public string CodingSchemeDesignator { get; set; }
            public string CodingSchemeVersion { get; set; }
            public string CodeMeaning { get; set; }

            public DICOMCode(string value, string scheme, string version, string meaning)
            {
                CodeValue = value;
                CodingSchemeDesignator = scheme;
                CodingSchemeVersion = version;
                CodeMeaning = meaning;
            }

        }

        /// <summary>
        /// Null until LoadECG finds a waveform sequence. OnPaint draws only the background while it
        /// is null.
        /// </summary>
        private Waveform waveform;

        /// <summary>
        /// Sets the display defaults. The grid pens have width 0, which GDI+ draws one pixel wide
        /// at any scale.
        /// </summary>
        public MyECGControl()
        {
            Background = Brushes.White;
            ThinGridPen = new Pen(Brushes.Pink, 0);
            ThickGridPen = new Pen(Brushes.PaleVioletRed, 0);
            LinePen = Pens.Blue;
            LeadFormat = LeadFormats.Format_12x1;
            Amplitude = Amplitudes.Amp_10mmPerMv;
            Speed = Speeds.Speed_25mmPerSec;
            TextFont = SystemFonts.DialogFont;
            TextBrush = Brushes.Black;
            ChannelSpacing = 15;
        }

        /// <summary>
        /// The background is filled on every paint, so the grid and traces are always drawn over a
        /// clean surface.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.FillRectangle(Background, ClientRectangle);
            if (waveform != null)
                RenderECG(e.Graphics, Size, waveform);
        }

        /// <summary>
        /// The field is assigned only after LoadWaveform returns. If loading throws, the previous
        /// waveform stays in place. A data set without a waveform sequence sets the field to null.
        /// </summary>
        public void LoadECG(DicomDataSet data)
        {
            waveform = LoadWaveform(data);
        }

        /// <summary>
        /// Only item 0 of the waveform sequence is read. Each header value stays 0 or null when its
        /// element is absent. Sample data is decoded only inside the channel definition branch, so
        /// without channel definitions the result has no channels.
        /// </summary>
        private Waveform LoadWaveform(DicomDataSet data)
        {
            if (data[Keyword.WaveformSequence].ExistsWithValue)
            {
                DicomDataSetCollection aw = (DicomDataSetCollection)data[Keyword.WaveformSequence].Value;
                DicomDataSet wvSequence = aw[0];

                Waveform res = new();

                //MultiplexGroupTimeOffset
                if (wvSequence[Keyword.MultiplexGroupTimeOffset].ExistsWithValue)
                    res.MultiplexGroupTimeOffset = Convert.ToInt32(wvSequence[Keyword.MultiplexGroupTimeOffset].Value);

                //Trigger Time Offset
                if (wvSequence[Keyword.TriggerTimeOffset].ExistsWithValue)
                    res.TriggerTimeOffset = Convert.ToInt32(wvSequence[Keyword.TriggerTimeOffset].Value);

                //Originality
                if (wvSequence[Keyword.WaveformOriginality].ExistsWithValue)
                    res.Originality = wvSequence[Keyword.WaveformOriginality].Value.ToString();

                //Number of Channels
                if (wvSequence[Keyword.NumberofWaveformChannels].ExistsWithValue)
                    res.NumberOfChannels = Convert.ToInt32(wvSequence[Keyword.NumberofWaveformChannels].Value);

                //Number of Samples
                if (wvSequence[Keyword.NumberofWaveformSamples].ExistsWithValue)
                    res.NumberOfSamples = Convert.ToInt32(wvSequence[Keyword.NumberofWaveformSamples].Value);

                //Sampling Frequency
                if (wvSequence[Keyword.SamplingFrequency].ExistsWithValue)
                    res.SamplingFrequency = Convert.ToInt32(wvSequence[Keyword.SamplingFrequency].Value);

                //Bits Allocated
                if (wvSequence[Keyword.WaveformBitsAllocated].ExistsWithValue)
                    res.BitsAllocated = Convert.ToInt32(wvSequence[Keyword.WaveformBitsAllocated].Value);

                //Sample Interpretation
                if (wvSequence[Keyword.WaveformSampleInterpretation].ExistsWithValue)
                    res.SampleInterpretation = wvSequence[Keyword.WaveformSampleInterpretation].Value.ToString();

                //CHANNEL DEFINITION SEQUENCE
                if (wvSequence[Keyword.ChannelDefinitionSequence].ExistsWithValue)
                {
                    // Counts every definition item, including duplicates that are later skipped,
                    // so index stays equal to the position in each interleaved frame.
                    int channelIndex = 0;
                    foreach (DicomDataSet m in (DicomDataSetCollection)wvSequence[Keyword.ChannelDefinitionSequence].Value)
                    {
                        WaveformChannel ch = new ();
                        ch.index = channelIndex++;
                        ch.info = new ChanellInfo();

                        //CHANNEL SOURCE
                        if (m[Keyword.ChannelSourceSequence].ExistsWithValue)
                        {
                            DicomDataSetCollection source = (DicomDataSetCollection)(m[Keyword.ChannelSourceSequence].Value);
                            var sb = source.First();
                            ch.source = new(
                                sb[Keyword.CodeValue].Value.ToString(),
                                sb[Keyword.CodingSchemeDesignator].Value.ToString(),
                                sb[Keyword.CodingSchemeVersion].Value.ToString(),
                                sb[Keyword.CodeMeaning].Value.ToString());

                            // The lookup is by the CodeMeaning text, ignoring case. A meaning missing from
                            // mapping throws KeyNotFoundException, which stops the whole load.
                            ch.channelID = mapping[ch.source.CodeMeaning];
                        }

                        // The sensitivity text is parsed with float.Parse, which uses the current
                        // culture's number format.
                        if (m[Keyword.ChannelSensitivity].ExistsWithValue)
                            ch.info.Sensitivity = float.Parse(m[Keyword.ChannelSensitivity].Value.ToString());

                        //CHANNEL SENSITIVITY UNITS
                        if (m[Keyword.ChannelSensitivityUnitsSequence].ExistsWithValue)
                        {
                            DicomDataSetCollection source = (DicomDataSetCollection)(m[Keyword.ChannelSensitivityUnitsSequence].Value);
                            var sb = source.First();
                            ch.info.SensitivityUnit = new(
                                sb[Keyword.CodeValue].Value.ToString(),
                                sb[Keyword.CodingSchemeDesignator].Value.ToString(),
                                sb[Keyword.CodingSchemeVersion].Value.ToString(),
                                sb[Keyword.CodeMeaning].Value.ToString());
                        }

                        //CHANNEL SENSITIVITY CORRECTION FACTOR
                        if (m[Keyword.ChannelSensitivityCorrectionFactor].ExistsWithValue)
                            ch.info.SensitivityCorrectionFactor = Convert.ToInt32(m[Keyword.ChannelSensitivityCorrectionFactor].Value);

                        //CHANNEL BASELINE
                        if (m[Keyword.ChannelBaseline].ExistsWithValue)
                            ch.info.Baseline = Convert.ToInt32(m[Keyword.ChannelBaseline].Value);

                        //CHANNEL SAMPLE SKEW
                        if (m[Keyword.ChannelSampleSkew].ExistsWithValue)
                            ch.info.SampleSkew = Convert.ToInt32(m[Keyword.ChannelSampleSkew].Value);

                        //BITS STORED
                        if (m[Keyword.WaveformBitsStored].ExistsWithValue)
                            ch.info.BitsStored = Convert.ToUInt16(m[Keyword.WaveformBitsStored].Value);

                        //ADD CHANNEL
                        if (!res.Channels.ContainsKey(ch.channelID))
                            res.Channels.Add(ch.channelID, ch);
                    }

                    // 8-bit data is read as a byte array. 16-bit data is read as short or ushort,
                    // depending on SampleInterpretation. Any other value, including 0 when the
                    // element was absent, throws.
                    switch (res.BitsAllocated)
                    {
                        case 8:
                            byte[] data1 = (byte[])wvSequence[Keyword.WaveformData].Value;
                            CheckWaveformSize(res, data1.Length);
                            foreach (KeyValuePair<ChannelID, WaveformChannel> kv in res.Channels)
                            {
                                WaveformChannel ch1 = kv.Value;

                                ch1.channelData = new float[res.NumberOfSamples];
                                for (int i = 0; i < res.NumberOfSamples; i++)
                                {
                                    // Samples are stored frame by frame. For example, with 3
                                    // channels, sample 2 of the channel at index 1 is at 1 + 3 * 2
                                    // = 7.
                                    ch1.channelData[i] = data1[ch1.index + res.NumberOfChannels * i];
                                }
                            }

                            break;
                        case 16:
                            // SampleInterpretation must be non-null here, because Equals is called
                            // on it. An interpretation other than SS or US leaves every
                            // channelData null.
                            if (res.SampleInterpretation.Equals("SS"))
                            {
                                short[] ssdata = (short[])wvSequence[Keyword.WaveformData].Value;
                                CheckWaveformSize(res, ssdata.Length);
                                foreach (KeyValuePair<ChannelID, WaveformChannel> k in res.Channels)
                                {
                                    WaveformChannel ch = k.Value;
                                    ch.channelData = new float[res.NumberOfSamples];
                                    for (int i = 0; i < res.NumberOfSamples; i++)
                                    {
                                        ch.channelData[i] = ssdata[i * res.NumberOfChannels + ch.index];
                                    }
                                }
                            }

                            // Same de-interleaving as the SS branch, but over unsigned 16-bit
                            // values.
                            if (res.SampleInterpretation.Equals("US"))
                            {
                                ushort[] usdata = (ushort[])wvSequence[Keyword.WaveformData].Value;
                                CheckWaveformSize(res, usdata.Length);
                                foreach (KeyValuePair<ChannelID, WaveformChannel> k in res.Channels)
                                {
                                    WaveformChannel ch = k.Value;
                                    ch.channelData = new float[res.NumberOfSamples];
                                    for (int i = 0; i < res.NumberOfSamples; i++)
                                        ch.channelData[i] = usdata[ch.index + res.NumberOfChannels * i];
                                }
                            }
                            break;
                        default:
                            throw (new Exception("Bit depth not supported"));
                    }

                    //infer missing leads (III, aVR, aVL, aVF)
                    if (res.Channels.ContainsKey(ChannelID.I) &&
                        res.Channels.ContainsKey(ChannelID.II))
                    {
                        // Only these four leads are ever computed, and a lead already present in
                        // the data is kept as it is.
                        ChannelID[] inferedChannels = new ChannelID[] { ChannelID.III, ChannelID.aVL, ChannelID.aVR, ChannelID.aVF };
                        for (int i = 0; i < inferedChannels.Length; i++)
                        {
                            var channel = inferedChannels[i];
                            if (res.Channels.ContainsKey(channel))
                                continue;

                            // The computed lead takes lead I's coding scheme and code value, and
                            // its name from the reverse mapping lookup. It uses lead I's info
                            // object, so it is drawn with lead I's sensitivity.
                            WaveformChannel newWCh = new()
                            {
                                source = new DICOMCode(
                                    res.Channels[ChannelID.I].source.CodeValue,
                                    res.Channels[ChannelID.I].source.CodingSchemeDesignator,
                                    res.Channels[ChannelID.I].source.CodingSchemeVersion,
                                    mapping.Where(m => m.Value == channel).Select(m => m.Key).First()),
                                channelData = new float[res.NumberOfSamples],
                                info = res.Channels[ChannelID.I].info,
                                channelID = channel
                            };
                            Func<float, float, float> func = null;
                            switch (channel)
                            {
                                case ChannelID.III:
                                    func = (I, II) => II - I;
                                    break;
                                case ChannelID.aVR:
                                    func = (I, II) => (I + II) / (-2);
                                    break; 
                                case ChannelID.aVL:
                                    func = (I, II) => I - II / 2;
                                    break;
                                case ChannelID.aVF:
                                    func = (I, II) => II - I / 2;
                                    break;
                                default:
                                    break;
                            }
                            for (int j = 0; j < res.NumberOfSamples; j++)
                            {
                                newWCh.channelData[j] = func(res.Channels[ChannelID.I].channelData[j], res.Channels[ChannelID.II].channelData[j]);
                            }
                            // Adding to Channels here is safe inside the loop because the loop
                            // walks the fixed inferedChannels array, not the dictionary.
                            res.Channels.Add(channel, newWCh);
                        }
                    }
                }

                return res;
            }

            return null;
        }

        /// <summary>
        /// Throws unless the channel count is positive, the sample count is not negative, and every
        /// kept channel index is below the channel count. It also throws unless the data holds at
        /// least channels times samples values. For example, 12 channels of 5000 samples need at
        /// least 60000 values. The product is taken as long so that large counts cannot overflow
        /// int.
        /// </summary>
        private static void CheckWaveformSize(Waveform res, int dataLength)
        {
            if (res.NumberOfChannels <= 0 || res.NumberOfSamples < 0 ||
                (long)res.NumberOfChannels * res.NumberOfSamples > dataLength ||
                res.Channels.Values.Any(c => c.index >= res.NumberOfChannels))
                throw (new Exception("Waveform data does not match the number of channels and samples"));
        }

        /// <summary>
        /// scaling is in pixels per millimetre on each axis. Thin lines are drawn first and thick
        /// lines after them, so the 5 mm lines stay visible where both fall on the same position.
        /// </summary>
        private void DrawGrid(Graphics g, Size sz, Waveform waveform, SizeF scaling)
        {
            // drawXStep is the 1 mm minor spacing and drawYStep the 5 mm major spacing, used for
            // both directions despite their names.
            int drawXStep = 1;     // every 1 mm

            int drawYStep = 5;     // every 5 mm

            float w = sz.Width;
            float h = sz.Height;

            // Draws all minor DrawY axis
            for (float x = 0; x < w; x += drawXStep * scaling.Width)
            {
                g.DrawLine(ThinGridPen, x, 0, x, h);
            }

            // Draws all minor DrawX axis
            for (float y = 0; y < h; y += drawXStep * scaling.Height)
            {
                g.DrawLine(ThinGridPen, 0, y, w, y);
            }

            // Draws all major DrawY axis
            for (float x = 0; x < w; x += drawYStep * scaling.Width)
            {
                g.DrawLine(ThickGridPen, x, 0, x, h);
            }

            // Draws all major DrawX axis
            for (float y = 0; y < h; y += drawYStep * scaling.Height)
            {
                g.DrawLine(ThickGridPen, 0, y, w, y);
            }
        }

        /// <summary>
        /// nWide and nHigh give the number of columns and rows for the chosen LeadFormat.
        /// </summary>
        private void RenderECG(Graphics g, System.Drawing.Size sz, Waveform waveform)
        {
            int nWide = LeadFormat == LeadFormats.Format_12x1 ? 1 : 2;
            int nHigh = LeadFormat == LeadFormats.Format_12x1 ? 12 : 6;

            //setup the scaling fo the axis lines
            WaveformChannel channel = waveform.Channels.Values.First();
            // Despite the name, this is the trace length in millimetres. For example, 5000 samples
            // at 500 Hz and 25 mm/s give 250 mm per column, multiplied by the column count.
            float currentDataLenghtMs = waveform.NumberOfSamples * SpeedInMsPerS() / waveform.SamplingFrequency * nWide;
            // Height in millimetres: one spacing per row plus one spare. With 12 rows and spacing
            // 15, that is 195 mm.
            float currentDataHeightMs = (nHigh + 1) * ChannelSpacing;
            // The smaller of the two pixels-per-millimetre ratios, so that all the data fits. A
            // 1000 by 600 pixel control with 250 mm by 195 mm gives min(4, 3.08), about 3.08.
            float scaling = Math.Min(Size.Width / currentDataLenghtMs, Size.Height / currentDataHeightMs);
            SizeF scalingFactor = new(scaling, scaling);

            //draw the grid
            DrawGrid(g, sz, waveform, scalingFactor);

            //get the channels to be rendered
            List<WaveformChannel> waveformChannels = waveform.Channels.Values.OrderBy(cl => cl.channelID).ToList();

            //draw channels
            DrawChannels(g, waveform, Size, waveformChannels, scalingFactor, nWide, nHigh);
        }


        /// <summary>
        /// Returns the display gain in millimetres per millivolt, falling back to 10.
        /// </summary>
        float AmpInMsPerS()
        {
            switch (Amplitude)
            {
                case Amplitudes.Amp_10mmPerMv:
                    return 10;
                case Amplitudes.Amp_20mmPerMv:
                    return 20;
                default:
                    return 10;

            }
        }

        /// <summary>
        /// Returns the paper speed in millimetres per second, falling back to 25.
        /// </summary>
        float SpeedInMsPerS()
        {
            switch (Speed)
            {
                case Speeds.Speed_25mmPerSec:
                    return 25;
                case Speeds.Speed_50mmPerSec:
                    return 50;
                default:
                    return 25;
            }
        }

        /// <summary>
        /// Draws each channel as one polyline, placed in a row and column chosen by its position in
        /// the sorted list.
        /// </summary>
        private void DrawChannels(Graphics g, Waveform waveform, System.Drawing.Size size, List<WaveformChannel> channels, SizeF Scaling, int nWide, int nHigh)
        {
            float ampInMsPerS = AmpInMsPerS();
            float speedInMsPerS = SpeedInMsPerS();
            for (int i = 0; i < channels.Count; i++)
            {
                // Integer division picks the column, and each column starts at a whole-pixel
                // fraction of the width. In 6x2 layout, channel 7 gets column 1 and row 1, so its
                // baseline is at 2 * 15 * scale.
                float width = i / nHigh * (Size.Width / nWide);
                // The baseline is the row number plus one, times the spacing, in pixels. Row 0
                // therefore sits one spacing below the top edge.
                float height = (i % nHigh + 1) * ChannelSpacing * Scaling.Height;

                PointF[] points = new PointF[channels[i].channelData.Length];

                //draw channel name
                g.DrawString(channels[i].source.CodeMeaning.Replace("Lead ", ""), TextFont, TextBrush, new PointF(width + 5, height - Font.Size - ChannelSpacing*Scaling.Height/3));
                for (int j = 0; j < channels[i].channelData.Length; j++)
                {
                    // Raw value times sensitivity, correction factor, mm/mV gain and pixel scale,
                    // divided by 1000. For example, 200 * 5 * 1 * 10 * 4 / 1000 = 40 pixels. When
                    // the correction factor was absent it is 0, and the trace is flat.
                    float amplitude = (channels[i].channelData[j] * channels[i].info.Sensitivity * channels[i].info.SensitivityCorrectionFactor * ampInMsPerS * Scaling.Height)/ 1000;
                    // Sample time in seconds times paper speed times pixel scale. For example,
                    // sample 500 at 500 Hz, 25 mm/s and scale 4 lies 100 pixels right of the
                    // column start.
                    float offset = ( j ) / (float)waveform.SamplingFrequency * speedInMsPerS * Scaling.Width;
                    points[j] = new PointF(width + offset, height - amplitude);
                }

                // Y grows downward on screen, so subtracting the amplitude from the baseline draws
                // positive values upward.
                g.DrawLines(LinePen, points);
            }
        }

    }
}
