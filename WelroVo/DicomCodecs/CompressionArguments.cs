/*
 * Bundles what a compression codec needs: the image, the raw pixel array, the output stream, the
 * target transfer syntax as a string, a quality value and a write behaviour. The data set goes to
 * the base class, read from the image, and the rest is held here. Only Quality and Image can be
 * replaced after construction.
 */
using System;
using System.IO;
namespace WelroVo.DicomCodecs {
	public class CompressionArguments : DicomCodecBaseArguments {
		private readonly WriteBehaviours WriteBehaviour_V;
		private readonly Array SourceArray_V;
		private readonly Stream DestinationStream_V;
		private readonly string OutputTransferSyntax_V;
		private object Quality_V;
		private DicomImage Image_V;
		
		/// <summary>
		/// The base call reads image.DataSet before the body runs, so a null image throws at that
		/// point.
		/// </summary>
		internal CompressionArguments (DicomImage image, Array sourceArray, Stream destinationStream, string outputTransferSyntax, object quality, WriteBehaviours writeBehaviour ) : 
				base(image.DataSet) {
			DestinationStream_V = destinationStream;
			SourceArray_V = sourceArray;
			OutputTransferSyntax_V = outputTransferSyntax;
			this.Quality = quality;
			WriteBehaviour_V = writeBehaviour;
			this.Image = image;
			return ;
		}
		
		public WriteBehaviours WriteBehaviour {
			get {
				return WriteBehaviour_V;
			}
		}
		
		public Array SourceArray {
			get {
				return SourceArray_V;
			}
		}
		
		public Stream DestinationStream {
			get {
				return DestinationStream_V;
			}
		}
		
		public string OutputTransferSyntax {
			get {
				return OutputTransferSyntax_V;
			}
		}
		
		public object Quality {
			get {
				return Quality_V;
			}
			set {
				Quality_V = value;
				return ;
			}
		}
		
		public DicomImage Image {
			get {
				return Image_V;
			}
			set {
				Image_V = value;
				return ;
			}
		}
	}
}
