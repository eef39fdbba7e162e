using System;

namespace WelroVo.DicomCodecs
{
	/// <summary>
	/// Informal JPEG Loss Less compression options (see GUI test program) 
	/// </summary>
	public class JpegLSCompressionOptions : ICloneable
	{
		private int T1Value;
		private int T2Value;
		private int T3Value;
	    /// <summary>
	    /// Byte type limits Near to 0-255; 0 is the lossless case.
	    /// </summary>
	    private byte NearValue;
        /// <summary>
        /// not currently implemented
        /// </summary>
        public int T1
        {
            get { return T1Value; }
            set { T1Value = value; }
        }
        /// <summary>
        /// not currently implemented
        /// </summary>
        public int T2
        {
            get { return T2Value; }
            set { T2Value = value; }
        }
        /// <summary>
        /// not currently implemented
        /// </summary>
        public int T3
        {
            get { return T3Value; }
            set { T3Value = value; }
        }
        /// <summary>
        /// Not currently implemented
        /// </summary>
        public byte Near
        {
            get { return NearValue; }
            set { NearValue = value; }
        }

		/// <summary>
		/// Clone method implementation
		/// </summary>
		/// <returns></returns>
		public object Clone()
		{
			// All fields are value types, so a memberwise copy shares no state with the original.
			return this.MemberwiseClone();
		}
	}
}
