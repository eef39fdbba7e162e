/*
 * Pairs a DicomImage with a frame number and an optional PixelRequest; the single-argument
 * constructor uses the image's own Frame.
 */
using WelroVo;
using WelroVo.Internal;

struct ImageFrame {
	public DicomImage image;
	public int frame;
	public PixelRequest request;

	public ImageFrame(DicomImage image) : this(image, image.Frame) {
	}

	public ImageFrame(DicomImage image, int frame, PixelRequest request = null) {
		this.image = image;
		this.frame = frame;
		this.request = request;
	}

	public DicomImage3D Image3D {get {return image as DicomImage3D;}}
}
