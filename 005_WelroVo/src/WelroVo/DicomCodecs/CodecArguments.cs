using System;
using System.IO;
using System.Drawing;
using WelroVo.Internal;
using WelroVo.Enums;

namespace WelroVo.DicomCodecs
{
	/// <summary>
	/// Encapsulation of the arguments passed to and from a DICOM codec
	/// </summary>
	public class DicomCodecBaseArguments
	{
		/// <summary>
		/// Every geometry and colour property reads through this dataset each time they are read,
		/// so they reflect the dataset's current values rather than a snapshot taken at
		/// construction.
		/// </summary>
		private DicomDataSet dataSet;

		/// <summary>
		/// Internal constructor used by the codecs
		/// </summary>
		/// <param name="DataSet">The dataset</param>
		internal DicomCodecBaseArguments(DicomDataSet DataSet)
		{
			this.dataSet = DataSet;
		}
        /// <summary>
        /// Size
        /// </summary>
        public Size Size => 
dataSet.Size;

        /// <summary>
        /// Planes
        /// </summary>
        public int Planes => dataSet.Planes;

        /// <summary>
        /// Planar configuration
        /// </summary>
        public int Planarconfig => dataSet.PlanarConfig;

        /// <summary>
        /// Bits allocated
        /// </summary>
        public int BitsAllocated =>
dataSet.BitsAllocated;

        /// <summary>
        /// Bits stored
        /// </summary>
        public int BitsStored =>
dataSet.BitsStored;

        /// <summary>
        /// Photometric interpretation
        /// </summary>
        public string PhotometricInterpretation =>
dataSet.UncompressedPI;

        /// <summary>
        /// Signed
        /// </summary>
        public bool isSigned => dataSet.PixelRepresentation > 0;

        /// <summary>
        /// Containing dataset
        /// </summary>
        public DicomDataSet DataSet => dataSet;

        /// <summary>
        /// Implementation Class Uid
        /// </summary>
        public string ImplementationUID =>
            dataSet.InstanceUid;
    }
    /// <summary>
    /// Encapsulation of the arguments passed to and from a DICOM codec during decompression operations
    /// </summary>
    public class DecompressionArguments : DicomCodecBaseArguments
    {
        private PixelRequest pixelRequest;
        /// <summary>
        /// Overrides the value of DicomDataSet.CacheOnAccess
        /// </summary>
        public ReadBehaviours ReadBehaviour;

        private int mframe;
        /// <summary>
        /// Readonly reference only: codecs fill the caller's array in place, and the array itself
        /// cannot be swapped after construction.
        /// </summary>
        private readonly System.Array destinationArray;
        private readonly Stream sourceStream;
        private readonly string inputts;
        /// <summary>
        /// Internal constructor used by the codecs
        /// </summary>
        /// <param name="DataSet" />
        /// <param name="Source" />
        /// <param name="Dest" />
        /// <param name="InputTS" />
        /// <param name="Request" />
        /// <param name="Frame" />
        internal DecompressionArguments(DicomDataSet DataSet,  Stream Source, Array Dest, string InputTS, PixelRequest Request, int Frame)
            : base(DataSet)
        {
            this.inputts = InputTS;
            this.destinationArray = Dest;
            this.sourceStream = Source;
            this.pixelRequest = Request;
            // Assigned after the request is stored, but the default request in the PixelRequest
            // getter reads Frame only when it is asked for, so this order does not affect it.
            this.Frame = Frame;
        }
        /// <summary>
        /// Returns the requested frame
        /// </summary>
        public int Frame
        {
            get { return mframe; }
            set { mframe = value; }
        }
        /// <summary>
        /// Pixel request
        /// </summary>
        public PixelRequest PixelRequest
        {
            get
            {
                // A null request is never stored; each read builds a fresh whole-image,
                // full-scale, synchronous request for the current Frame and all planes, so changes
                // made to the returned object are lost unless it is assigned back.
                return pixelRequest ?? new PixelRequest(PixelRequest.UnitArea, 1f, RequestType.Synchronous, Frame, Planes);
            }
            set
            {
                this.pixelRequest = value;
            }
        }
        /// <summary>
        /// Image Array
        /// </summary>
        public System.Array DestinationArray
        {
            get { return destinationArray; }
        }
        /// <summary>
        /// The stream containing encoded data
        /// </summary>
        public Stream SourceStream
        {
            get { return sourceStream; }
        }
        /// <summary>
        /// InputTransferSyntax
        /// </summary>
        public string InputTransferSyntax
        {
            get { return inputts; }
        }
    }
    /// <summary>
    /// Encapsulation of the arguments passed to and from a DICOM codec during import operations
    /// </summary>
    public class ImportArguments : DicomCodecBaseArguments
    {
        private string lossyType;
        private readonly Stream sourceStream;
        private readonly string inputts;
        private bool importPixelData;
        /// <summary>
        /// Internal constructor used by the codecs
        /// </summary>
        /// <param name="DataSet" />
        /// <param name="Source" />
        /// <param name="Dest" />
        /// <param name="InputTS" />
        internal ImportArguments(DicomDataSet DataSet, Stream Source, Image Dest, string InputTS)
            : base(DataSet)
        {
            this.inputts = InputTS;
            this.sourceStream = Source;
            // Pixel data is imported by default; a codec clears this flag to bring in only the
            // header attributes.
            this.ImportPixelData = true;
        }
        /// <summary>
        /// Type of lossy compression inferred from the original data
        /// </summary>
        public string LossyType
        {
            get { return lossyType; }
            set { lossyType = value; }
        }
        /// <summary>
        /// The stream containing the source data
        /// </summary>
        public Stream SourceStream
        {
            get { return sourceStream; }
        }
        /// <summary>
        /// The input transfer syntax
        /// </summary>
        public string InputTransferSyntax
        {
            get { return inputts; }
        }
        /// <summary>
        /// gets/sets the flag indicating if pixel data should be imported
        /// </summary>
        public bool ImportPixelData
        {
            get { return importPixelData; }
            set { importPixelData = value; }
        }
    }
    /// <summary>
    /// Encapsulation of the arguments passed to and from a DICOM codec during compression or transcoding operations
    /// </summary>
    public class ModificationArguments : DicomCodecBaseArguments
    {
        /// <summary>
        /// Kept as object because each codec reads its own quality type from it; a codec must check
        /// the type before casting.
        /// </summary>
        private readonly object quality;

        /// <summary>
        /// Internal constructor
        /// </summary>
        /// <param name="DataSet" />
        /// <param name="OutputTS" />
        /// <param name="Quality" />
        internal ModificationArguments(DicomDataSet DataSet, string OutputTS, object Quality)
            : base(DataSet)
        {
            // Intercept 0 and slope 1 leave stored values unchanged, so a codec that does not
            // rescale writes no change to the pixel values.
            offset = 0.0f;
            scale = 1.0f;
            // Empty strings rather than null let codecs test these without null checks; an empty
            // colour space means no particular target was asked for.
            RequestedColourSpace = "";
            LossyDescription = "";
            this.outputts = OutputTS;
            this.quality = Quality;

        }
        /// <summary>
        /// Quality requested for lossy operations
        /// </summary>
        public object Quality
        {
            get { return quality; }
        }

        private readonly string outputts;
        private string rcs;
        private string lds;
        private string lms;
        private float offsetValue;
        private float scaleValue;


        /// <summary>
        /// Output transfer syntax requested
        /// </summary>
        public string OutputTransferSyntax
        {
            get { return outputts; }
        }
        /// <summary>
        /// The colourspace that we wish the transcoder to aim for
        /// </summary>
        public string RequestedColourSpace
        {
            get { return rcs; }
            set { rcs = value; }
        }
        /// <summary>
        /// Description to be placed in (0028,2114) if lossy compression takes place
        /// </summary>
        public string LossyDescription
        {
            get { return lds; }
            set { lds = value; }
        }
        /// <summary>
        /// Algorithm description to be placed in (0028,2110) if lossy compression takes place
        /// </summary>
        public string LossyMethod
        {
            get { return lms; }
            set { lms = value; }
        }
        /// <summary>
        /// RescaleIntercept to be placed in the dataset (0028,1052)
        /// </summary>
        public float offset
        {
            get { return offsetValue; }
            set { offsetValue = value; }
        }
        /// <summary>
        /// RescaleSlope to be placed in the dataset (0028,1053)
        /// </summary>
        public float scale
        {
            get { return scaleValue; }
            set { scaleValue = value; }
        }
    }
}
