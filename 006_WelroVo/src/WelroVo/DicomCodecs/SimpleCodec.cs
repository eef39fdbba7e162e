using System;
using System.Collections.Generic;
using WelroVo.Enums;
using WelroVo;
using WelroVo.Internal;

namespace WelroVo.DicomCodecs {
	/// <summary>
	/// Base object implementing ICompressor and IDecompressor for codecs that operate simply on files.
	/// </summary>
	public abstract class SimpleCodec : ICompressor, ICodecBase, IDecompressor {

		public abstract void Compress(CompressionArguments args);

		/// <summary>
		/// Codec is responsible for decoding primary stream into destination array.
		/// </summary>
		public abstract void Decompress(DecompressionArguments args);


		readonly int MaxBits;
		readonly bool NeedsPlanarConfig;

		/// <summary>
		/// Main constructor for codec .
		/// </summary>
		/// <param name="MaxBits">Maximum bits per pixel available in codec</param>
		/// <param name="NeedsPlanarConfigTransform">Codec supports input data in plane per pixel order.</param>
		protected SimpleCodec(int MaxBits, bool NeedsPlanarConfigTransform) {
			this.MaxBits = MaxBits;
			this.NeedsPlanarConfig = NeedsPlanarConfigTransform;
		}

		/// <summary>
		/// Determines what sources and destination parameters are valid for this codec
		/// </summary>
		public virtual void PrepareFunction(ModificationArguments args) {
		}

		/// <summary>
		/// Maximum bits per pixel for codec.
		/// </summary>
		public virtual int MaximumBits { get { return MaxBits; } }

		/// <summary>
		/// True when codec assumes that input is in color-plane-per pixel order (rather than pixel by pixel)
		/// </summary>
		public virtual bool NeedsPlanarConfigTransform {
			get { return this.NeedsPlanarConfig; }
		}

		/// <summary>
		/// Returns the object used for synchronized access to this instance.
		/// </summary>
		public object LockObject() {
			// The codec instance itself is the lock, so all callers that lock through this method
			// share one lock per codec.
			return (object)this;
		}

		/// <summary>
		/// Returns null when the map is null or has no entry for the transfer syntax; the dataset
		/// argument is not used.
		/// </summary>
		public object Quality(string TransferSyntax, Dictionary<string, object> qmap, DicomDataSet dataset) {
			object o = null;
			if (qmap != null)
				qmap.TryGetValue(TransferSyntax, out o);
			return o;
		}

		/// <summary>
		/// Returns the PhotometricInterpretation of the decompressed data; by default
		/// the effective PhotometricInterpretation of the dataset.
		/// </summary>
		public virtual string DecompressedPhotmetricInterpretation(DicomDataSet parent) {
			return parent.EffectivePhotometricInterpretation;
		}

		/// <summary>
		/// Generates PixelRequest for codec that defines requests in its own way.
		/// </summary>
		public PixelRequest BestRequest(float Zoom, RequestType Sync, DicomDataSet parent, int Frame) {
			// Always requests the full image at unit zoom with all planes, since the codec cannot
			// decode part of a frame.
			return new PixelRequest(
				PixelRequest.UnitBounds, 1, Sync, Frame, parent.Planes);
		}

		/// <summary>
		/// SimpleCodec defines the minimal producer properties, so it cannot produce a progressive result.
		/// </summary>
		public ProgressiveStatus DownloadStatus(PixelRequest Request) {
			return ProgressiveStatus.WholeImage;
		}

		/// <summary>
		/// SimpleCodec defines the minimal producer properties, so it cannot produce a progressive result.
		/// </summary>
		public DecompressStatus DecompressState(PixelRequest Request) {
			return DecompressStatus.None;
		}

		/// <summary>
		/// Calculates frames in file. A SimpleCodec places no limit on the frame count.
		/// </summary>
		public virtual int CalculatedFrameCount() {
			// Int32.MaxValue is returned so that the frame count never limits the frames actually
			// found.
			return System.Int32.MaxValue;
		}

	}
}
