namespace WelroVo
{
  using System;
  using System.Collections.Generic;
  using System.Drawing;
  using System.Drawing.Drawing2D;
  using WelroVo.Enums;
  using WelroVo.Delegates;

  /// <summary>
  /// Represents a DICOM label in the presentationa state module.
  /// </summary>
  [Serializable]
  public partial class DicomLabel
  {
    private const float CrossSize = 6f;

    private static Type m_ImportedLabelType;
    private static Random rand;
    private static List<Font> m_Fonts;
    private readonly List<int> frames = new List<int>();

    private static readonly string[] Align;

    private PointF m_Anchor;
    private ScaleMode m_AnchorScaleMode;
    private float m_Angle;

    internal bool DoUpdates = true;
    private RectangleF m_Area;
    private ContentAlignment m_ChildAlignment = ContentAlignment.TopLeft;

    private DicomLabelCollection m_ChildLabels;

    private int m_FontIndex = -1;
    private Font m_Font;

    private Image m_Image;
    private bool m_IncludeInPresentationState = true;
    private bool m_interpolated;
    private LabelType m_LabelType;
    private int m_Margin;
    private int m_MinArrowSize = 10;
    private PointF[] m_Points;

    /// <summary>
    /// The reference image, the handlers and the GDI+ objects below are not serialized. Pens,
    /// brushes and the string format are carried instead by the matching *_s serialization fields.
    /// </summary>
    [NonSerialized]
    private DicomImage referenceImageValue;
    private bool m_reversible;
    /// <summary>
    /// The default comes from the stored "RulerSpacing" setting and falls back to 20.
    /// </summary>
    private int m_RulerSpacing = DicomGlobal.GetRegWord("RulerSpacing", 20);
    private RulerOptions m_RulerOptions;
    private bool m_ScaleFontSize;
    private ScaleMode m_ScaleMode;
    private bool m_ScalePenWidth;
    private SelectMode m_SelectMode;
    /// <summary>
    /// ShadowH and ShadowV are read in pairs at the same index, giving eight offsets around the
    /// text: the four corners and the four edge midpoints.
    /// </summary>
    private readonly int[] ShadowH = new int[] { -1, 0, 1, 1, 1, 0, -1, -1 };
    private short m_Shadow;
    private Color m_ShadowColor;
    private bool m_ShowAnchor;
    private bool m_ShowTextBox;
    private bool m_shutter;
    private string m_Text;
    private bool m_Visible;
    private readonly int[] ShadowV = new int[] { -1, -1, -1, 0, 1, 1, 1, 0 };
    private AutoSizeMode autoSizeValue;
    private RotationCentre rotationCentreValue;
    private RotationMode rotationModeValue;
    private PointF rotationPointValue;
    private Object tagValue;
    private Plane3D planeValue;

    [NonSerialized]
    private LabelChangedHandler LabelChanging;
    [NonSerialized]
    private LabelChangedHandler LabelChanged2;
    private static PSLabelCreatedHandler PsLabelCreated;

    [NonSerialized]
    private System.Drawing.Pen pen;

    private PenSerialization m_Pen_s;

    [NonSerialized]
    private System.Drawing.Pen selectPen;

    private PenSerialization m_SelectPen_s;

    [NonSerialized]
    private System.Drawing.Brush fillBrush;

    private BrushSerialization m_Brush_s;

    [NonSerialized]
    private System.Drawing.Brush textBrush;
    private BrushSerialization m_TextBrush_s;

    [NonSerialized]
    private StringFormat TextFormat;
    private StringFormatSerialization m_StringFormat_s;

    /// <summary>
    /// Constructor.
    /// </summary>
    public DicomLabel()
    {
      this.RotationCentre = RotationCentre.LabelCentre;
      this.RotationMode = RotationMode.Default;
      this.RotationPoint = new PointF();
      this.AutoSizeMode = AutoSizeMode.NoAutoSize;
      this.StringFormat = new StringFormat();
      this.m_AnchorScaleMode = ScaleMode.doLabelScaleOutput;
      this.m_Anchor = new PointF(0, 0);
      this.Angle = 0;
      this.ScaleMode = ScaleMode.doLabelScaleOutput;
      this.LabelType = LabelType.Text;
      // The area starts as an empty rectangle at the origin.
      this.m_Area = new Rectangle(0, 0, 0, 0);
      this.Margin = 2;
      this.ScaleFontSize = true;
      this.SelectMode = SelectMode.doSelectNone;
      this.ShowAnchor = false;
      this.ShowTextBox = false;
      this.Text = string.Empty;
      this.Visible = true;
      // A new label starts as visible, unselected, plain text: a 12-point font, white pen and
      // text, a transparent fill, a red select pen, a margin of 2 and no shadow.
      this.m_Font = BufferAllocator.CreateFont(12);
      this.pen = new Pen(Color.White);
      this.fillBrush = new SolidBrush(Color.Transparent);
      this.textBrush = new SolidBrush(Color.White);
      this.selectPen = new Pen(Color.Red);
      this.m_Shadow = 0;
      this.m_ShadowColor = Color.Black;
      this.TextFormat = new StringFormat();
      this.TextFormat.Alignment = StringAlignment.Near;
      this.TextFormat.LineAlignment = StringAlignment.Near;
      // Assigning through the property runs DoDraw, which is why the GDI+ objects and fields above
      // are set first.
      this.ChildLabels = new DicomLabelCollection();
    }

    /// <summary>
    /// Gets or sets the auto size mode.
    /// </summary>
    public AutoSizeMode AutoSizeMode { get => this.autoSizeValue; set => this.autoSizeValue = value; }

    /// <summary>
    /// Gets or sets the rotation centre.
    /// </summary>
    public RotationCentre RotationCentre { get => this.rotationCentreValue; set => this.rotationCentreValue = value; }

    /// <summary>
    /// Gets or sets the rotation mode.
    /// </summary>
    public RotationMode RotationMode { get => this.rotationModeValue; set => this.rotationModeValue = value; }

    /// <summary>
    /// Gets or sets the rotation point.
    /// </summary>
    public PointF RotationPoint { get => this.rotationPointValue; set => this.rotationPointValue = value; }

    /// <summary>
    /// Gets or sets an object to be associated with the item.
    /// </summary>
    public Object Tag { get => this.tagValue; set => this.tagValue = value; }

    /// <summary>
    /// Gets or sets the imported label type.
    /// </summary>
    public static Type ImportedLabelType
    {
      get => m_ImportedLabelType;
      set
      {
        // A type that is not a subclass of DicomLabel is ignored silently and the previous value
        // is kept. A null value throws here.
        if (value.IsSubclassOf(typeof(DicomLabel)))
          m_ImportedLabelType = value;
      }
    }

    /// <summary>
    /// Gets or sets a collection of child labels.
    /// </summary>
    public DicomLabelCollection ChildLabels
    {
      get => this.m_ChildLabels;
      // Setters wrapped in DoDraw make their change through DoDraw rather than assigning the field
      // directly.
      set => this.DoDraw(() =>
      {
        this.m_ChildLabels = value;
      });
    }

    /// <summary>
    /// Gets or sets the alignment for child labels.
    /// </summary>
    public ContentAlignment ChildAlignment
    {
      get => this.m_ChildAlignment;
      set => this.DoDraw(() =>
      {
        this.m_ChildAlignment = value;
      });
    }

    /// <summary>
    /// Walks this label and its children depth-first and grows invalidRegion to cover every area
    /// that must be redrawn. Each child gets the parent's matrices combined with the parent's
    /// aligned point for the child's ChildAlignment, so child positions follow the parent's
    /// transform.
    /// </summary>
    internal void Traverse(Func<DicomLabel, DicomLabel, Matrix[], TransformedRect> func, Matrix[] matrix, DicomLabel labelParent, ref RectangleF invalidRegion)
    {
      TransformedRect transformed = func(labelParent, this, matrix);

      // A null result from func means nothing is added for this label, and its children are not
      // visited either.
      if (transformed == null)
        return;

      // Determine original region to invalidate
      RectangleF inflatedBounds = transformed.GetBounds();
      // Padding covers the pen outline plus 2 pixels, or 6 when a selection mode is active. For
      // example, a pen outline offset of 1.5 with a select mode gives 1.5 + 6 = 7.5 on each side.
      float _inflationFactor = BufferAllocator.GetPenOutlineOffset(this.Pen) + ((this.SelectMode == SelectMode.doSelectNone) ? 2 : 6);
      inflatedBounds.Inflate(_inflationFactor, _inflationFactor);
      invalidRegion = BufferAllocator.AddRegion(invalidRegion, inflatedBounds);

      // The child collection is locked while it is enumerated, so other code that locks it cannot
      // change it mid-walk.
      lock (ChildLabels)
      {
        foreach (var childLabel in ChildLabels)
        {
          childLabel.Traverse(func, BufferAllocator.TransformMatrices(matrix, transformed.GetAlignedPoint(childLabel.ChildAlignment)), this, ref invalidRegion);
        }
      }
    }

    /// <summary>
    /// Gets the collection of frames that contains this label.
    /// </summary>
    public List<int> FrameList
    {
      // The live list is returned, so callers add or remove frame numbers on it directly.
      get => this.frames;
    }

    /// <summary>
    /// Gets or sets a value that represents whether the specified label is added to the presentation state module.
    /// </summary>
    public bool IncludeInPresentationState
    {
      get => this.m_IncludeInPresentationState;
      set
      {
        // Assigning the same value leaves the field unchanged and triggers no redraw.
        if (m_IncludeInPresentationState != value)
          m_IncludeInPresentationState = value;
      }
    }

    /// <summary>
    /// Gets or sets the image for the label.
    /// </summary>
    public Image Image
    {
      get => this.m_Image;
      set
      {
        if (m_Image != value)
        {
          this.DoDraw(() =>
          {
            // An image with zero width or height is stored as null. A null value leaves both
            // checks false and is stored as null.
            if (value?.Width == 0 || value?.Height == 0)
              m_Image = null;
            else
              m_Image = value;
          });
        }
      }
    }

    /// <summary>
    /// Gets or sets the list of available <see cref="Font"/>.
    /// </summary>
    public static List<Font> Fonts
    {
      get => m_Fonts;
      set => m_Fonts = value;
    }

    /// <summary>
    /// Gets or sets the font index.
    /// </summary>
    public int FontIndex
    {
      get => this.m_FontIndex;
      set
      {
        // A redraw happens only when the value actually changes.
        if (m_FontIndex != value)
        {
          this.DoDraw(() =>
          {
            m_FontIndex = value;
          });
        }
      }
    }

    /// <summary>
    /// Gets or determines if the shutter is on.
    /// </summary>
    public bool isShutter
    {
      get => this.m_shutter;
      set
      {
        if (m_shutter != value)
        {
          this.DoDraw(() =>
          {
            m_shutter = value;
          });
        }
      }
    }

    /// <summary>
    /// Gets or determines if interpolation is on.
    /// </summary>
    public bool isInterpolated
    {
      get => this.m_interpolated;
      set
      {
        if (m_interpolated != value)
        {
          this.DoDraw(() =>
          {
            m_interpolated = value;
          });
        }
      }
    }

    /// <summary>
    /// Gets the 3D <see cref="Plane"/> for 3D labels.
    /// </summary>
    public Plane3D Plane { get => this.planeValue; private set => this.planeValue = value; }

    /// <summary>
    /// Gets or sets the minimum arrow size.
    /// </summary>
    public int MinArrowSize { get => this.m_MinArrowSize; set => this.m_MinArrowSize = value; }

    /// <summary>
    /// Gets the bounding box of the label.
    /// </summary>
    public RectangleF BoundingBox => this.GetBounds(Area, Points);

    /// <summary>
    /// Gets or sets the spacing between individual ruler marks.
    /// </summary>
    public int RulerSpacing { get => this.m_RulerSpacing; set => this.m_RulerSpacing = value; }

    /// <summary>
    /// Gets or sets whether the label pen width is scaled or not.
    /// </summary>
    public bool ScalePenWidth
    {
      get => m_ScalePenWidth;
      set => m_ScalePenWidth = value;
    }

    /// <summary>
    /// Gets or sets the reference image.
    /// </summary>
    public DicomImage RefImage
    {
      get => this.referenceImageValue;
      set => this.DoDraw(() =>
      {
        this.referenceImageValue = value;
      });
    }

    internal void NotifyChanged(string propertyName)
    {
    }

    private void OnChildChanged(object sender, DicomLabel label)
    {
      this.Update();
    }

    /// <summary>
    /// Creates a new 3D label in space.
    /// </summary>
    /// <param name="Area"></param>
    /// <param name="Plane"></param>
    /// <returns></returns>
    public static DicomLabel Create3DLabel(RectangleF Area, Plane3D Plane)
    {
      // The object initializer sets the backing field m_ScaleMode and bypasses the ScaleMode
      // setter that the constructor uses. The plane is settable only here within this part of the
      // class.
      DicomLabel label = new DicomLabel()
      {
        m_ScaleMode = ScaleMode.Image3D,
        m_Area = Area,
        Plane = Plane
      };
      return label;
    }

    /// <summary>
    /// Clones an existing <see cref="DicomLabel"/>.
    /// </summary>
    /// <returns></returns>
    public virtual DicomLabel Clone()
    {
      // Clones with the argument true.
      return Clone(true);
    }
  }
}
