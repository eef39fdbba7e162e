using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo.DicomCodecs
{
    /// <summary>
    /// Base Class for Simple codecs that are sufficiently overloaded
    /// to be useful. Copes with simple codecs - planar configuration
    /// and differing bit depths only.
    /// </summary>
    public abstract class SimpleCodec : ICompressor, ICodecBase, IDecompressor
    {
        /// <summary>
        /// Maximum bits
        /// </summary>
        private readonly int iMaxBits;
        /// <summary>
        /// Needs a planar transform
        /// </summary>
        private readonly bool iPlanar;

        /// <summary>
        /// Base Constructor
        /// </summary>
        /// <param name="MaxBits">Maximum bits in output</param>
        /// <param name="NeedsPlanarConfigTransform">Needs planar output</param>
        protected SimpleCodec(int MaxBits , bool NeedsPlanarConfigTransform)
        {
            this.iMaxBits = MaxBits;
            this.iPlanar = NeedsPlanarConfigTransform;
        }

        #region ICompressor Members

        /// <summary>
        /// Perform a Compression 
        /// </summary>
        /// <param name="CompressArguments"></param>
        public abstract void Compress(CompressionArguments CompressArguments);

        #endregion

        #region IDecompressor Members

        /// <summary>
        /// Perform a Decompression 
        /// </summary>
        /// <param name="DecompressArguments"></param>
        public abstract void Decompress(DecompressionArguments DecompressArguments);

        #endregion

        #region ICodecBase Members

        /// <summary>
        /// Prepare decompression
        /// </summary>
        /// <param name="Args"></param>
        public virtual void PrepareFunction(ModificationArguments Args)
        {
        }

        /// <summary>
        /// Max allowed bits per sample
        /// </summary>
        public virtual int MaximumBits
        {
            get
            {
                return this.iMaxBits;
            }
        }

        /// <summary>
        /// Planar configuration needed
        /// </summary>
        public virtual bool NeedsPlanarConfigTransform
        {
            get
            {
                return this.iPlanar;
            }
        }

        /// <summary>
        /// Can return a lock object needed for Compression of Decompression
        /// </summary>
        /// <returns></returns>
        public object LockObject()
        {
            // The codec instance is its own lock, so every caller sharing this instance is
            // serialised on it.
            return this;
        }

        /// <summary>
        /// Return the quality
        /// </summary>
        /// <param name="TransferSyntax">Transfer syntax uid</param>
        /// <param name="qmap">quality map</param>
        /// <param name="dataset">dataset</param>
        /// <returns></returns>
        public object Quality(string TransferSyntax, System.Collections.Generic.Dictionary<string, object> qmap, WelroVo.DicomDataSet dataset)
        {
            // Returns null when no map is supplied or the map has no entry for the transfer
            // syntax; callers must cope with a null quality.
            object o = null;
            if (qmap != null)
                qmap.TryGetValue(TransferSyntax, out o);

            return o;
        }

        /// <summary>
        /// Return the effective PI needed to allocate a bitmap
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        public virtual string DecompressedPhotmetricInterpretation(DicomDataSet parent)
        {
            // By default the decompressed interpretation is the dataset's effective one; codecs
            // that change colour space override this.
            return parent.EffectivePhotometricInterpretation;
        }

        /// <summary>
        /// Find best request for download
        /// </summary>
        /// <param name="Zoom"></param>
        /// <param name="Sync"></param>
        /// <param name="parent"></param>
        /// <param name="Frame"></param>
        /// <returns></returns>
        public PixelRequest BestRequest(float Zoom, RequestType Sync, DicomDataSet parent, int Frame)
        {
            // Always asks for the whole image in one request, whatever the zoom; simple codecs
            // cannot decode part of an image.
            return new PixelRequest(PixelRequest.UnitBounds, 1,Sync, Frame, parent.Planes);
        }

        /// <summary>
        /// Download status, either per pixel or whole image.
        /// </summary>
        /// <param name="Request"></param>
        public ProgressiveStatus DownloadStatus(WelroVo.Internal.PixelRequest Request)
        {
            // Simple codecs never report per-pixel progress, only whole-image status.
            return ProgressiveStatus.WholeImage;
        }

        /// <summary>
        /// Return the current status of decompression
        /// </summary>
        /// <param name="Request"></param>
        /// <returns></returns>
        public DecompressStatus DecompressState(PixelRequest Request)
        {
            return DecompressStatus.None;
        }

        /// <summary>
        /// Return the number of frames
        /// </summary>
        /// <returns></returns>
        public virtual int CalculatedFrameCount()
        {
            // int.MaxValue places no limit of its own on the frame count.
            return int.MaxValue;
        }

        #endregion
    }
}
