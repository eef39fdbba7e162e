using System;
using WelroVo.Enums;

namespace WelroVo.DicomCodecs
{
	/// <summary>
	/// Informal JPEG2000 compression options (see GUI test program)
	/// </summary>
	public class Jpeg2000CompressionOptions : ICloneable
	{
		/// <summary>
		/// Creates a new instance of the class
		/// </summary>
		public Jpeg2000CompressionOptions()
		{
			Rate = 1.0;
			// -1 requests the default level count, resolved by ActualLevels.
			Levels = -1;
			Layers = 1;

			// Defaults to the 9-7 irreversible filter; a lossless encoder is expected to choose
			// its own filter, which is why this setter is internal.
			Transform = WaveletTransform.Wavelet99_1;

			Progression = Progression.LRCP;
		}

		bool boy;
		/// <summary>
		/// Gets/sets a depricated flag
		/// </summary>
		public bool ForJpip
		{
			get
			{
				return boy;
			}
			set
			{
				boy = value;
			}
		}
		private double rate;
		/// <summary>
		/// Gets/sets the target bitrate
		/// </summary>
		public double Rate
		{
			get { return rate; }
			set { rate = value; }
		}
		/// <summary>
		/// Gets/sets the no of levels allowed by the encoder
		/// </summary>
		public int Levels
		{
			get { return levels; }
			set { levels = value; }
		}
		/// <summary>
		/// Returns the actual no of levels used by the codec based on the request
		/// </summary>
		public int ActualLevels
		{
			get
			{
				// -1 stands for the codec default of 5 decomposition levels; any other value,
				// including 0, is passed on unchanged.
				if (Levels == -1) return 5;
				return Levels;
			}
		}
		private bool lossy;
		/// <summary>
		/// Gets/sets if compression is to be lossless or lossy
		/// </summary>
		public bool Lossy
		{
			get { return lossy; }
			set { lossy = value; }
		}
        private WaveletTransform transform;
        /// <summary>
        /// Used internally by the codec to indicate the type of filter being used
        /// </summary>
        internal WaveletTransform Transform
        {
            get { return transform; }
            set { transform = value; }
        }
        private int precinctSize;
        /// <summary>
        /// Gets/sets the precinct size image option. -1 for reset to max size
        /// </summary>
        public int PrecinctSize
        {
            get { return precinctSize; }
            set { precinctSize = value; }
        }
		/// <summary>
		/// Gets/sets the no of layers
		/// </summary>
		public int Layers
		{
			get { return layers; }
			set { layers = value; }
		}
        private Progression progression;
        /// <summary>
        /// Gets/sets the progression order from the Progression enum
        /// </summary>
        public Progression Progression
        {
            get { return progression; }
            set { progression = value; }
        }

		/// <summary>
		/// Clone method implementation
		/// </summary>
		/// <returns></returns>
		public object Clone()
		{
			// Shallow copy is enough because every field is a value type or an enum.
			return this.MemberwiseClone();
		}
        private int levels;
        private int layers;

		/// <summary>
		/// Returns a new Jpeg2000CompressionOptions object by querying the JPEG2000 image data of the dataset
		/// </summary>
		/// <param name="DataSet">the dataset containing the JPEG2000 imaga data</param>
		/// <param name="Frame">the frame being searched for</param>
		/// <returns>a Jpeg2000CompressionOptions object containing the specified parameters for the encoding process</returns>
		public static Jpeg2000CompressionOptions OptionsFromImage(DicomDataSet DataSet, int Frame)
		{
            object decompressor;
            // A null dataset yields null rather than an exception, the same result as a frame that
            // is not JPEG 2000.
            if (DataSet != null)
                decompressor = DataSet.GetDecompressor(DataSet.OriginalTS, Frame, false);
            else
                return null;
            // Only a JPEG 2000 codestream decompressor carries coding-style data; any other
            // transfer syntax gives null here.
            CodestreamFrame frame = decompressor as CodestreamFrame;
            if (frame == null) return null;
            Jpeg2000CompressionOptions options = new Jpeg2000CompressionOptions();
            // The numeric progression order from the codestream is cast straight to the enum, so
            // the enum values must follow the codestream numbering.
            options.Progression = (Progression)frame.CodecContext.CodingStyle.ProgressionOrder;
            options.Layers = frame.CodecContext.CodingStyle.LayerCount;
            options.Levels = frame.CodecContext.CodingStyle.DecompositionLevels;
            // With no precinct sizes in the coding style, -1 marks maximum-size precincts;
            // otherwise only the first size is kept, and Rate, Lossy and Transform stay at their
            // defaults.
            if (frame.CodecContext.CodingStyle.PrecinctSizes == null) options.PrecinctSize = -1;
            else options.PrecinctSize = frame.CodecContext.CodingStyle.PrecinctSizes[0];
            return options;
		}
	}
}
