/*
 * DicomLabel is a serializable annotation that holds geometry (area, points, anchor, angle), text
 * and image content, drawing resources and a tree of child labels. Many setters do not write their
 * field directly: they fill a small setter or binder object and pass its method to ApplyUpdate, so
 * changes share one path. VisitLabelTree walks the label tree to build one padded bounding
 * rectangle, giving each child transforms offset to its parent's alignment anchor. Static members
 * such as Fonts and ImportedLabelType are shared by every label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;

namespace WelroVo
{
	[Serializable]
	public partial class DicomLabel
	{
		private const float CrossSize = 6f;

		private static Type m_ImportedLabelType;

		private static Random rand;

		private static List<System.Drawing.Font> m_Fonts;

		private static readonly string[] Align;

		private PointF m_Anchor;

		private Enums.ScaleMode m_AnchorScaleMode;

		private float m_Angle;

		private RectangleF m_Area;

		private DicomLabelCollection m_ChildLabels;

		private System.Drawing.Font m_Font;

		private System.Drawing.Image m_Image;

		private bool m_interpolated;

		private Enums.LabelType m_LabelType;

		private int m_Margin;

		private PointF[] m_Points;

		[NonSerialized]
		private DicomImage refImage;

		private bool m_reversible;

		private Enums.RulerOptions m_RulerOptions;

		private bool m_ScaleFontSize;

		private Enums.ScaleMode m_ScaleMode;

		private bool m_ScalePenWidth;

		private Enums.SelectMode m_SelectMode;

		private short m_Shadow;

		private Color m_ShadowColor;

		private bool m_ShowAnchor;

		private bool m_ShowTextBox;

		private bool m_shutter;

		private string m_Text;

		private bool m_Visible;

		private Enums.AutoSizeMode autoSizeMode;

		private Enums.RotationCentre rotationCentre;

		private Enums.RotationMode rotationMode;

		private PointF rotationPoint;

		private object tag;

		// A Plane3D, held as object so that DicomLabel also loads where WPF is missing (Mono).
		private object plane;

		[NonSerialized]
		private Delegates.LabelChangedHandler invalidateHandler;

		[NonSerialized]
		private Delegates.LabelChangedHandler labelChangedHandler;

		private static Delegates.PSLabelCreatedHandler presentationStateLabelCreated;

		[NonSerialized]
		private System.Drawing.Pen borderPen;

		private PenSerialization m_Pen_s;

		[NonSerialized]
		private System.Drawing.Pen fillPen;

		private PenSerialization m_SelectPen_s;

		[NonSerialized]
		private Brush fillBrush;

		private BrushSerialization m_Brush_s;

		[NonSerialized]
		private Brush textBrush;

		private BrushSerialization m_TextBrush_s;

		[NonSerialized]
		private System.Drawing.StringFormat textFormat;

		private StringFormatSerialization m_StringFormat_s;

		internal bool DoUpdates = true;

		private ContentAlignment m_ChildAlignment = ContentAlignment.TopLeft;

		/// <summary>
		/// Starts at -1, so setting FontIndex to -1 on a new label stops at the equality check and
		/// never reaches ApplyUpdate.
		/// </summary>
		private int m_FontIndex = -1;

		private bool m_IncludeInPresentationState = true;

		private int m_MinArrowSize = 10;

		/// <summary>
		/// The initial spacing comes from DicomGlobal.GetRegWord under "RulerSpacing", with 20
		/// passed as the fallback.
		/// </summary>
		private int m_RulerSpacing = DicomGlobal.GetRegWord("RulerSpacing", 20);

		private readonly List<int> frameList = new List<int>();

		/// <summary>
		/// Read pairwise with ShadowH, index i gives the offset (ShadowH[i], ShadowV[i]), which
		/// runs through all eight neighbours of a point in a ring: (-1,-1), (0,-1), (1,-1), (1,0),
		/// (1,1), (0,1), (-1,1), (-1,0).
		/// </summary>
		private readonly int[] ShadowV = new int[] { -1, -1, -1, 0, 1, 1, 1, 0 };

		private readonly int[] ShadowH = new int[] { -1, 0, 1, 1, 1, 0, -1, -1 };

		internal void VisitLabelTree(Func<DicomLabel, DicomLabel, Matrix[], TransformedBounds> getBounds, Matrix[] transforms, DicomLabel parent, ref RectangleF bounds)
		{
			// A null result skips this label and its whole subtree, so nothing beneath it adds to
			// bounds.
			TransformedBounds result = getBounds(parent, this, transforms);
			if (result == null)
			{
				return;
			}
			RectangleF ownBounds = result.GetBoundsValue();
			// Padding is the pen's join extent plus 2, or plus 6 when SelectMode is not
			// doSelectNone. For example, a join extent of 1.5 with doSelectNone inflates each side
			// by 3.5.
			float padding = DicomHelpers.GetPenJoinExtent(Pen) + (SelectMode == Enums.SelectMode.doSelectNone ? 2f : 6f);
			ownBounds.Inflate(padding, padding);
			bounds = DicomHelpers.UnionNonEmpty(bounds, ownBounds);
			DicomLabelCollection childLabels = ChildLabels;
			// The lock on the collection is held for the whole enumeration, so other code that
			// locks the same collection cannot change it during the walk.
			Monitor.Enter(childLabels);
			try
			{
				IEnumerator<DicomLabel> enumerator = ChildLabels.GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						DicomLabel current = enumerator.Current;
						// Each child receives this label as its parent and the transforms offset
						// to this label's anchor point for the child's ChildAlignment, so offsets
						// build up with depth.
						Matrix[] childTransforms = DicomHelpers.OffsetMatrices(transforms, result.GetAnchorPoint(current.ChildAlignment));
						current.VisitLabelTree(getBounds, childTransforms, this, ref bounds);
					}
				}
				finally
				{
					if (enumerator != null)
					{
						enumerator.Dispose();
					}
				}
			}
			finally
			{
				Monitor.Exit(childLabels);
			}
		}

		public DicomLabel()
		{
			// Most defaults go through the property setters. m_Area and m_Anchor are written
			// directly, and ChildLabels is assigned last through its ApplyUpdate path.
			RotationCentre = Enums.RotationCentre.LabelCentre;
			RotationMode = Enums.RotationMode.Default;
			RotationPoint = default(PointF);
			AutoSizeMode = Enums.AutoSizeMode.NoAutoSize;
			StringFormat = new System.Drawing.StringFormat();
			m_AnchorScaleMode = Enums.ScaleMode.doLabelScaleOutput;
			m_Anchor = new PointF(0f, 0f);
			Angle = 0f;
			ScaleMode = Enums.ScaleMode.doLabelScaleOutput;
			LabelType = Enums.LabelType.Text;
			m_Area = new Rectangle(0, 0, 0, 0);
			Margin = 2;
			ScaleFontSize = true;
			SelectMode = Enums.SelectMode.doSelectNone;
			ShowAnchor = false;
			ShowTextBox = false;
			Text = string.Empty;
			Visible = true;
			m_Font = DicomHelpers.GetCachedFont(12);
			borderPen = new System.Drawing.Pen(Color.White);
			fillBrush = new SolidBrush(Color.Transparent);
			textBrush = new SolidBrush(Color.White);
			fillPen = new System.Drawing.Pen(Color.Red);
			m_Shadow = 0;
			m_ShadowColor = Color.Black;
			textFormat = new System.Drawing.StringFormat();
			textFormat.Alignment = StringAlignment.Near;
			textFormat.LineAlignment = StringAlignment.Near;
			ChildLabels = new DicomLabelCollection();
		}

		public WelroVo.Enums.AutoSizeMode AutoSizeMode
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

		public WelroVo.Enums.RotationCentre RotationCentre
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

		public WelroVo.Enums.RotationMode RotationMode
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
				// Only strict subclasses are accepted: typeof(DicomLabel) itself fails
				// IsSubclassOf and is silently ignored. A null value reaches IsSubclassOf and
				// throws NullReferenceException.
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
				// The field is not assigned here; the binder's UpdateChildLabels, run through
				// ApplyUpdate, is what applies the new collection.
				ChildLabelsBinder binder = new ChildLabelsBinder();
				binder.Owner = this;
				binder.Labels = value;
				ApplyUpdate(new Action(binder.UpdateChildLabels));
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
				AlignmentSetter setter = new AlignmentSetter();
				setter.Owner = this;
				setter.alignment = value;
				ApplyUpdate(new Action(setter.ApplyAlignment));
			}
		}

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

		public bool IncludeInPresentationState
		{
			get
			{
				return m_IncludeInPresentationState;
			}
			set
			{
				if (m_IncludeInPresentationState == value)
				{
					return;
				}
				m_IncludeInPresentationState = value;
			}
		}

		public System.Drawing.Image Image
		{
			get
			{
				return m_Image;
			}
			set
			{
				ImageSetter setter = new ImageSetter();
				setter.Owner = this;
				setter.image = value;
				// The comparison is by reference, so assigning the same Image instance again
				// returns without an update.
				if (m_Image == setter.image)
				{
					return;
				}
				ApplyUpdate(new Action(setter.ApplyImage));
			}
		}

		public static List<System.Drawing.Font> Fonts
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

		public List<int> FrameList
		{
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
				FontIndexSetter setter = new FontIndexSetter();
				setter.Owner = this;
				setter.fontIndex = value;
				if (m_FontIndex == setter.fontIndex)
				{
					return;
				}
				ApplyUpdate(new Action(setter.ApplyFontIndex));
			}
		}

		public bool isShutter
		{
			get
			{
				return m_shutter;
			}
			set
			{
				ShutterSetter setter = new ShutterSetter();
				setter.Owner = this;
				setter.shutter = value;
				if (setter.shutter == m_shutter)
				{
					return;
				}
				ApplyUpdate(new Action(setter.ApplyShutter));
			}
		}

		public bool isInterpolated
		{
			get
			{
				return m_interpolated;
			}
			set
			{
				InterpolatedSetter setter = new InterpolatedSetter();
				setter.Owner = this;
				setter.interpolated = value;
				if (setter.interpolated == m_interpolated)
				{
					return;
				}
				ApplyUpdate(new Action(setter.ApplyInterpolated));
			}
		}

		public Plane3D Plane
		{
			get
			{
				// The plane is held as object, and null falls back to default(Plane3D). The setter
				// is private, so only this class, for example Create3DLabel, can set it.
				return (Plane3D)(plane ?? default(Plane3D));
			}
			private set
			{
				plane = value;
			}
		}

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

		public RectangleF BoundingBox
		{
			get
			{
				// The bounding box is not cached: every read recomputes it from the current Area
				// and Points.
				return GetBoundingBox(Area, Points);
			}
		}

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

		public DicomImage RefImage
		{
			get
			{
				return refImage;
			}
			set
			{
				PositionBinder binder = new PositionBinder();
				binder.Owner = this;
				binder.image = value;
				ApplyUpdate(new Action(binder.UpdatePositionHandler));
			}
		}

		internal void OnTextChanged(string text)
		{
		}

		private void OnChildLabelChanged(object sender, DicomLabel label)
		{
			// Any change reported by a child label triggers an Update of this label.
			Update();
		}

		public static DicomLabel Create3DLabel(RectangleF Area, Plane3D Plane)
		{
			// m_ScaleMode and m_Area are written directly rather than through their properties, so
			// no setter logic runs for them. Every other setting keeps the constructor's defaults.
			return new DicomLabel
			{
				m_ScaleMode = Enums.ScaleMode.Image3D,
				m_Area = Area,
				Plane = Plane
			};
		}

		public virtual DicomLabel Clone()
		{
			// Clone always performs a deep clone with true passed to DeepClone. It is virtual, so
			// a subclass can replace this behaviour.
			return DeepClone(true);
		}
	}
}
