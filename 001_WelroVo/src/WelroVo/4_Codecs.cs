using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
	namespace DicomCodecs
	{
        /// <summary>
        /// Every Compression codec needs to implement this
        /// </summary>
		public interface ICodecBase
		{
            /// <summary>
            /// Internal Documentaion
            /// </summary>
            /// <returns>Internal Documentaion</returns>
			object LockObject();
        }

        /// <summary>
        /// Every Compressor Codec Needs To Implement This
        /// </summary>
        public interface ICompressor : ICodecBase
        {
            /// <summary>
            /// Internal Documentaion
            /// </summary>
            /// <param name="args">Internal Documentaion</param>
            void Compress( CompressionArguments args );

            /// <summary>
            /// Internal Documentaion
            /// </summary>
            /// <param name="ModificationArguments">Internal Documentaion</param>
			void PrepareFunction( ModificationArguments ModificationArguments );
 
            /// <summary>
            /// Internal Documentaion
            /// </summary>
            int MaximumBits 
            { get; }

            /// <summary>
            /// The property is get-only, so each compressor fixes its own answer and callers cannot
            /// change it per call. ICompressor and IDecompressor each declare a member with this
            /// same name and type. A class that implements both interfaces therefore satisfies both
            /// with one public property, and reports the same value for compression and
            /// decompression. It can give different answers only by implementing one or both
            /// explicitly, as ICompressor.NeedsPlanarConfigTransform or
            /// IDecompressor.NeedsPlanarConfigTransform.
            /// </summary>
            bool NeedsPlanarConfigTransform
            { get; }
        }

        /// <summary>
        /// Every DeCompressor Codec Needs To Implement This
        /// </summary>
        public interface IDecompressor : ICodecBase
        {
            /// <summary>
            /// Internal Documentaion
            /// </summary>
            /// <param name="args">Internal Documentaion</param>
            void Decompress( DecompressionArguments args );

            /// <summary>
            /// This is separate from the ICompressor member of the same name. A decompressor that
            /// also compresses shares one implicit implementation unless the two are split with
            /// explicit interface implementations. Being get-only, the value is chosen by the codec
            /// and cannot be set from outside through this interface.
            /// </summary>
            bool NeedsPlanarConfigTransform
            { get; }
        
            /// <summary>
            /// Internal Documentaion
            /// </summary>
            /// <param name="parent">Internal Documentaion</param>
            /// <returns>Internal Documentaion</returns>
            string DecompressedPhotmetricInterpretation(DicomDataSet parent);

            /// <summary>
            /// Internal Documentaion
            /// </summary>
            /// <param name="Zoom">Internal Documentaion</param>
            /// <param name="Sync">Internal Documentaion</param>
            /// <param name="parent">Internal Documentaion</param>
            /// <param name="Frame">Internal Documentaion</param>
            /// <returns>Internal Documentaion</returns>
			PixelRequest BestRequest(float Zoom,RequestType Sync, DicomDataSet parent,int Frame);
            
            /// <summary>
            /// Internal Documentaion
            /// </summary>
            /// <param name="Request">Internal Documentaion</param>
            /// <returns>Internal Documentaion</returns>
            DecompressStatus DecompressState(PixelRequest Request);
            
            /// <summary>
            /// Internal Documentaion
            /// </summary>
            /// <param name="Request">Internal Documentaion</param>
            /// <returns>Internal Documentaion</returns>
			ProgressiveStatus DownloadStatus(PixelRequest Request);
        }

        /// <summary>
        /// Every Exporter Codec Needs To Implement This
        /// </summary>
		public interface IExporter : ICodecBase
		{
            /// <summary>
            /// Internal Documentaion
            /// </summary>
            /// <param name="args">Internal Documentaion</param>
			void Export( CompressionArguments args );
        }

        /// <summary>
        /// Every Importer Codec Needs To Implement This
        /// </summary>
		public interface IImporter : ICodecBase
		{
            /// <summary>
            /// Internal Documentaion
            /// </summary>
            /// <param name="args">Internal Documentaion</param>
            /// <returns>Internal Documentaion</returns>
            bool Import( ImportArguments args );
   
        }
	}
}
