/*
 * Bundles a DicomImage with a frame index and an optional PixelRequest; the one-argument
 * constructor takes the frame from the image and leaves the request null.
 */
using WelroVo;
using WelroVo.Internal;

internal struct ImageFrame
{
    public DicomImage Image;
    public int Frame;

    public PixelRequest Request;

    public ImageFrame(DicomImage image) : this(image, image.Frame, null) { }
    public ImageFrame(DicomImage image, int frame, PixelRequest request = null)
    {
        this.Image = image;
        this.Frame = frame;
        this.Request = request;
    }

    /// <summary>
    /// Null when Image is not a DicomImage3D.
    /// </summary>
    public DicomImage3D AsImage3D { get { return this.Image as DicomImage3D; } }
}
