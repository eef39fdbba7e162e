using System;
using System.Drawing;
using System.Drawing.Drawing2D;

using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
	///<summary>Provides methods and properties for managing a Dicom Image - which may be mono frame or multiple frame.</summary>
	public partial class DicomImage : System.IDisposable
	{
		///<summary>Returns the minimum and maximum values of the image, as calculated by the underlying data set.<br/>
		/// If Scale is set to true, the values are scaled.</summary>
		public void GetMinAndMax (out float Min, out float Max, float Centile, bool Scale)
		{
			DataSet.GetMinAndMax(out Min, out Max, Centile, Scale);
		}

		///<summary>Returns the minimum and maximum, with LUT scaling and rescale scaling each switched on or off.</summary>
		public void GetMinAndMax(out float Min, out float Max, float Centile, bool ScaleLUT, bool ScaleRescale)
		{
			DataSet.ComputeMinAndMax(out Min, out Max, Centile, ScaleLUT, ScaleRescale, null);
		}

		///<summary>Provides a way of getting access to the full value array of the underlying Pixel Data.</summary>
		public object Pixels
		{
			get { return DataSet[ Keyword.PixelData ].ValueInContext( DataSet ); }
			set { DataSet.Add(Keyword.PixelData, value); }
		}

		///<summary>Provides a way of getting access to the raw version of the underlying Pixel Data</summary>
		public Array RawPixels
		{
			get { return DataSet.RawPixels; }
			set { DataSet.RawPixels = value; }
		}

		///<summary>Decompresses all the frames of the pixel data, if there is any.</summary>
		public void DecompressAll()
		{
			// Images without pixel data are left unchanged, with no error.
			if (DataSet.Pixels == null) return;
			DataSet.Pixels.DecompressAll(DataSet);
		}

		///<summary>Changes the underlying data set to be compatible with an uncompressed image.</summary>
		public void ChangeToDecompressed()
		{
			DataSet.ChangeToDecompressed();
		}

		///<summary>Modality Lut index to use when rendering.</summary>
		public Int16 ModalityLUT
		{
			get { return modalityLut; }
			set
			{
				modalityLut = value;
				// Lookup tables depend on the LUT choice, so they are rebuilt whenever it is
				// assigned, even to the same value.
				InvalidateLookupTables();
			}
		}
		///<summary>Voi Lut index to use when rendering.</summary>
		public Int16 VoiLUT
		{
			get { return modalityLutIndex; }
			set
			{
				modalityLutIndex = value;
				InvalidateLookupTables();
			}
		}

		/// <summary>
		/// The currently used VOILUT index.<br/> 
		/// This will be 0 if the VOILUTSequence holds no item for the selected index.
		/// </summary>
		public Int16 VoiLUTInUse
		{
			get
			{
				// Falls back to 0 when the sequence holds no item at the chosen index, so the
				// reported index always refers to an existing item or to 0.
				if (DataSet.GetSequenceItem(Keyword.VOILUTSequence, modalityLutIndex) != null) return modalityLutIndex;
				return 0;
			}
		}

		/// <summary>Default method used to cache the pixels after the first pixel access.</summary>
		public static CacheTypes DefaultCacheMode
		{
			get { return defaultCacheMode; }
			set { global::Logger.LogMessage(null, LogLevel.L_CACHE, "DefaultCacheMode = " + value); defaultCacheMode = value; }
		}

		///<summary>Default for Voi Lut values to be used when creating a new DicomImage etc.</summary>
		public static Int16 DefaultVoiLUT
		{
			get { return defaultOffsetX; }
			set { defaultOffsetX = value; }
		}

		///<summary>Default for Modality Lut values to be used when creating a new DicomImage etc.</summary>
		public static Int16 DefaultModalityLUT
		{
			get { return defaultModalityLut; }
			set { defaultModalityLut = value; }
		}

		///<summary>Default for Presentation Lut values to be used when creating a new DicomImage etc.</summary>
		public static Int16 DefaultPresentationLUT
		{
			get { return defaultOffsetZ; }
			set { defaultOffsetZ = value; }
		}


		///<summary>Presentation Lut index to use when rendering.</summary>
		public Int16 PresentationLUT
		{
			get { return presentationLut; }
			set
			{
				presentationLut = value; 
				InvalidateLookupTables();
			}
		}

		///<summary>Width multiplier used when rendering.</summary>
		public float WidthMultiplier
		{
			get { return opacityValue; }
			set
			{
				// The comparison avoids a lookup table rebuild when the value is unchanged.
				if (opacityValue != value)
				{
					opacityValue = value;
					InvalidateLookupTables();
				}
			}
		}

		///<summary>Shift applied to the level when rendering.</summary>
		public float LevelShift
		{
			get { return levelShift; }
			set
			{
				if (levelShift != value)
				{
					levelShift = value;
					InvalidateLookupTables();
				}
			}
		}

		///<summary>Window level of the displayed image.<br/>
		/// Reading it applies the default window settings if no level has been set yet.</summary>
		public float Level
		{
			get
			{
				// The first read applies the window defaults only when no level has been set; a
				// later set of Level keeps its value.
				if (!defaultsApplied) ApplyWindowDefaults(true);
				return scaleFactor;
			}
			set
			{
				// Setting a level marks the defaults as applied even when the value does not
				// change, so a later read never overwrites it.
				defaultsApplied = true;
				if (scaleFactor == value) return; // No change
				scaleFactor = value;
				InvalidateLookupTables();
			}
		}

		/// <summary>
		/// If true, the labels are shown over the image.
		/// </summary>
		public bool ShowLabels
		{
			get { return showLabels; }
			set { if (showLabels == value) return; showLabels = value; InvalidateDisplayB(); }

		}
		///<summary>Window width of the displayed image.<br/>
		/// Reading it applies the default window settings if no width has been set yet.</summary>
		public float Width
		{
			get
			{
				// The width read checks its own flag, separate from the level flag, so setting
				// only one of the two still lets a read of the other apply the defaults.
				if (!hasLevelOverride) ApplyWindowDefaults(true);
				return windowWidth;
			}
			set
			{
				// As with Level, the flag is set before the no-change check, so any assignment
				// stops the defaults being applied.
				hasLevelOverride = true;
				if (windowWidth == value) return; // No change
				windowWidth = value;
				InvalidateLookupTables();
			}
		}

		/// <summary>
		/// Provides the size of the image, as given by the underlying data set.
		/// </summary>
		public Size Size { get
			{
				return DataSet.Size;
			}
		}

		/// <summary>
		/// Provides the size of the displayed area of the image once the given transform is applied.
		/// </summary>
		public Size DisplaySize(Matrix Matrix)
		{
			return GetDisplayRectangle(Matrix).Size;
		}

		/// <summary>
		/// Provides the displayed area of the image, rounded to whole pixels.
		/// </summary>
		internal Rectangle GetDisplayRectangle(Matrix transform)
		{
			return Rectangle.Round(GetDisplayRectangleF(transform));
		}

		/// <summary>
		/// Used to calculate the displayed area of the current frame from the passed in transform
		/// </summary>
		internal RectangleF GetDisplayRectangleF(Matrix transform)
		{
			DicomDataSet presentationState = GetPresentationStateFor(Frame);
			RectangleF bounds = new Rectangle(Point.Empty, Size);

			if (presentationState != null && HasFeature(PresentationStateFeatures.DisplayArea))
			{
				Rectangle area = GetDisplayedArea(presentationState);
				if (!area.IsEmpty) bounds = area;
			}

			// The rectangle is transformed after it is chosen, so the result is in display
			// coordinates rather than image pixels.
			return ImageUtilities.TransformRectangleF(transform, bounds);
		}

		/// <summary>
		/// Returns the bounds of the displayed area as described by the displayed area selection sequence of the presentation state
		/// </summary>
		/// <param name="presentationState">data set holding the displayed area selection sequence.</param>
		/// <returns>bounds of image, or an empty rectangle if there is no displayed area</returns>
		internal Rectangle GetDisplayedArea(DicomDataSet presentationState)
		{
			// An empty rectangle is the result whenever the displayed area cannot be found, so
			// callers can tell it apart from a real area.
			Rectangle recBounds = Rectangle.Empty;
			if (presentationState == null || !HasFeature(PresentationStateFeatures.DisplayArea))
				return recBounds;
			DicomDataSet displayedArea = FindDataSet(presentationState.GetAttributeByKeyword(Keyword.DisplayedAreaSelectionSequence), false);
			if (displayedArea == null)
				return recBounds;
			// Both corner attributes are read as integer arrays with at least two entries; a
			// missing attribute or a value of another type fails here.
			int[] intTopLeft = displayedArea.GetAttributeByKeyword(Keyword.DisplayedAreaTopLeftHandCorner).Value as int[];
			int[] intBottomRight = displayedArea.GetAttributeByKeyword(Keyword.DisplayedAreaBottomRightHandCorner).Value as int[];
			recBounds = Rectangle.FromLTRB(intTopLeft[0], intTopLeft[1], intBottomRight[0], intBottomRight[1]);
			// The bounds are normalised before the adjustment, so corners given in either order
			// give the same area.
			recBounds = ImageUtilities.RealBounds(recBounds);
			// The corners are 1-based and inclusive, so the origin moves back one pixel and the
			// size grows by one. For example, corners (1,1) and (512,512) give X=0, Y=0,
			// Width=512, Height=512, once RealBounds has returned them unchanged.
			recBounds.X--;
			recBounds.Y--;
			recBounds.Width++;
			recBounds.Height++;
			return recBounds;
		}	// GetDisplayedArea method

		/// <summary>
		/// Controls the rotation (if any) to be applied to this DicomImage before rendering.
		/// </summary>
		public RotateState RotateState
		{
			get { return rotateState; }
			set
			{
				if (value == rotateState) return; // Do not need a state change
				rotateState = value;
				InvalidateDisplayB();
			}
		}

		/// <summary>
		/// Controls the flip (if any) to be applied to this DicomImage before rendering.
		/// </summary>
		public FlipState FlipState
		{
			get { return flipState; }
			set
			{
				if (value == flipState) return;
				flipState = value;
				InvalidateDisplayB();
			}
		}

		///<summary>Scroll defines the translation to be applied when rendering.</summary>
		public PointF Scroll
		{
			get { return panOffset; }
			set
			{
				if (panOffset == value) return;
				panOffset = value;
				InvalidateDisplayB();
			}
		}

		/// <summary>
		/// Controls whether updates are shown; changing it clears all the cached data.
		/// </summary>
		public bool ShowUpdates
		{
			get { return labelsVisible; }
			set
			{
				if (value == labelsVisible) return;
				labelsVisible = value;
				// Changing this setting clears every cache, not just the display, so it costs more
				// than the other display setters.
				ClearAllCaches();
			}
		}

		/// <summary>
		/// Sets the scroll position from an integer point.
		/// </summary>
		/// <param name="point">The new scroll position</param>
		internal void SetScrollPosition(Point point)
		{
			// The integer point is widened to PointF and passed through Scroll, so an unchanged
			// position makes no refresh.
			Scroll = point;
		}

		/// <summary>
		/// Controls the zoom (or proportion of normal size) that the image is displayed at.<br/>
		/// The value is made positive and is kept no smaller than 0.01.</summary>
		public float Zoom
		{
			get { return rescaleSlope; }
			set
			{
				// The magnitude is taken and clamped, so -2 becomes 2 and 0 or 0.005 become 0.01;
				// the zoom is never zero or negative.
				var val = (Math.Abs(value) < 0.01f) ? 0.01f : Math.Abs(value);

				// Unlike most setters here, there is no no-change check, so every assignment
				// refreshes the display.
				rescaleSlope = val;
				InvalidateDisplayB();
			}
		}

		/// <summary>Controls the Angle (if any) to apply to rotate this DicomImage before rendering.</summary>
		/// <remarks>For right angle use, the <see cref="RotateState"/> property may be used instead.</remarks>
		public float Angle
		{
			get { return angle; }
			set
			{
				angle = value;
				InvalidateDisplayB();
			}
		}

		/// <summary>
		/// Gets and sets the stretch mode used by DicomImage for rendering.
		/// </summary>
		public StretchModes StretchMode
		{
			get { return stretchMode; }
			set
			{
				if (stretchMode == value) return;
				stretchMode = value;
				// Stretch mode refreshes through InvalidateDisplayA, whereas rotation, flip, pan
				// and zoom use InvalidateDisplayB.
				InvalidateDisplayA();
			}
		}
	}
}
