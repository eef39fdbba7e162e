/*
 * Carries the settings for one draw: output size, opacity, transform, the value range of the
 * stored samples and many positional and colour parameters. The two factories fill a state from a
 * plain size or from a DICOM image, and fields they do not set keep their zero defaults.
 */
using System;
using SharpDX;
using WelroVo;

internal struct RenderState
{
	public float Opacity;

	public float Offset;

	public float Width;

	public float Height;

	public Matrix Transform;

	public int MaxValue;

	public int Midpoint;

	public int MinValue;

	public int UpperBound;

	public int Layer;

	public int Slice;

	public int LowerMask;

	public float Scale;

	public int Index;

	public int Channel;

	public int Sample;

	public int Pass;

	public Vector3 Origin;

	public float Depth;

	public Vector3 Rotation;

	public float Distance;

	public Vector3 Target;

	public int Mode;

	public float Shift;

	public float Zoom;

	public float Tilt;

	public float Spread;

	public Vector2 Offset2D;

	public Vector2 Size2D;

	public Vector4 BackgroundColour;

	public Vector4 TopColour;

	public Vector4 BottomColour;

	public Vector4 LeftColour;

	public Vector4 RightColour;

	public Vector4 ShadowColour;

	/// <summary>
	/// Sets an opaque black background and NaN depth and edge colours; Scale stays 0 here, unlike
	/// CreateFromImage.
	/// </summary>
	public static RenderState CreateFromSize(System.Drawing.Size size)
	{
		return new RenderState
		{
			Width = size.Width,
			Height = size.Height,
			BackgroundColour = new Vector4(0f, 0f, 0f, 1f),
			Depth = float.NaN,
			TopColour = new Vector4(float.NaN, float.NaN, float.NaN, float.NaN),
			BottomColour = new Vector4(float.NaN, float.NaN, float.NaN, float.NaN),
			LeftColour = new Vector4(float.NaN, float.NaN, float.NaN, float.NaN),
			RightColour = new Vector4(float.NaN, float.NaN, float.NaN, float.NaN),
			Opacity = 1f,
			Offset = 0f,
			Mode = 0
		};
	}

	/// <summary>
	/// An edge colour comes from the volume only when the image is a DicomImage3D whose volume has
	/// that colour set; otherwise all four components are NaN. BackgroundColour stays all zero
	/// here.
	/// </summary>
	public static RenderState CreateFromImage(DicomImage image, ViewState view = null)
	{
		DicomImage3D dicomImage3D = image as DicomImage3D;
		RenderState result = default(RenderState);
		result.Depth = float.NaN;
		result.TopColour = ((dicomImage3D != null && dicomImage3D.Volume != null && dicomImage3D.Volume.VolumeTopColour != null) ? ((Vector4)GraphicsExtensions.ToColor4(dicomImage3D.Volume.VolumeTopColour.Value)) : new Vector4(float.NaN, float.NaN, float.NaN, float.NaN));
		result.BottomColour = ((dicomImage3D != null && dicomImage3D.Volume != null && dicomImage3D.Volume.VolumeBottomColour != null) ? ((Vector4)GraphicsExtensions.ToColor4(dicomImage3D.Volume.VolumeBottomColour.Value)) : new Vector4(float.NaN, float.NaN, float.NaN, float.NaN));
		result.LeftColour = ((dicomImage3D != null && dicomImage3D.Volume != null && dicomImage3D.Volume.VolumeLeftColour != null) ? ((Vector4)GraphicsExtensions.ToColor4(dicomImage3D.Volume.VolumeLeftColour.Value)) : new Vector4(float.NaN, float.NaN, float.NaN, float.NaN));
		result.RightColour = ((dicomImage3D != null && dicomImage3D.Volume != null && dicomImage3D.Volume.VolumeRightColour != null) ? ((Vector4)GraphicsExtensions.ToColor4(dicomImage3D.Volume.VolumeRightColour.Value)) : new Vector4(float.NaN, float.NaN, float.NaN, float.NaN));
		result.Opacity = 1f;
		result.Offset = 0f;
		// An image with empty size takes width and height from the view bounds; with no view it
		// keeps the empty size, so both are 0.
		if (image.Size == System.Drawing.Size.Empty && view != null)
		{
			System.Drawing.Rectangle rectangle = view.GetBounds();
			result.Width = rectangle.Width;
			rectangle = view.GetBounds();
			result.Height = rectangle.Height;
		}
		else
		{
			result.Width = image.Size.Width;
			result.Height = image.Size.Height;
		}
		// For BitsStored 12, MaxValue is 4095 and LowerMask has every bit above the low 12 set;
		// above 16 bits MaxValue is int.MaxValue and LowerMask is only the sign bit.
		result.MaxValue = ((image.DataSet.BitsStored > 16) ? int.MaxValue : ((1 << image.DataSet.BitsStored) - 1));
		result.LowerMask = ~result.MaxValue;
		result.Scale = 1f;
		if (image.DataSet.PixelRepresentation != 0)
		{
			// The shift is by BitsStored - 1, since subtraction binds tighter than <<: signed
			// 12-bit data gives Midpoint 2048, MinValue -2048 and UpperBound 2047.
			result.Midpoint = 1 << image.DataSet.BitsStored - 1;
			result.MinValue = -result.Midpoint;
			result.UpperBound = result.Midpoint - 1;
		}
		else
		{
			result.Midpoint = 0;
			result.MinValue = 0;
			result.UpperBound = result.MaxValue;
		}
		result.Offset2D = new Vector2(0f, 0f);
		return result;
	}
}
