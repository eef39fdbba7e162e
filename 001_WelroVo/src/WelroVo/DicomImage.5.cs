using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

using WelroVo.Internal;
using WelroVo.Enums;

namespace WelroVo
{
    // <summary>
    // A DICOM image class. Provides the ability to read and write DICOM data sets, data elements, and pixel data
    // </summary>
    // <seealso cref="DicomDataSet" />
    public partial class DicomImage : IDisposable
    {
        // <summary>
        // Alters the pixel data of DICOM images in Raw format
        // </summary>
        // <returns>
        // A value containing the raw data of the DICOM image
        // </returns>
        public Array RawPixels
        {
            get
            {
                return DataSet.RawPixels;
            }
            set
            {
                DataSet.RawPixels = value;
            }
        }

        public void DecompressAll()
        {
            // Without pixel data there is nothing to preload, so the call does nothing.
            if (DataSet.Pixels != null)
                DataSet.Pixels.PreloadFrames(DataSet);
        }

        // <summary>
        // Used to convert the value of Pixels from Encoded to Decoded
        // </summary>
        public void ChangeToDecompressed()
        {
            DataSet.ChangeToDecompressed();
        }

        // <summary>
        // A code used to apply and retrieve the Modality lookup table
        // </summary>
        // <returns>
        // short - the modality lookup table in use
        // </returns>
        // <seealso cref="DefaultModalityLUT" />
        public short ModalityLUT
        {
            get
            {
                return modalityLut;
            }
            set
            {
                modalityLut = value;
                // The view is rebuilt on every assignment, with no check for an unchanged value.
                UseInternalView();
            }
        }

        public short VoiLUT
        {
            get
            {
                return greenShift;
            }
            set
            {
                greenShift = value;
                UseInternalView();
            }
        }

        public short VoiLUTInUse
        {
            get
            {
                // The selected VOI LUT index is reported only when the data set has a VOI LUT
                // sequence item at that index. Otherwise 0 is returned, while VoiLUT keeps the
                // requested value.
                if (DataSet.GetSequenceItem(Keyword.VOILUTSequence, greenShift) != null)
                    return greenShift;
                else
                    return 0;
            }
        }

        // <summary>
        // A configuration for retrieving and setting the default Cache Mode
        // </summary>
        // <returns>
        // CacheTypes - The default cache mode for the image
        // </returns>
        public static CacheTypes DefaultCacheMode
        {
            get
            {
                return DefaultCacheTypes;
            }
            set
            {
                // The change is logged before it is stored, and it affects every image that uses
                // the default.
                global::Logger.LogMessage((Loggable)null, LogLevel.L_CACHE, "DefaultCacheMode = " + value.ToString());

                DefaultCacheTypes = value;
            }
        }

        // <summary>
        // The default VOI LUT value.
        // </summary>
        public static short DefaultVoiLUT
        {
            get
            {
                return XScale;
            }
            set
            {
                XScale = value;
            }
        }

        // <summary>
        // The default Modality LUT value.
        // </summary>
        public static short DefaultModalityLUT
        {
            get
            {
                return YScale;
            }
            set
            {
                YScale = value;
            }
        }

        // <summary>
        // The default Presentation LUT value.
        // </summary>
        public static short DefaultPresentationLUT
        {
            get
            {
                return ZScale;
            }
            set
            {
                ZScale = value;
            }
        }

        // <summary>
        // A code containing the presentation lookup table;
        // </summary>
        // <returns>
        // the presentation lookup table in use
        // </returns>
        // <seealso cref="DefaultPresentationLUT" />
        public short PresentationLUT
        {
            get
            {
                return blueShift;
            }
            set
            {
                blueShift = value;
                UseInternalView();
            }
        }

        // <summary>
        // Indicates the factor by which the window width is multiplied;
        // </summary>
        public float WidthMultiplier
        {
            get
            {
                return widthMultiplier;
            }
            set
            {
                // Setting the same value again skips the rebuild of the internal view.
                if (widthMultiplier != value)
                {
                    widthMultiplier = value;
                    UseInternalView();
                }
            }
        }

        // <summary>
        // Adjust the brightness of the DICOM image
        // </summary>
        public float LevelShift
        {
            get
            {
                return levelShift;
            }
            set
            {
                if (levelShift != value)
                {
                    levelShift = value;
                    UseInternalView();
                }
            }
        }

        // <summary>
        // Contains the center of the values to be used in the VOI look up table decision.
        // </summary>
        // <returns>
        // The center of the values to be used in the VOI look up table decision.
        // </returns>
        public float Level
        {
            get
            {
                // Until Level has been set explicitly, each read reapplies the window defaults.
                // This way a default taken from the data set is reported rather than a stale field
                // value.
                if (!isMirrored)
                    ApplyWindowDefaults(true);

                return level;
            }
            set
            {
                // The flag is set even when the value is unchanged, so assigning the current
                // default still pins it against later default recalculation.
                isMirrored = true;
                if (level != value)
                {
                    level = value;
                    UseInternalView();
                }
            }
        }

        // <summary>
        // Toggles whether the image labels are displayed on/off
        // </summary>
        // A value indicating whether or not the image labels are displayed.
        public bool ShowLabels
        {
            get
            {
                return RenderRequest;
            }
            set
            {
                // Labels are drawn in the view, so only a real change triggers a refresh.
                if (RenderRequest != value)
                {
                    RenderRequest = value;
                    RefreshView();
                }
            }
        }

        // <summary>
        // Indicates the window width used in the VOI look up table decision
        // </summary>
        public float Width
        {
            get
            {
                // This works like Level. Until Width has been assigned, reading it recomputes the
                // window defaults first.
                if (!isInverted)
                    ApplyWindowDefaults(true);

                return panY;
            }
            set
            {
                // Any assignment marks the width as explicit, including one that equals the
                // current value.
                isInverted = true;
                if (panY != value)
                {
                    panY = value;
                    UseInternalView();
                }
            }
        }

        // <summary>
        // Indicates the measurements of the Dicom image, i.e. the pixel rows and columns of the Dataset.
        // </summary>
        public Size Size
        {
            get
            {
                return DataSet.Size;
            }
        }

        // <summary>
        // The size of the displayed area after transformation by the given matrix.
        // </summary>
        public Size DisplaySize(Matrix Matrix)
        {
            Rectangle rectangle = GetDisplayedArea(GetPresentationState(Frame));
            // An empty rectangle means no presentation state, no displayed-area feature or no
            // selection item. In that case the whole image size is transformed instead.
            if (!rectangle.IsEmpty)
                return Size.Round(MatrixExtensions.TransformAbsoluteSize(Matrix, DicomUtilities.ToSizeF(rectangle.Size)));

            return Size.Round(MatrixExtensions.TransformAbsoluteSize(Matrix, DicomUtilities.ToSizeF(Size)));
        }

        // <summary>
        // The displayed pixel area, transformed by the given matrix
        // </summary>
        internal Rectangle GetDisplayArea(Matrix A_0)
        {
            Rectangle result;
            DicomDataSet presentationState = GetPresentationState(Frame);

            if (presentationState != null && IsFeatureUsed(PresentationStateFeatures.DisplayArea))
            {
                result = GetDisplayedArea(presentationState);
                // A presentation state may select an area that runs past the image bounds. Only
                // the part that overlaps the pixel grid is kept, so a selection fully outside the
                // image becomes empty.
                result.Intersect(DicomUtilities.CreateRectangle(new Point(0, 0), Size));
            }
            else
            {
                result = DicomUtilities.CreateRectangle(new Point(0, 0), Size);
            }

            // The clipped rectangle is transformed last, so the matrix sees pixel coordinates that
            // have already been limited to the image.
            result = DicomUtilities.TransformRectangle(A_0, result, true);
            return result;
        }

        // <summary>
        // The displayed area selected by a presentation state, or an empty rectangle
        // </summary>
        internal Rectangle GetDisplayedArea(DicomDataSet A_0)
        {
            Rectangle result = Rectangle.Empty;

            if (A_0 != null && IsFeatureUsed(PresentationStateFeatures.DisplayArea))
            {
                DicomAttribute a = A_0.LookupAttribute(Keyword.DisplayedAreaSelectionSequence);
                DicomDataSet d = ResolveDataSet(a, false);

                if (d != null)
                {
                    int[] array = d.LookupAttribute(Keyword.DisplayedAreaTopLeftHandCorner).Value as int[];
                    int[] array2 = d.LookupAttribute(Keyword.DisplayedAreaBottomRightHandCorner).Value as int[];

                    // DICOM displayed-area corners are 1-based and inclusive, so the origin moves
                    // back by one and the size gains one. Example: top-left (1,1) and bottom-right
                    // (512,256) give a rectangle at (0,0) of size 512x256. This assumes both
                    // corner attributes are present and hold at least two ints.
                    result = new Rectangle(array[0] - 1, array[1] - 1, (array2[0] - array[0]) + 1, (array2[1] - array[1]) + 1);
                }
            }

            // Normalization also applies to the empty result, so callers can test IsEmpty to tell
            // that no displayed area was selected.
            result = DicomUtilities.Normalize(result);
            return result;
        }

        // <summary>
        // Indicates the rotation state of the DICOM image
        // </summary>
        public RotateState RotateState
        {
            get
            {
                return rotateState;
            }
            set
            {
                if (value != rotateState)
                {
                    rotateState = value;
                    RefreshView();
                }
            }
        }

        // <summary>
        // Indicates whether the DICOM image is flipped
        // </summary>
        // <returns>
        // FlipState value indicating whether the DICOM image is flipped either horizontally or vertically
        // </returns>
        public WelroVo.Enums.FlipState FlipState
        {
            get
            {
                return flipState;
            }
            set
            {
                if (value != flipState)
                {
                    flipState = value;
                    RefreshView();
                }
            }
        }

        // <summary>
        // Indicates how much the images is scrolled to the right and to the bottom,
        // as of the starting co-ordinates.
        // </summary>
        // <returns>
        // A pair of co-ordinates
        // </returns>
        public Point Scroll
        {
            get
            {
                return panOffset;
            }
            set
            {
                if (panOffset != value)
                {
                    panOffset = value;
                    RefreshView();
                }
            }
        }

        // <summary>
        // Show updates when making changes to the DICOM image
        // </summary>
        // <returns>
        // A value indicating whether to show the updates, which can be either True of False
        // </returns>
        public bool ShowUpdates
        {
            get
            {
                return isDisposed;
            }
            set
            {
                if (value != isDisposed)
                {
                    isDisposed = value;
                    // Only a real change of the setting is passed on.
                    UpdateUFromCompression();
                }
            }
        }

        // <summary>
        // Sets the scroll position
        // </summary>
        // <param name="A_0">
        // The new scroll position
        // </param>
        internal void SetScroll(Point A_0)
        {
            // Setting the position goes through the property, so an unchanged point causes no
            // refresh.
            Scroll = A_0;
        }

        // <summary>
        // Indicates the zoom operation - used to scale the image
        // </summary>
        // <returns>
        // A value that represents the degree of scale
        // </returns>
        public float Zoom
        {
            get
            {
                return brightness;
            }
            set
            {
                // The sign is dropped and values below 0.01 are raised to 0.01, so the scale is
                // always positive and nonzero. For example, -0.005 becomes 0.01 and -2 becomes 2.
                float A_0 = Math.Abs(value);

                if (A_0 < 0.01f)
                {
                    A_0 = 0.01f;
                }

                brightness = A_0;
                // The view is refreshed on every assignment, even when the clamped value matches
                // the stored one.
                RefreshView();
            }
        }

        // <summary>
        // Indicates the rotation angle of the DICOM image
        // </summary>
        public float Angle
        {
            get
            {
                return angle;
            }
            set
            {
                angle = value;
                RefreshView();
            }
        }

        // <summary>
        // Indicates the mode of stretching the pixels of the DICOM image
        // </summary>
        public StretchModes StretchMode
        {
            get
            {
                return stretchMode;
            }
            set
            {
                if (stretchMode != value)
                {
                    stretchMode = value;
                    // The stretch is reapplied only when the mode actually changes.
                    ApplyStretchMode();
                }
            }
        }

        // <summary>
        // The stretch mode, taken from the presentation state when it selects a displayed area
        // </summary>
        internal StretchModes StretchModeUsingPS
        {
            get
            {
                DicomDataSet a = GetPresentationState(Frame);

                // Without a presentation state for the current frame, or when the displayed-area
                // feature is off, the mode set on this image is used.
                if (a == null)
                    return stretchMode;

                if (!IsFeatureUsed(PresentationStateFeatures.DisplayArea))
                    return stretchMode;

                // Otherwise the presentation state decides how the displayed area is scaled.
                return GetStretchMode(a);
            }
        }

        // <summary>
        // An expression detailing the name of the DICOM image
        // </summary>
        // <returns>
        // The image name
        // </returns>
        public string Name
        {
            get
            {
                return DataSet.Name;
            }
            set
            {
                DataSet.Name = value;
            }
        }

        // <summary>
        // An expression detailing the gender of the person(s) affected by the DICOM image
        // </summary>
        // The person's gender
        public string Sex
        {
            get
            {
                return DataSet.Sex;
            }
            set
            {
                DataSet.Sex = value;
            }
        }

        // <summary>
        // A date value containing the birthday of the person affected by the DICOM image
        // </summary>
        // The person's date of birth
        public DateTime DateOfBirth
        {
            get
            {
                return DataSet.DateOfBirth;
            }
            set
            {
                DataSet.DateOfBirth = value;
            }
        }
    }
}
