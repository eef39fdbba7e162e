/*
 * Holds private helpers for DicomLabel in two groups: point mappers that carry coordinates between
 * screen, image, matrix and plane spaces, and setter classes that each capture a value and the
 * owning label, then write that value into one private field when Apply is called. A setter
 * changes nothing until Apply runs, and it writes whatever Value holds at that moment. The mappers
 * read their matrix, image, bounds or context from fields, which must be assigned before a mapping
 * method is called.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo.Enums;
using System.Windows.Media.Media3D;
namespace WelroVo
{
	public partial class DicomLabel
	{
		private sealed partial class LabelState
		{
			/// <summary>
			/// Passes the point, with the context's size, Image3 and Plane2, to the owning label's
			/// ToImagePoint and returns that result unchanged.
			/// </summary>
			internal PointF MapPoint(PointF point)
			{
				return Context.Owner.ToImagePoint(point, Context.size, Image3, Plane2);
			}
		}

		private sealed class MatrixMapper
		{
			/// <summary>
			/// Must be assigned before ApplyMatrix runs; the point goes through this matrix as it
			/// stands.
			/// </summary>
			public Matrix Transform3;

			internal PointF ApplyMatrix(PointF point)
			{
				return MatrixExtensions.TransformPoint(Transform3, point);
			}
		}

		private sealed class Image3DBinding
		{
			public DicomImage3D Image2;
			public BoundsHolder Bounds;

			/// <summary>
			/// Maps a screen point to a 3D world point using the bounds size, then projects it onto
			/// the owner's plane as 2D coordinates. If ScreenToWorld yields no point, reading Value
			/// throws InvalidOperationException.
			/// </summary>
			internal PointF ScreenToPlane(PointF point)
			{
				Plane3D plane = Bounds.Owner.Plane;
				Point3D? world = Image2.ScreenToWorld(point, Bounds.Bounds.Size);
				return plane.To2D(world.Value);
			}

			/// <summary>
			/// Takes the opposite path: lifts the 2D plane point into 3D, then projects it to the
			/// screen using the same bounds size as ScreenToPlane.
			/// </summary>
			internal PointF PlaneToScreen(PointF point)
			{
				Plane3D plane = Bounds.Owner.Plane;
				return Image2.WorldToScreen(plane.To3D(point), Bounds.Bounds.Size);
			}
		}

		/// <summary>
		/// Gives Image3DBinding both the label whose plane is used and the rectangle whose size
		/// defines the screen area.
		/// </summary>
		private sealed class BoundsHolder
		{
			public Rectangle Bounds;
			public DicomLabel Owner;
		}

		private sealed class InverseMatrixMapper
		{
			/// <summary>
			/// Used exactly like Transform3; no inversion happens here, so the matrix stored must
			/// already be the one wanted.
			/// </summary>
			public Matrix Transform2;

			internal PointF ApplyInverseMatrix(PointF point)
			{
				return MatrixExtensions.TransformPoint(Transform2, point);
			}
		}

		/// <summary>
		/// Every setter below follows the same pattern: fill Value and Owner, then call Apply to
		/// copy Value into the owner's field.
		/// </summary>
		private sealed class ShadowSetter
		{
			public short Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.m_Shadow = Value;
			}
		}

		private sealed class ShadowColorSetter
		{
			public Color Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.m_ShadowColor = Value;
			}
		}

		private sealed class StringFormatSetter
		{
			public StringFormat Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.textFormat = Value;
			}
		}

		private sealed class AnchorScaleModeSetter
		{
			public ScaleMode Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.m_AnchorScaleMode = Value;
			}
		}

		private sealed class AngleSetter
		{
			public float Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.m_Angle = Value;
			}
		}

		private sealed class LabelTypeSetter
		{
			public LabelType Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.m_LabelType = Value;
			}
		}

		private sealed class ScaleModeSetter
		{
			public ScaleMode Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.m_ScaleMode = Value;
			}
		}

		private sealed class MarginSetter
		{
			public int Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.m_Margin = Value;
			}
		}

		private sealed class ScaleFontSizeSetter
		{
			public bool Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.m_ScaleFontSize = Value;
			}
		}

		private sealed class ShowAnchorSetter
		{
			public bool Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.m_ShowAnchor = Value;
			}
		}

		private sealed class ShowTextBoxSetter
		{
			public bool Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.m_ShowTextBox = Value;
			}
		}

		private sealed class TextSetter
		{
			public string Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.m_Text = Value;
			}
		}

		private sealed class RulerOptionsSetter
		{
			public RulerOptions Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.m_RulerOptions = Value;
			}
		}

		private sealed class VisibleSetter
		{
			public bool Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.m_Visible = Value;
			}
		}

		private sealed class FontSetter
		{
			public Font Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.m_Font = Value;
			}
		}

		private sealed class BrushSetter
		{
			public Brush Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.fillBrush = Value;
			}
		}

		private sealed class AltBrushSetter
		{
			public Brush Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.textBrush = Value;
			}
		}

		private sealed class PenSetter
		{
			public Pen Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				// An identical reference leaves the field alone. A null Value is stored as
				// Pens.Transparent, so later code gets a pen to draw with, except when borderPen
				// is already null, where the early return keeps it null.
				if (Owner.borderPen == Value)
					return;
				Owner.borderPen = Value != null ? Value : Pens.Transparent;
			}
		}

		private sealed class AltPenSetter
		{
			public Pen Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.fillPen = Value;
			}
		}

		private sealed class AreaSetter
		{
			public RectangleF Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.m_Area = Value;
			}
		}

		private sealed class PointsSetter
		{
			public PointF[] Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				// Only the array reference is stored, so later changes to the caller's array show
				// up in the label.
				Owner.m_Points = Value;
			}
		}

		private sealed class AnchorSetter
		{
			public PointF Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.m_Anchor = Value;
			}
		}

		private sealed class SelectModeSetter
		{
			public SelectMode Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.m_SelectMode = Value;
			}
		}

		private sealed class AreaXSetter
		{
			public float Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				// Changes only X; Y, Width and Height keep their current values.
				Owner.m_Area.X = Value;
			}
		}

		private sealed class AreaYSetter
		{
			public float Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.m_Area.Y = Value;
			}
		}

		private sealed class AreaWidthSetter
		{
			public float Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.m_Area.Width = Value;
			}
		}

		private sealed class AreaHeightSetter
		{
			public float Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.m_Area.Height = Value;
			}
		}

		private sealed class ReversibleSetter
		{
			public bool Value;
			public DicomLabel Owner;

			internal void Apply()
			{
				Owner.m_reversible = Value;
			}
		}

		internal enum ExecutionStep
		{
			/// <summary>
			/// Explicit values 0, 1 and 2; a default ExecutionStep is Start.
			/// </summary>
			Start = 0,
			Middle = 1,
			End = 2,
		}

		/// <summary>
		/// Each value is a distinct power of two so they combine with bitwise OR; for example 1 | 4
		/// = 5 holds FlagAlpha and FlagGamma together.
		/// </summary>
		[Flags]
		private enum EdgeFlags
		{
			FlagAlpha = 1,
			FlagBeta = 2,
			FlagGamma = 4,
			FlagDelta = 8,
		}
	}
}
