using WelroVo.Delegates;
using WelroVo.Enums;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.Serialization.Json;
using SHC = System.Math;

namespace WelroVo
{
  /// <summary>
  /// Encapsulates a label, groups of which can be added to a label panel to be shown over a DICOM image.
  /// A label may have all kinds of properties, and can be rotated and scaled with the image. They can also
  /// be grouped into collections, with mechanisms for defining their relative coordinates.
  /// </summary>
  [Serializable()]
  public partial class DicomLabel : object
  {

    #region private fields

    private const float CrossSize = 6f;
    readonly List<int> frameList = new List<int>();
    private ContentAlignment m_ChildAlignment = ContentAlignment.TopLeft;
    private float m_Angle;
    private AutoSizeMode autoSizeMode;
    private PointF m_Anchor;
    private ScaleMode m_AnchorScaleMode;
    private RectangleF m_Area;
    private DicomLabelCollection m_ChildLabels;
    private LabelType m_LabelType;
    private int m_Margin;
    private bool m_ScaleFontSize;
    private ScaleMode m_ScaleMode;
    private bool m_ScalePenWidth;
    private PointF[] m_Points;
    private SelectMode m_SelectMode;
    private bool m_ShowAnchor;
    private bool m_ShowTextBox;
    private string m_Text;
    private bool m_Visible;
    private Font m_Font;
    /// <summary>
    /// Pens, brushes and the string format are GDI+ objects and are excluded from serialization.
    /// Each has a matching serializable field beside it that carries its settings instead.
    /// </summary>
    [NonSerialized]
    private Pen defaultPen;
    private PenSerialization penSerialized;
    [NonSerialized]
    private Pen outlinePen;
    private PenSerialization m_SelectPen_s;
    [NonSerialized]
    private Brush backgroundBrush;
    private BrushSerialization m_Brush_s;
    [NonSerialized]
    private Brush backgroundBrush2;
    private BrushSerialization m_TextBrush_s;
    [NonSerialized]
    private StringFormat formatCache;
    private StringFormatSerialization m_StringFormat_s;
    /// <summary>
    /// Shadow offsets: ShadowV and ShadowH are read as pairs at the same index, giving the eight
    /// neighbouring positions (-1,-1), (-1,0), (-1,1), (0,1), (1,1), (1,0), (1,-1), (0,-1). Both
    /// arrays must keep the same length and order.
    /// </summary>
    readonly int[] ShadowV = new int[] { -1, -1, -1, 0, 1, 1, 1, 0 };
    readonly int[] ShadowH = new int[] { -1, 0, 1, 1, 1, 0, -1, -1 };
    short m_Shadow;
    Color m_ShadowColor;
    static readonly string[] Align;
    static Type m_ImportedLabelType;
    static Random rand;
    static List<Font> m_Fonts;

    /// <summary>
    /// A value of -1 means no preset from the static Fonts list applies.
    /// </summary>
    private int m_FontIndex = -1;
    private Image m_Image;
    bool m_IncludeInPresentationState = true;
    bool m_interpolated;
    RotationCentre rotationCentre;
    RotationMode rotationMode;
    [NonSerialized]
    DicomImage referenceImage;
    bool m_reversible;
    int m_MinArrowSize = 10;
    RulerOptions m_RulerOptions;
    float m_ImageOpacity = 1.0f;
    /// <summary>
    /// Spacing starts from the "RulerSpacing" registry word, falling back to 20 when no value is
    /// read.
    /// </summary>
    int m_RulerSpacing = DicomGlobal.GetRegWord("RulerSpacing", 20);
    bool m_shutter;
    PointF rotationPoint;
    object tagValue;
    Plane3D plane;
    /// <summary>
    /// The invalidate handler is not serialized, while the label-changed callback beside it is.
    /// </summary>
    [NonSerialized]
    LabelChangedHandler invalidateHandler;
    LabelChangedHandler labelChangedCallback;
    static PSLabelCreatedHandler psLabelCreatedHandler;
    bool m_fromPS;
    /// <summary>
    /// While this is false, updates are held back. It starts as true so that changes apply
    /// immediately.
    /// </summary>
    internal bool DoUpdates = true;

    #endregion

    #region public properties

    /// <summary>
    /// Gets or sets the auto size mode
    /// </summary>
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

    /// <summary>
    /// Gets or sets the anchor position around which the label can be rotated about the label centre, an explicit anchor point or not at all.
    /// </summary>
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

    /// <summary>
    /// Gets or sets the mode by which a label is rotated when the image it is associated with is rotated
    /// </summary>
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

    /// <summary>
    /// Explicit rotation point used with DicomRotationCentre.LabelPoint
    /// </summary>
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

    /// <summary>
    /// Gets or sets an associated 'tag' object which can be useful for identifying labels.
    /// </summary>
    public object Tag
    {
      get
      {
        return tagValue;
      }
      set
      {
        tagValue = value;
      }
    }

    /// <summary>
    /// Sets a reference to a type created which is used by label creation to create a local version;
    /// This allows a more complex class to be used, such as one which can interpret DICOM presentation state updates, for example.
    /// Note that this type MUST be a subtype of DicomLabel; other types are ignored.
    /// </summary>
    public static Type ImportedLabelType
    {
      get
      {
        return m_ImportedLabelType;
      }
      set
      {
        // A type that does not derive from DicomLabel is dropped without an error, leaving the
        // previous value in place. A null value throws here, because IsSubclassOf is called on it.
        if (value.IsSubclassOf(typeof(DicomLabel)))
        {
          m_ImportedLabelType = value;
        }
      }
    }

    /// <summary>
    /// Gets or sets the collection of child labels; drawing of these is controlled by the parent.
    /// </summary>
    public DicomLabelCollection ChildLabels
    {
      get
      {
        return m_ChildLabels;
      }
      set
      {
        // Changes that can alter what is drawn go through BatchUpdate, unlike plain fields such as
        // ScalePenWidth or Tag.
        BatchUpdate(() =>
        {
          m_ChildLabels = value;
        });
      }
    }

    /// <summary>
    /// gets or sets the relative position to the parent in which the child will be aligned
    /// </summary>
    public ContentAlignment ChildAlignment
    {
      get
      {
        return m_ChildAlignment;
      }
      set
      {
        BatchUpdate(() =>  { m_ChildAlignment = value; });
      }
    }

    /// <summary>
    /// Gets or sets a value that indicates whether to yake into account the level of zoom of the image when scaling the pen width.
    /// </summary>
    public bool ScalePenWidth
    {
      get
      {
        return m_ScalePenWidth;
      }
      set
      {
        m_ScalePenWidth = value;
      }
    }

    /// <summary>
    /// Gets or sets the indication as to whether this label is to be output in a DICOM presentation structure. This just excludes the label from the import/export process
    /// </summary>
    public bool IncludeInPresentationState
    {
      get
      {
        return m_IncludeInPresentationState;
      }
      set
      {
        // The early return makes assigning the current value a no-op.
        if (m_IncludeInPresentationState == value)
        {
          return;
        }
        m_IncludeInPresentationState = value;
      }
    }

    /// <summary>
    /// Gets or sets the image to assign to the label, if it is applicable.
    /// </summary>
    public Image Image
    {
      get
      {
        return m_Image;
      }
      set
      {
        // The equality check skips a BatchUpdate when the same image is assigned again. The
        // comparison is by reference, so an equal but distinct Image object still updates.
        if (m_Image != value)
        {
          BatchUpdate(() => { m_Image = value; });
        }
      }
    }

    /// <summary>
    /// this is a collection of fonts which are used for the drawing of labels.
    /// </summary>
    public static List<Font> Fonts
    {
      get
      {
        return m_Fonts;
      }
      set
      {
        m_Fonts = value;
      }
    }

    /// <summary>
    /// An informative list of frames which are associated with this label. Used by labels which appear in multiple frame sets.
    /// </summary>
    public List<int> FrameList
    {
      // There is no setter, so callers edit this one list in place and cannot replace it.
      get
      {
        return frameList;
      }
    }

    /// <summary>
    /// identifies which of the preset characteristics should be applied to this font.
    /// </summary>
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
        BatchUpdate(() =>
        {
          m_FontIndex = value;
        });
      }
    }

    /// <summary>
    /// an informative only property which reports that this label is in fact a copy of a DICOM shutter
    /// </summary>
    public bool isShutter
    {
      get
      {
        return m_shutter;
      }
      set
      {
        if (value != m_shutter)
        {
          BatchUpdate(() =>
          {
            m_shutter = value;
          });
        }
      }
    }

    /// <summary>
    /// if true, this label was applied to a DICOM image that is interpolated (colour drawn as opposed to monochrome) - this might have an effect on how it is drawn.
    /// </summary>
    public bool isInterpolated
    {
      get
      {
        return m_interpolated;
      }
      set
      {
        if (value != m_interpolated)
        {
          BatchUpdate(() =>
          {
            m_interpolated = value;
          });
        }
      }
    }

    /// <summary>
    /// This defines an orientation plane in 3D space for the label if the 3D option is in effect.
    /// </summary>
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

    /// <summary>
    /// Gets or sets the minimum size of an arrow that is attached to a line in pixels.
    /// </summary>
    public int MinArrowSize
    {
      get
      {
        return m_MinArrowSize;
      }
      set
      {
        m_MinArrowSize = value;
      }
    }

    /// <summary>
    /// computes the bounding box from the area or point array, dependent on which is valid
    /// </summary>
    public RectangleF BoundingBox
    {
      // The box is computed fresh from Area and Points on every read and is never stored.
      get
      {
        return GetBounds(Area, Points);
      }
    }

    /// <summary>
    /// if applicable, this is the default spacing for rulers when this label is drawn
    /// </summary>
    public int RulerSpacing
    {
      get
      {
        return m_RulerSpacing;
      }
      set
      {
        m_RulerSpacing = value;
      }
    }

    /// <summary>
    /// gets or sets the associated Dicom image, to allow this label to get any tag information it might need to redraw the contents.
    /// </summary>
    public DicomImage RefImage
    {
      get
      {
        return referenceImage;
      }
      set
      {
        BatchUpdate(() =>
        {
          referenceImage = value;
        });
      }
    }

    #endregion

    #region constructors

    /// <summary>
    /// creates a label with default settings.
    /// </summary>
    public DicomLabel()
    {
      // Order matters here. StringFormat is assigned through its property before the fields it may
      // depend on, and ChildLabels is set last so that BatchUpdate runs on a label whose other
      // state is already filled in.
      RotationCentre = RotationCentre.LabelCentre;
      RotationMode = RotationMode.Default;
      RotationPoint = new PointF();
      AutoSizeMode = AutoSizeMode.NoAutoSize;
      StringFormat = new StringFormat();
      m_AnchorScaleMode = ScaleMode.doLabelScaleOutput;
      m_Anchor = new PointF(0, 0);
      Angle = 0f;
      ScaleMode = ScaleMode.doLabelScaleOutput;
      LabelType = LabelType.Text;
      // The area starts empty at the origin. With AutoSizeMode.NoAutoSize set above, it stays
      // empty until a caller sets it.
      m_Area = new Rectangle(0, 0, 0, 0);
      Margin = 2;
      ScaleFontSize = true;
      SelectMode = SelectMode.doSelectNone;
      ShowAnchor = false;
      ShowTextBox = false;
      Text = string.Empty;
      Visible = true;
      // The font comes from a shared cache, so this label does not own it.
      m_Font = DicomUtilities.GetCachedFont(12);
      defaultPen = new Pen(Color.White);
      // With a transparent background brush, a text box draws nothing until another brush is set.
      backgroundBrush = new SolidBrush(Color.Transparent);
      backgroundBrush2 = new SolidBrush(Color.White);
      outlinePen = new Pen(Color.Red);
      m_Shadow = 0;
      m_ShadowColor = Color.Black;
      // Near/Near alignment places text at the top-left of the area by default.
      formatCache = new StringFormat();
      formatCache.Alignment = StringAlignment.Near;
      formatCache.LineAlignment = StringAlignment.Near;
      ChildLabels = new DicomLabelCollection();
    }
    #endregion
  }
}
