/*
 * Holds the state of a serializable label drawn over a DicomImage: text, font, geometry, rotation,
 * scaling, shadow, child labels and drawing tools, with the defaults set up in the constructor.
 * Setters that change what the label shows run their assignment as a lambda through UpdateWith.
 * Setters such as those for Image, FontIndex, IsShutter and IsInterpolated first return early when
 * the value is unchanged. Static members such as ImportedLabelType, Fonts and the created-label
 * handler are shared by every label instance. Fields excluded from serialization, like the pens,
 * brushes, string format and reference image, come back as their defaults after binary
 * deserialization.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using WelroVo.Enums;

namespace WelroVo
{
    /// <summary>
    /// A class that allows labels to be added to a DicomImage object.
    /// </summary>

	#region DicomLabel

	[Serializable()]

    public partial class DicomLabel
    {
        private const float CrossSize = 6f;
        private static System.Type m_ImportedLabelType;
        private static readonly string[] Align;
        private PointF m_Anchor;
        private ScaleMode m_AnchorScaleMode;
        private float m_Angle;
        private RectangleF m_Area;
        private DicomLabelCollection m_ChildLabels;
        private Font m_Font;
        private Image m_Image;
        private bool m_interpolated;
        private LabelType m_LabelType;
        private int m_Margin;
        private PointF[] m_Points;
        /// <summary>
        /// The reference image is not serialized, so a deserialized label holds null here until
        /// RefImage is assigned again.
        /// </summary>
        [NonSerialized]
        private DicomImage refImage;
        private bool m_reversible;
        private RulerOptions m_RulerOptions;
        private bool m_ScaleFontSize;
        private ScaleMode m_ScaleMode;
        private SelectMode m_SelectMode;
        private short m_Shadow;
        private Color m_ShadowColor;
        private bool m_ShowAnchor;
        private bool m_ShowTextBox;
        private bool m_shutter;
        private string m_Text;
        private bool m_Visible;
        private AutoSizeMode autoSizeMode;
        private RotationCentre rotationCentre;
        private RotationMode rotationMode;
        private PointF rotationPoint;
        private object tag;
        private bool scalePenWidth;
        private static List<Font> fonts;
        private Plane3D plane;
        [NonSerialized]
        private Delegates.LabelChangedHandler invalidateHandler;
        private Delegates.LabelChangedHandler labelChangedHandler;
        private static Delegates.PSLabelCreatedHandler psLabelCreatedHandler;
        private System.Drawing.Text.TextRenderingHint textRenderingHint;
        /// <summary>
        /// GDI+ Pen, Brush and StringFormat objects are not serializable, so each is marked
        /// NonSerialized and sits next to a matching Serialization-typed field.
        /// </summary>
        [NonSerialized]
        private System.Drawing.Pen pen;
        private PenSerialization m_Pen_s;
        [NonSerialized]
        private System.Drawing.Pen selectPen;
        private PenSerialization m_SelectPen_s;
        [NonSerialized]
        private System.Drawing.Brush brush;
        private BrushSerialization m_Brush_s;
        [NonSerialized]
        private System.Drawing.Brush textBrush;
        private BrushSerialization m_TextBrush_s;
        [NonSerialized]
        private StringFormat stringFormat;
        private StringFormatSerialization m_StringFormat_s;
        private bool m_fromPS;
        private bool circleWithPerpendicularBiSector;
        internal bool DoUpdates = true;
        private ContentAlignment m_ChildAlignment = ContentAlignment.TopLeft;
        private int m_FontIndex = -1;
        private bool m_IncludeInPresentationState = true;
        private float m_ImageOpacity = 1f;
        private readonly List<int> frameList = new List<int>();
        private int minArrowSize = 10;
        /// <summary>
        /// The instance initializer runs for every new label, so each one reads the RulerSpacing
        /// setting at construction, with 20 passed as the second argument.
        /// </summary>
        private int rulerSpacing = DicomGlobal.GetRegWord("RulerSpacing", 20);
        private float _rescaleTextZoom = 1f;
        /// <summary>
        /// ShadowH and ShadowV are read together by index: index i gives the offset (ShadowH[i],
        /// ShadowV[i]). Index 0 gives (-1,-1), index 3 gives (1,0) and index 7 gives (-1,0), so the
        /// eight pairs walk around all eight neighbours of a pixel.
        /// </summary>
        private readonly int[] ShadowV = new int[] { -1, -1, -1, 0, 1, 1, 1, 0 };
        private readonly int[] ShadowH = new int[] { -1, 0, 1, 1, 1, 0, -1, -1 };
        /// <summary>
        /// Sets the defaults of a new label: a text label at the origin with an empty area, no
        /// rotation, white pen and text, a transparent fill, a red selection pen, no shadow and an
        /// empty child collection.
        /// </summary>
        public DicomLabel()
        {
            RotationCentre = RotationCentre.LabelCentre;
            RotationMode = RotationMode.Default;
            RotationPoint = new PointF();
            AutoSizeMode = AutoSizeMode.NoAutoSize;
            StringFormat = new StringFormat();
            m_AnchorScaleMode = ScaleMode.doLabelScaleOutput;
            m_Anchor = new PointF(0f, 0f);
            Angle = 0f;
            ScaleMode = ScaleMode.doLabelScaleOutput;
            LabelType = LabelType.Text;
            // The integer Rectangle converts implicitly to RectangleF. Assigning the field
            // directly skips any logic in the Area property.
            m_Area = new Rectangle(0, 0, 0, 0);
            Margin = 2;
            ScaleFontSize = true;
            SelectMode = SelectMode.doSelectNone;
            ShowAnchor = false;
            ShowTextBox = false;
            Text = string.Empty;
            Visible = true;
            // The font comes from DicomHelpers' cache rather than a new Font, so labels created
            // this way can share one instance.
            m_Font = DicomHelpers.GetCachedFont(12);
            pen = new Pen(Color.White);
            brush = new SolidBrush(Color.Transparent);
            textBrush = new SolidBrush(Color.White);
            selectPen = new Pen(Color.Red);
            m_Shadow = 0;
            m_ShadowColor = Color.Black;
            // The stringFormat field is assigned directly after the StringFormat property was set
            // above, and ends with near alignment on both axes.
            stringFormat = new StringFormat
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Near
            };
            // Set last, through the property and so through UpdateWith, after every other default
            // is in place.
            ChildLabels = new DicomLabelCollection();
        }

        public AutoSizeMode AutoSizeMode
        {
            get
            {
                return autoSizeMode;
            }
            set
            {
                autoSizeMode = value;
            }
        }

        public RotationCentre RotationCentre
        {
            get
            {
                return rotationCentre;
            }
            set
            {
                rotationCentre = value;
            }
        }

        public RotationMode RotationMode
        {
            get
            {
                return rotationMode;
            }
            set
            {
                rotationMode = value;
            }
        }

        public PointF RotationPoint
        {
            get
            {
                return rotationPoint;
            }
            set
            {
                rotationPoint = value;
            }
        }

        public object Tag
        {
            get
            {
                return tag;
            }
            set
            {
                tag = value;
            }
        }

        public static Type ImportedLabelType
        {
            get
            {
                return m_ImportedLabelType;
            }
            set
            {
                // Any type that does not derive from DicomLabel is ignored, and the old value is
                // kept. IsSubclassOf is false for DicomLabel itself, so it is ignored as well. A
                // null value throws when IsSubclassOf is called on it.
                if (!value.IsSubclassOf(typeof(DicomLabel)))
                {
                    return;
                }

                m_ImportedLabelType = value;
            }
        }

        public DicomLabelCollection ChildLabels
        {
            get
            {
                return m_ChildLabels;
            }

            set
            {
                // This setter does not compare values, so assigning the same collection still goes
                // through UpdateWith.
                UpdateWith( () => m_ChildLabels = value );
            }
        }
        public ContentAlignment ChildAlignment
        {
            get
            {
                return m_ChildAlignment;
            }

            set
            {
                UpdateWith( () => m_ChildAlignment = value );
            }
        }

        public bool ScalePenWidth
        {
            get
            {
                return scalePenWidth;
            }
            set
            {
                scalePenWidth = value;
            }
        }

        /// <summary>
        /// Static, so replacing this list changes it for every label in the process.
        /// </summary>
        public static List<Font> Fonts
        {
            get
            {
                return fonts;
            }

            set
            {
                fonts = value;
            }
        }

        public bool IncludeInPresentationState
        {
            get
            {
                return m_IncludeInPresentationState;
            }

            set
            {
                // Unlike Image or FontIndex, a change here is a plain field write, with no
                // UpdateWith call.
                if (m_IncludeInPresentationState == value)
                {
                    return;
                }
                m_IncludeInPresentationState = value;
            }
        }

        public Image Image
        {
            get
            {
                return m_Image;
            }

            set
            {
                // Image does not overload ==, so this compares references: a different Image
                // object with identical pixels still counts as a change.
                if (m_Image == value)
                {
                    return;
                }
                UpdateWith(() => m_Image = value);
            }
        }

        public List<int> FrameList
        {
            // The list is readonly and is returned as is, so callers edit its contents in place,
            // and no setter or UpdateWith runs when they do.
            get
            {
                return frameList;
            }
        }

        public int FontIndex
        {
            get
            {
                return m_FontIndex;
            }
            set
            {
                if (m_FontIndex == value)
                {
                    return;
                }
                UpdateWith(() => m_FontIndex = value);
            }
        }

        public bool IsShutter
        {
            get
            {
                return m_shutter;
            }
            set
            {
                if (value == m_shutter)
                {
                    return;
                }
                UpdateWith(() => m_shutter = value);
            }
        }

        public bool IsInterpolated
        {
            get
            {
                return m_interpolated;
            }

            set
            {
                if (value == m_interpolated)
                {
                    return;
                }
                UpdateWith(() => m_interpolated = value);
            }
        }

        public Plane3D Plane
        {
            get
            {
                return plane;
            }
            set
            {
                plane = value;
            }
        }

        public int MinArrowSize
        {
            get
            {
                return minArrowSize;
            }
            set
            {
                minArrowSize = value;
            }
        }

        public RectangleF BoundingBox
        {
            get
            {
                // Worked out again from Area and Points on every read, so it follows any change to
                // either without being cached.
                return GetBounds(Area, Points);
            }
        }

        public int RulerSpacing
        {
            get
            {
                return rulerSpacing;
            }
            set
            {
                rulerSpacing = value;
            }
        }

        public DicomImage RefImage
		{
            get
			{
                return refImage;
            }

            set
            {
                // Like ChildLabels, this setter does not check equality before calling UpdateWith.
                UpdateWith(() => refImage = value);
            }
		}
		
        #endregion

    }
}
