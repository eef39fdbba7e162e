/*
 * Bundles a data set, handed on to DicomCodecBaseArguments, with the settings for one modification
 * request. The output transfer syntax and the quality are fixed once the object is built. Colour
 * space, lossy description and method, offset and scale can still be changed afterwards.
 */
namespace WelroVo.DicomCodecs
{
    public class ModificationArguments : DicomCodecBaseArguments
    {
        /// <summary>
        /// Typed as object, so any value or null can be carried; this class neither reads nor
        /// checks it.
        /// </summary>
        readonly object quality;
        readonly string outputTransferSyntax;
        string requestedColourSpace;
        string lossyDescription;
        string lossyMethod;
        float offset;
        float scale;

        /// <summary>
        /// Internal, so only code in this assembly creates these arguments; the setup gives neutral
        /// starting values before a caller adjusts them.
        /// </summary>
        internal ModificationArguments(DicomDataSet dataSet, string outputTransferSyntax, object quality)
            : base(dataSet)
        {
            // A caller that never sets Offset or Scale reads back 0 and 1.
            this.Offset = 0f;
            this.Scale = 1f;
            this.RequestedColourSpace = "";
            this.LossyDescription = "";
            this.outputTransferSyntax = outputTransferSyntax;
            this.quality = quality;
        }

        public object Quality
        {
            get
            {
                return this.quality;
            }
        }

        public string OutputTransferSyntax
        {
            get
            {
                return this.outputTransferSyntax;
            }
        }

        public string RequestedColourSpace
        {
            get
            {
                return this.requestedColourSpace;
            }
            set
            {
                this.requestedColourSpace = value;
            }
        }

        public string LossyDescription
        {
            get
            {
                return this.lossyDescription;
            }
            set
            {
                this.lossyDescription = value;
            }
        }

        /// <summary>
        /// The constructor fills the other two strings with empty text, but this one stays null
        /// until a caller assigns it.
        /// </summary>
        public string LossyMethod
        {
            get
            {
                return this.lossyMethod;
            }
            set
            {
                this.lossyMethod = value;
            }
        }

        public float Offset
        {
            get
            {
                return this.offset;
            }
            set
            {
                this.offset = value;
            }
        }

        public float Scale
        {
            get
            {
                return this.scale;
            }
            set
            {
                this.scale = value;
            }
        }
    }
}
