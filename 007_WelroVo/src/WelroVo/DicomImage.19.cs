using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace WelroVo
{
	/// <summary>
	/// Represents a rendered DICOM dataset that can be drawn or processed.
	/// </summary>
	public partial class DicomImage : IDisposable
	{
		/// <summary>
		/// Returns a transformation matrix suitable for aligning the image on the screen
		/// </summary>
		/// <param name="OutputSize">Output space dimensions in pixels.</param>
		/// <param name="Mode">Indicates how to stretch the image.</param>
		internal System.Drawing.Drawing2D.Matrix BuildStretchMatrix(SizeF OutputSize, Enums.StretchModes Mode)
		{
			return CoreMatrix(OutputSize, true, Mode, null, null, Scroll);
		}

		internal System.Drawing.Drawing2D.Matrix BuildAspectMatrix(SizeF OutputSize, bool UseAspect, Enums.StretchModes Mode)
		{
			return CoreMatrix(OutputSize, UseAspect, Mode, null, null, Scroll);
		}

		/// <devdoc>
		///		<para>
		///		Creates a matrix to fit the image on screen as defined by the DicomViewer's settings.
		///		</para>
		/// </devdoc>
		/// <summary>
		/// Creates a matrix to fit the image on screen as defined by the DicomViewer's settings.
		/// </summary>
		public System.Drawing.Drawing2D.Matrix Matrix(DicomViewer Viewer)
		{
			Size DisplaySize;
			if (Area != RectangleF.Empty)
				DisplaySize = Viewer.ViewableAreaInPixels(Area).Size;
			else
				DisplaySize = Viewer.DisplaySize;
			return CoreMatrix(DisplaySize, true, null, null, Viewer.PixelSize, Scroll);
		}

		/// <summary>
		/// Returns or sets the image's study UID.
		/// </summary>
		public string StudyUID 
		{ 
			get
			{
				return DataSet.StudyUID; 
			}
			set
			{
				DataSet.StudyUID = value; 
			}
		}

		/// <summary>
		/// Returns or sets the image's SOP Class UID value.
		/// </summary>
		public string SOPClass
		{
			get
			{
				return DataSet.SOPClass;
			}
			set
			{
				DataSet.SOPClass = value;
			}
		}
		/// <summary>
		/// Returns or sets the image's series UID.
		/// </summary>
		public string SeriesUID 
		{ 
			get
			{
				return DataSet.SeriesUID; 
			}
			set
			{
				DataSet.SeriesUID = value; 
			}
		}
		/// <summary>
		/// Returns or sets the image's study description.
		/// </summary>
		public string StudyDescription
		{ 
			get
			{
				return DataSet.StudyDescription; 
			}
			set
			{
				DataSet.StudyDescription = value; 
			}
		}

		/// <summary>
		/// Returns or sets the image's series description.
		/// </summary>
		public string SeriesDescription
		{ 
			get
			{
				return DataSet.SeriesDescription; 
			}
			set
			{
				DataSet.SeriesDescription = value; 
			}
		}

		/// <summary>
		/// Returns or sets the image's instance UID.
		/// </summary>
		public string InstanceUID
		{ 
			get
			{
				return DataSet.InstanceUID; 
			}
			set
			{
				DataSet.InstanceUID = value; 
			}
		}

		#region Matrix Calculation

		protected virtual Matrix CoreMatrix(SizeF OutputSize, bool UseAspect, Enums.StretchModes? Mode, float? LocalZoom, SizeF? ScreenPixelSize, PointF Offset, bool ForceBounding = false)
		{
			// are we overriding a presentation state, or the default matrix?
			if (UserMatrix != null)
				return UserMatrix.Clone();

			DicomDataSet psDataSet = GetPresentationStateFor(Frame);
			SizeF pixelSize;
			float aspect = GetAspectRatio(true, false, Frame, out pixelSize);

			// this is the unrotated framesize
			RectangleF frameRect = new RectangleF(PointF.Empty, Size);

			if (!Mode.HasValue)
				Mode = GetStretchMode(psDataSet);

			if (!LocalZoom.HasValue)
				LocalZoom = ResolveZoom(psDataSet);

			bool useBounds = ForceBounding || RotationBehaviour == Enums.RotationBehaviour.BoundingBox;
			float? screenAspect = null;

			if (ScreenPixelSize.HasValue && ScreenPixelSize.Value != SizeF.Empty)
			{
				// Non-square screen pixels: the output size is shrunk on the stretched axis so
				// layout happens in square units, and the same ratio is scaled back in at the end.
				// For example, 0.2 x 0.1 pixels give 2, so height is halved.
				float scaleAspect = ScreenPixelSize.Value.Width / ScreenPixelSize.Value.Height;
				OutputSize.Height /= Math.Max(1f, scaleAspect);
				OutputSize.Width /= Math.Max(1f, 1f / scaleAspect);
				screenAspect = scaleAspect;
			}

			Matrix matrix = new Matrix();
			// Each RotateState step adds 270 degrees.
			float actualAngle = Angle + (int)RotateState * 270;
			Enums.FlipState flip = FlipState;

			// A spatial transform in the presentation state replaces the image's own angle and
			// flip; its vertical flip is always cleared.
			if (psDataSet != null && IsPresentationFeatureUsed(Enums.PresentationStateFeatures.SpatialTransform))
			{
				actualAngle = psDataSet.GetAttributeByKeyword(Enums.Keyword.ImageRotation).AsFloat();
				if (psDataSet.GetAttributeByKeyword(Enums.Keyword.ImageHorizontalFlip).ToString() == "Y")
					flip = Enums.FlipState.doFlipHorizontal;
				else
					flip = default(Enums.FlipState);
			}

			// change the aspect between pixels...
			if (UseAspect && aspect != 1f)
			{
				// Only stretches, never shrinks: aspect 2 gives scale (1, 2) and 0.5 gives (2, 1),
				// so no source pixel is lost.
				matrix.Scale(Math.Max(1f, 1f / aspect), Math.Max(1f, aspect), MatrixOrder.Append);
				frameRect = MatrixExtensions.TransformRectangleF(matrix, frameRect, true);
			}

			// Captured before rotation and flip, so without bounding the placement is worked out
			// from the unrotated frame and the image turns about its own centre rather than being
			// refitted.
			Matrix localMatrix = matrix.Clone();
			matrix.RotateAt(actualAngle, GeometryHelper.GetCenter(frameRect), MatrixOrder.Append);

			if (flip.HasFlag(Enums.FlipState.doFlipHorizontal))
				matrix.Multiply(new Matrix(-1f, 0f, 0f, 1f, frameRect.Width, 0f), MatrixOrder.Append);
			if (flip.HasFlag(Enums.FlipState.doFlipVertical))
				matrix.Multiply(new Matrix(1f, 0f, 0f, -1f, 0f, frameRect.Height), MatrixOrder.Append);

			if (OutputSize.IsEmpty)
				OutputSize = DisplaySize(matrix);

			if (Mode.Value == Enums.StretchModes.StretchCentred || Mode.Value == Enums.StretchModes.StretchTopLeft)
			{
				SizeF shape = DisplaySize(matrix);
				// An empty output or shape would divide by zero, so the zoom falls back to 1.
				if ((OutputSize.Height == 0f && OutputSize.Width == 0f) || shape.IsEmpty)
					LocalZoom = 1f;
				else
					LocalZoom = Math.Min(OutputSize.Width / shape.Width, OutputSize.Height / shape.Height);
				useBounds = true;
			}

			// Bounding-box behaviour, and both stretch modes, place the image by the rotated and
			// flipped outline, so the full turned image fits the output.
			if (useBounds)
				localMatrix = matrix.Clone();

			// match native pixels
			if (Mode.Value == Enums.StretchModes.TrueSize && ScreenPixelSize.HasValue && pixelSize != SizeF.Empty)
				LocalZoom = LocalZoom * Math.Min(pixelSize.Height, pixelSize.Width) / Math.Min(ScreenPixelSize.Value.Height, ScreenPixelSize.Value.Width);

			matrix.Scale(LocalZoom.Value, LocalZoom.Value, MatrixOrder.Append);
			localMatrix.Scale(LocalZoom.Value, LocalZoom.Value, MatrixOrder.Append);
			RectangleF scratch = GeometryHelper.Normalize(GetDisplayRectangleF(localMatrix));
			PointF location = scratch.Location;
			// Moves the normalised top-left corner of the transformed image to the origin before
			// any centring or offset is added.
			matrix.Translate(-location.X, -location.Y, MatrixOrder.Append);

			switch (Mode.Value)
			{
				case Enums.StretchModes.None:
				case Enums.StretchModes.TrueSize:
					// A presentation state's display area governs placement, so the scroll offset
					// is applied only when none is in use.
					if (psDataSet == null || !IsPresentationFeatureUsed(Enums.PresentationStateFeatures.DisplayArea))
						matrix.Translate(Offset.X, Offset.Y, MatrixOrder.Append);
					break;
				case Enums.StretchModes.StretchCentred:
				{
					RectangleF screenSized = GeometryHelper.Normalize(GetDisplayRectangleF(matrix));
					SizeF dims = screenSized.Size;
					matrix.Translate((OutputSize.Width - dims.Width) / 2f, (OutputSize.Height - dims.Height) / 2f, MatrixOrder.Append);
					break;
				}
				case Enums.StretchModes.StretchTopLeft:
					break;
			}

			// Undoes the screen-pixel compensation applied to OutputSize, so all earlier layout
			// was done in square screen units.
			if (screenAspect.HasValue)
				matrix.Scale(Math.Max(1f, 1f / screenAspect.Value), Math.Max(1f, screenAspect.Value), MatrixOrder.Append);

			return MatrixExtensions.Duplicate(matrix);
		}
		#endregion
	}
}
