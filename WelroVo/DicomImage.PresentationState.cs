/*
 * Builds a Grayscale Softcopy Presentation State dataset from the image's current display settings
 * and stores it in PresentationState. It also reads such a state back into the display. The
 * size-based CurrentToPresentationState does the work: it derives orientation and displayed area
 * from the display matrix, then copies rescale, window or VOI LUT, presentation LUT, shutter and
 * overlay settings. The viewer-based overloads only work out a display size or a matrix from a
 * DicomViewer and hand it on. Reading back goes through a matrix-based PresentationStateToCurrent
 * overload.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo.Enums;
using Matrix = System.Drawing.Drawing2D.Matrix;

namespace WelroVo
{
	public partial class DicomImage : IDisposable
	{
		/// <summary>
		/// Converts the current Display values to Attributes in a Presentation State Dataset.
		/// </summary>
		public void CurrentToPresentationState(Size DisplaySize, bool usePrivate)
		{
			// presAll maps image coordinates to display coordinates, and its inverse maps display
			// points back onto image pixels for the displayed area.
			var presAll = Matrix((SizeF)DisplaySize);
			var presInverse = MatrixExtensions.GetInverse(presAll);
			Rectangle bounds = new Rectangle(new Point(0, 0), DisplaySize);
			var presState = DicomDataSet.CreateBasic();

			bool invert = false;

			presState.AddStringAttribute(Keyword.SOPInstanceUID, DicomGlobal.NewUID());
			DateTime now = DateTime.Now;
			presState.Add(Keyword.PresentationCreationDate, now);
			presState.Add(Keyword.PresentationCreationTime, now);
			presState.AddStringAttribute(Keyword.ContentCreatorName, "WelroVo");

			DicomDataSetCollection graphics = new DicomDataSetCollection();

			presState.AddStringAttribute(Keyword.SOPClassUID, DicomUIDs.SOPClasses.GrayscaleSoftcopyPresentationState.Value);
			presState.AddStringAttribute(Keyword.SeriesInstanceUID, DicomGlobal.NewUID());
			presState.AddStringAttribute(Keyword.Modality, "PR");
			presState.AddStringAttribute(Keyword.InstanceNumber, "1");
			presState.AddStringAttribute(Keyword.SeriesNumber, "1");
			presState.AddStringAttribute(Keyword.ContentLabel, "WELROVO");
			presState.AddStringAttribute(Keyword.ContentDescription, "");

			Keyword[] required = new[]{Keyword.SpecificCharacterSet, Keyword.StudyDate, Keyword.StudyTime, Keyword.AccessionNumber,
				Keyword.Manufacturer, Keyword.ReferringPhysicianName, Keyword.SeriesDescription, Keyword.PatientName, Keyword.PatientID,
				Keyword.PatientBirthDate, Keyword.PatientSex, Keyword.StudyInstanceUID, Keyword.StudyID};
			// Validation is off while the patient and study attributes are copied, so each value
			// goes in as the source image holds it; Basic validation is restored afterwards.
			presState.ValidationTypes = ValidationTypes.None;

			foreach (Keyword k in required)
			{
				var attr = this[k];
				presState.Add(k, attr.Value);
			}

			presState.ValidationTypes = ValidationTypes.Basic;

			DicomDataSet seriesRef = new DicomDataSet(ValidationTypes.None) { DelayedPixelData = false };
			seriesRef.AddReferencePair(Keyword.ReferencedImageSequence, UidString.FromString(SOPClass), UidString.FromString(InstanceUID));
			seriesRef.AddStringAttribute(Keyword.SeriesInstanceUID, this[Keyword.SeriesInstanceUID].String);
			presState.AddSequenceItem(Keyword.ReferencedSeriesSequence, seriesRef);

			DicomDataSet presDesc = DicomDataSet.CreateBasic();
			presDesc.AddReferencePair(Keyword.ReferencedImageSequence, UidString.FromString(SOPClass), UidString.FromString(InstanceUID));

			bool flipped = false;
			string flip;
			int rotate;
			// Flip and rotation come from the display matrix; flipped becomes true only for
			// quarter turns, e.g. rotate 90 gives 90 % 180 = 90, so width and height must be
			// swapped below.
			DicomHelpers.GetOrientation(presAll, out flip, out rotate);
			presState.Add(Keyword.ImageHorizontalFlip, flip);
			presState.Add(Keyword.ImageRotation, rotate);
			flipped = rotate % 180 != 0;
			int[] imageRectTLHC = DicomHelpers.CreateIntArray(2);
			int[] imageRectBRHC = DicomHelpers.CreateIntArray(2);

			string stretch;

			// For every mode except StretchCentred, the displayed area is the display rectangle
			// mapped back through the inverse matrix, so it covers exactly what is on screen at
			// the current zoom and scroll.
			if (StretchMode != StretchModes.StretchCentred)
			{
				Point topLeft = Point.Round(MatrixExtensions.TransformPoint(presInverse, new Point(bounds.Left, bounds.Top)));
				Point bottomRight = Point.Round(MatrixExtensions.TransformPoint(presInverse, new Point(bounds.Right, bounds.Bottom)));
				imageRectTLHC[0] = topLeft.X;
				imageRectTLHC[1] = topLeft.Y;
				imageRectBRHC[0] = bottomRight.X;
				imageRectBRHC[1] = bottomRight.Y;
				stretch = "TRUE SIZE";
			}
			else
			{
				stretch = "SCALE TO FIT";
				// For StretchCentred, the image rectangle (with width and height swapped when
				// rotated a quarter turn) is passed through the inverse of the base matrix. Adding
				// 0.5 before the int cast rounds non-negative values to nearest, e.g. 511.6
				// becomes 512.
				Matrix baseInverse = MatrixExtensions.GetInverse(MatrixBase(false));
				Size imageSize = flipped ? new Size(Size.Height, Size.Width) : Size;
				RectangleF dispArea = MatrixExtensions.TransformRectangleF(baseInverse, new RectangleF(PointF.Empty, imageSize), false);
				imageRectTLHC[0] = (int)(dispArea.X + 0.5);
				imageRectTLHC[1] = (int)(dispArea.Y + 0.5);
				imageRectBRHC[0] = (int)(dispArea.Right + 0.5);
				imageRectBRHC[1] = (int)(dispArea.Bottom + 0.5);
			}

			presDesc.AddStringAttribute(Keyword.PresentationSizeMode, stretch);

			// On each axis the smaller corner is raised by one, turning a 0-based range with an
			// exclusive end into DICOM's 1-based inclusive range, e.g. 0 and 512 become 1 and 512,
			// still spanning 512 pixels.
			for (int i = 0; i < 2; i++)
			{
				if (imageRectTLHC[i] <= imageRectBRHC[i])
					imageRectTLHC[i]++;
				else
					imageRectBRHC[i]++;
			}

			presDesc.Add(Keyword.DisplayedAreaTopLeftHandCorner, imageRectTLHC);
			presDesc.Add(Keyword.DisplayedAreaBottomRightHandCorner, imageRectBRHC);

			// Pixel Spacing is preferred. Failing that the image's aspect ratio is used, and
			// failing both "1\\1" marks square pixels (the backslash separates DICOM values).
			DicomAttribute pixelSpacing = this[Keyword.PixelSpacing];
			if (pixelSpacing.ExistsWithValue)
			{
				presDesc.AddStringAttribute(Keyword.PresentationPixelSpacing, pixelSpacing.String);
			}
			else
			{
				DicomAttribute pixelAspectRat = this[Keyword.PixelAspectRatio];
				if (pixelAspectRat.ExistsWithValue)
					presDesc.AddStringAttribute(Keyword.PresentationPixelAspectRatio, pixelAspectRat.String);
				else
					presDesc.AddStringAttribute(Keyword.PresentationPixelAspectRatio, "1\\1");
			}

			// Magnification is written only when the zoom is not 1.
			if (Zoom != 1f)
			{
				presDesc.Add(Keyword.PresentationPixelMagnificationRatio, Zoom);
			}

			presState.AddSequenceItem(Keyword.DisplayedAreaSelectionSequence, presDesc);

			// Rescale comes from the first source found: a Modality LUT item, then top-level
			// rescale attributes, then identity defaults when there is no uncompressed data, then
			// item 1 of PixelValueTransformationSequence. In that last case each value found there
			// replaces the default on its own.
			DicomDataSet scaleIntToPixelDataIn = DataSet.GetSequenceItem(Keyword.ModalityLUTSequence, modalityLut);

			if (scaleIntToPixelDataIn != null)
			{
				presState.AddSequenceItem(Keyword.ModalityLUTSequence, scaleIntToPixelDataIn);
			}
			else if (this[Keyword.RescaleIntercept].ExistsWithValue)
			{
				presState.AddStringAttribute(Keyword.RescaleIntercept, this[Keyword.RescaleIntercept].String);
				presState.AddStringAttribute(Keyword.RescaleSlope, this[Keyword.RescaleSlope].String);
				presState.AddStringAttribute(Keyword.RescaleType, this[Keyword.RescaleType].String);
			}
			else if (!HasUncompressedData())
			{
				presState.AddStringAttribute(Keyword.RescaleIntercept, "0.0");
				presState.AddStringAttribute(Keyword.RescaleSlope, "1.0");
				presState.AddStringAttribute(Keyword.RescaleType, "US");
			}
			else
			{
				string intercept = "0.0";
				string slope = "1.0";
				string rescaleType = "US";
				DicomAttribute interceptAttr = DataSet.FindAttribute(Keyword.PixelValueTransformationSequence, Keyword.RescaleIntercept, 1);
				DicomAttribute slopeAttr = DataSet.FindAttribute(Keyword.PixelValueTransformationSequence, Keyword.RescaleSlope, 1);
				DicomAttribute typeAttr = DataSet.FindAttribute(Keyword.PixelValueTransformationSequence, Keyword.RescaleType, 1);
				if (interceptAttr.ExistsWithValue)
					intercept = interceptAttr.String;
				if (slopeAttr.ExistsWithValue)
					slope = slopeAttr.String;
				if (typeAttr.ExistsWithValue)
					rescaleType = typeAttr.String;
				presState.AddStringAttribute(Keyword.RescaleIntercept, intercept);
				presState.AddStringAttribute(Keyword.RescaleSlope, slope);
				presState.AddStringAttribute(Keyword.RescaleType, rescaleType);
			}

			// set VOI LUT or WindowWidth/Level

			DicomDataSet voiLUT = DicomDataSet.CreateBasic();
			voiLUT.AddReferencePair(Keyword.ReferencedImageSequence, UidString.FromString(SOPClass), UidString.FromString(InstanceUID));

			DicomDataSet voilut = DataSet.GetSequenceItem(Keyword.VOILUTSequence, voiLut);
			// A negative width marks an inverted display: the sign moves into invert and the
			// magnitude is kept, e.g. -400 gives width 400 and invert true.
			float width = Width;

			if (width < 0f)
			{
				invert = !invert;
				width = -width;
			}

			// An existing VOI LUT item is copied as it is; otherwise the current level, width and
			// upper-cased LUT function are written instead.
			if (voilut != null)
			{
				voiLUT.AddSequenceItem(Keyword.VOILUTSequence, voilut);
			}
			else
			{
				voiLUT.Add(Keyword.WindowCenter, Level);
				voiLUT.Add(Keyword.WindowWidth, width);
				voiLUT.Add(Keyword.VOILUTFunction, VOILUTFunction.ToString().ToUpper());
			}

			presState.AddSequenceItem(Keyword.SoftcopyVOILUTSequence, voiLUT);

			// When a Presentation LUT item exists it is copied and the invert flag is not used at
			// all.
			DicomDataSet lut = DataSet.GetSequenceItem(Keyword.PresentationLUTSequence, presentationLut);

			if (lut != null)
			{
				DicomDataSet presLUT = lut;
				presState.AddSequenceItem(Keyword.PresentationLUTSequence, presLUT);
			}
			else
			{
				// The three inversion sources combine by XOR, e.g. a negative width with Invert
				// also set cancels out to IDENTITY, while MONOCHROME1 alone gives INVERSE.
				invert ^= Invert;
				invert ^= UncompressedPI == "MONOCHROME1";
				presState.AddStringAttribute(Keyword.PresentationLUTShape, (invert) ? "INVERSE" : "IDENTITY");
			}

			DicomDataSetCollection layers = new DicomDataSetCollection();
			// graphics and layers start empty and are filled here and in the overlay loop, so they
			// are added to the dataset only after both have run.
			Labels.AddShutterAttributes(graphics, layers, presState, usePrivate, this, DisplaySize);

			// Overlays use the 16 even groups 6000 to 601E. Only a visible overlay gets a graphic
			// layer and an activation layer naming it.
			for (int i = 0; i < 16; i++)
			{
				if (!this[0x6000 + i * 2, 0x0100].ExistsWithValue) continue;
				string cgrp = "OVERLAY" + i;
				if (OverlayVisible[i])
				{
					// The layer name ties the activation attribute to its graphic layer, e.g. i =
					// 3 gives group 0x6006 and name OVERLAY3.
					layers.Add(CreateGraphicLayer(cgrp, i, OverlayColour[i]));
					presState.Add(0x6000 + i * 2, 0x1001, cgrp); // Overlay Activation Layer
				}
			}

			presState.AddSequence(Keyword.GraphicAnnotationSequence, graphics);
			presState.AddSequence(Keyword.GraphicLayerSequence, layers);
			// PresentationState is replaced only once the whole dataset has been built.
			PresentationState = presState;
		}


		/// <summary>
		/// Converts the current Display values to Attributes in a Presentation State Dataset.
		/// </summary>
		public void CurrentToPresentationState(DicomViewer Viewer, bool UsePrivate)
		{
			Size size;
			// With no Area set, the whole viewer cell is the display; otherwise the area is
			// converted to client pixels and its size is used.
			if (Area == RectangleF.Empty)
			{
				size = Viewer.GetCellSize();
			}
			else
			{
				Rectangle rect = Viewer.ToClientRectangle(Area);
				size = rect.Size;
			}

			if (size == Size.Empty)
			{
				// An empty size would give no display rectangle to map back onto the image, so it
				// is rejected before any dataset is built.
				throw new DicomException(544);
			}

			CurrentToPresentationState(size, UsePrivate);
		}

		/// <summary>
		/// Reads the Presentation Context and sets up Zoom and Scroll.
		/// </summary>
		public void SetScrollAndZoom(DicomViewer Viewer)
		{
			// Zoom is read from the viewer's matrix. Scroll is the smaller of the transformed
			// image corners on each axis, so it stays at the top-left even when the matrix flips
			// or rotates the image.
			Matrix m = Matrix(Viewer);
			Zoom = DicomGlobal.Zoom(m);
			Point[] pts = { Point.Empty, new Point(Size) };
			m.TransformPoints(pts);
			Scroll = new Point(Math.Min(pts[0].X, pts[1].X), Math.Min(pts[0].Y, pts[1].Y));
			StretchMode = StretchModes.NoStretch;
		}

		/// <summary>
		/// Reads the Presentation State and sets up the display.
		/// <para>This version has no viewer, so the image's own size is used for the display.
		/// Where possible, use <see cref="PresentationStateToCurrent(DicomViewer)"/></para>
		/// </summary>
		[Obsolete("Best use of this method needs to know the viewer it is being displayed in - please use PresentationStateToCurrent(DicomViewer) instead")]
		public void PresentationStateToCurrent()
		{
			// With a null viewer the matrix is built from the image's own size.
			PresentationStateToCurrent(null);
		}

		/// <summary>
		/// Reads the Presentation State and sets up the display.
		/// </summary>
		/// <param name="Viewer"></param>
		public void PresentationStateToCurrent(DicomViewer Viewer)
		{
			// After all features are applied, the stored state and the list of states are cleared,
			// so the image holds no presentation state afterwards.
			PresentationStateToCurrent(Viewer, PresentationStateFeatures.All);
			PresentationState = null;
			PresentationStates.Clear();
		}

		/// <summary>
		/// Reads features from the Presentation State and sets up the display.
		/// </summary>
		/// <param name="Viewer">DicomViewer that this image will be displayed in</param>
		/// <param name="Features">A list of features to use from the Presentation State</param>
		public void PresentationStateToCurrent(DicomViewer Viewer, PresentationStateFeatures Features)
		{
			Matrix m;

			// Either matrix feeds the same matrix-based overload; only the size it is built from
			// differs.
			if (Viewer != null)
			{
				m = Matrix(Viewer);
			}
			else
			{
				m = Matrix((SizeF)Size);
			}

			PresentationStateToCurrent(m, Features);
		}
	}
}
