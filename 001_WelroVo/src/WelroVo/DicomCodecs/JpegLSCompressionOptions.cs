using System;

namespace WelroVo.DicomCodecs
{
    /// <summary>
    /// define the options for JPEGLS compression
    /// </summary>
    public class JpegLSCompressionOptions : ICloneable
    {
        /// <summary>
        /// The thresholds are passed as given, with no range check here.
        /// </summary>
        private int t1;
        /// <summary>
        /// the T1 value of the JPEGLS algorithm
        /// </summary>
        public int Threshold1
        {
            get { return t1; }
            set { t1 = value; }
        }

        private int t2;
        /// <summary>
        /// the T2 value of the JPEGLS algorithm
        /// </summary>
        public int Threshold2
        {
            get { return t2; }
            set { t2 = value; }
        }

        private int t3;
        /// <summary>
        /// the T3 value of the JPEGLS algorithm
        /// </summary>
        public int Threshold3
        {
            get { return t3; }
            set { t3 = value; }
        }

        /// <summary>
        /// A byte, so the NEAR value is limited to 0..255; 0 requests lossless coding.
        /// </summary>
        private byte near;
        /// <summary>
        /// the NEAR value of the JPEGLS algorithm
        /// </summary>
        public byte Near
        {
            get { return near; }
            set { near = value; }
        }

        #region ICloneable Members

        /// <summary>
        /// A shallow copy is enough because all fields are value types, so a clone shares no state
        /// with the original.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        #endregion
    }
}
