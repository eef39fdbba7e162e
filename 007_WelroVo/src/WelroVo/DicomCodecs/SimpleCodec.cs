using System.Collections.Generic;
using System.Runtime.CompilerServices;

using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo.DicomCodecs
{
	/// <summary>Abstract base class for simple codecs such as huffman</summary>
	public abstract class SimpleCodec : ICompressor, IDecompressor
	{
		/// <summary>
		/// Holds the maximum bit depth passed to the constructor; MaximumBits returns it unless a
		/// subclass overrides it.
		/// </summary>
		readonly int _mb;
		/// <summary>
		/// Holds the planar configuration flag from the constructor; NeedsPlanarConfigTransform
		/// returns it unless overridden.
		/// </summary>
		readonly bool _pc;

		/// <summary>Called by DataSet to compress a single image</summary>
		public abstract void Compress(CompressionArguments args);
		/// <summary>Called by DataSet to decompress a single image</summary>
		public abstract void Decompress(DecompressionArguments args);

		/// <summary>Call this from the constructor of simple codecs</summary>
		protected SimpleCodec(int MaxBits, bool NeedsPlanarConfigTransform)
		{
			_mb = MaxBits;
			_pc = NeedsPlanarConfigTransform;
		}

		/// <summary>Implementation for ICompressor Interface</summary>
		public virtual void PrepareFunction(ModificationArguments args) {}
		
		/// <summary>Implementation for ICompressor Interface</summary>
		public virtual int MaximumBits=>_mb;
		/// <summary>Implementation for ICompressor Interface</summary>
		public virtual bool NeedsPlanarConfigTransform => _pc;

		/// <summary>Return lock object</summary>
		public object LockObject() => this;

		/// <summary>Get quality for a given transfer syntax (UID)</summary>
		public object Quality(string TransferSyntax, Dictionary<string, object> qmap, DicomDataSet dataset)
		{
			object q;
			// TryGetValue leaves q null when the syntax is absent, so a missing key and a null map
			// both yield null.
			if(qmap!=null) { qmap.TryGetValue(TransferSyntax, out q); return q; }
			return null;
		}

        /// <summary>
        /// Get a photometric interpretation that can be handled by the default image access layer
        /// Only relevant for jpeg compression.
        /// </summary>
        public virtual string DecompressedPhotmetricInterpretation(DicomDataSet parent) => parent.EffectivePhotometricInterpretation;

		/// <summary>For pixellevel requests</summary>
		public PixelRequest BestRequest(float Zoom, RequestType Sync, DicomDataSet parent, int Frame) =>
			new PixelRequest(PixelRequest.asl, 1, Sync, Frame, parent.Planes);

	    /// <summary>Download status for progressive codecs. <b>Beware async access to variables</b>.</summary>
		public ProgressiveStatus DownloadStatus(PixelRequest Request) => ProgressiveStatus.WholeImage; 

		/// <summary>Decompression status for codecs that work downsizing greater than given by the request. <b>Beware async access to variables</b>.</summary>
		public DecompressStatus DecompressState(PixelRequest Request) =>DecompressStatus.None;

		/// <summary>Default frame count</summary>
		public virtual int CalculatedFrameCount() => int.MaxValue; // hopefully this is never needed

	}
}
