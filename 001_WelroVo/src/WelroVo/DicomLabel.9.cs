/*
 * Exposes the label's pens, brush, geometry, selection mode and parent image as properties, and
 * most setters call Update() only when the value actually changes. Geometry setters call
 * ApplyArea(UpdateArea) once before and once after storing the new value, so ApplyArea sees both
 * the old and the new geometry. RefImage moves the PositionChanged subscription from the old image
 * to the new one, so the label updates whenever its image reports a position change. The nested
 * helpers measure a label's transformed bounds and draw a label with a shared graphics context.
 */
using System;
using WelroVo;
using WelroVo.Delegates;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using WelroVo.Enums;
using WelroVo.Utility;
using System.Windows.Media.Media3D;
using System.Drawing.Drawing2D;

namespace WelroVo
{
	/// <summary>
	/// A Dicom light weighted object that is visualized on DicomImages
	/// </summary>
	public partial class DicomLabel 
	{
		internal class SortKey
		{
			public float SortX;
			public float SortY;
			public int Order;

			public SortKey()
			{
				SortX = 0f;
				SortY = 0f;
				Order = 0;
			}

			private SortKey(float A_0, float A_1, int A_2) { SortX = A_0; SortY = A_1; Order = A_2; }

			/// <summary>
			/// Orders keys by SortX, then by SortY, and ignores Order. Equal keys return 1, so the
			/// result is never 0: (1,5) against (1,7) gives -1, while (2,0) against (1,9) gives 1.
			/// </summary>
			private static int Compare(SortKey A_0, SortKey A_1)
			{
				if (A_0.SortX < A_1.SortX)
					return -1;
				if (A_0.SortX == A_1.SortX && A_0.SortY < A_1.SortY)
					return -1;
				return 1;
			}
		}

		public Brush TextBrush
		{
			get { return fillBrush; }
			set
			{
				if (fillBrush == value)
				{
					// Same brush, no changes
				}
				else
				{
					fillBrush = value;
					Update();
				}
			}
		}

		public Pen Pen
		{
			get
			{
				return borderPen;

			}
			set
			{
				if (borderPen == value)
				{
					//				Same pen, no changes

				}
				else if (value != null)
				{
					borderPen = value;
					Update();
				}
				else
				{
					// A null pen is stored as Pens.Transparent, so any value assigned through this
					// setter leaves borderPen non-null.
					borderPen = Pens.Transparent;
					Update();
				}
			}
		}

		public Pen SelectPen
		{
			get { return selectionPen; }
			set
			{
				if (selectionPen == value)
				{
					// Same pen, no changes
				}
				else
				{
					selectionPen = value;
					Update();
				}
			}
		}

		public RectangleF Area
		{
			get { return m_Area; }
			set
			{

				// RectangleF compares by value, so assigning an equal rectangle skips both
				// ApplyArea calls.
				if (m_Area != value)
				{
					ApplyArea(UpdateArea);
					m_Area = value;
					ApplyArea(UpdateArea);
				}
			}
		}

		public PointF[] Points
		{
			get { return m_Points; }
			set
			{
				// Arrays compare by reference. Reassigning the same array after editing its
				// elements in place does not trigger ApplyArea.
				if (m_Points != value)
				{
					ApplyArea(UpdateArea);
					m_Points = value;
					ApplyArea(UpdateArea);
				}
			}
		}

		public List<Point3D> Points3D
		{
			get { return m_Points3D; }
			set
			{
				// Unlike the other geometry setters, this one calls neither ApplyArea nor Update.
				m_Points3D = value;
			}
		}

		public PointF Anchor
		{
			get { return m_Anchor; }
			set
			{
				if (m_Anchor != value)
				{
					m_Anchor = value;
					Update();
				}
			}
		}

		public SelectMode SelectMode
		{
			get { return m_SelectMode; }
			set
			{
				if (m_SelectMode != value)
				{
					ApplyArea(UpdateArea);

					m_SelectMode = value;

					ApplyArea(UpdateArea);
				}
			}
		}

		#region Area Handles

		public float Left
		{
			get { return m_Area.Left; }
			set
			{
				if (m_Area.Left != value)
				{
					ApplyArea(UpdateArea);

					// Only X changes and Width is kept, so the right edge moves by the same amount
					// as the left edge.
					m_Area.X = value;

					ApplyArea(UpdateArea);
				}
			}
		}

		public float Top
		{
			get { return m_Area.Top; }
			set
			{
				if (m_Area.Top != value)
				{
					ApplyArea(UpdateArea);

					m_Area.Y = value;

					ApplyArea(UpdateArea);
				}
			}
		}

		public float Width
		{
			get { return m_Area.Width; }
			set
			{
				if (m_Area.Width != value)
				{
					ApplyArea(UpdateArea);

					m_Area.Width = value;

					ApplyArea(UpdateArea);
				}
			}
		}

		public float Height
		{
			get { return m_Area.Height; }
			set
			{
				if (m_Area.Height != value)
				{
					ApplyArea(UpdateArea);

					m_Area.Height = value;

					ApplyArea(UpdateArea);
				}
			}
		}


		#endregion

		public bool Reversible
		{
			get { return m_reversible; }
			set
			{
				if (m_reversible != value)
				{
					m_reversible = value;
					Update();

				}
			}
		}

		public DicomImage RefImage
		{
			get { return this.parentImage; }
			set
			{
				// Detaching first keeps the previous image from calling back into this label. If
				// the same image is assigned again, the handler is removed and then re-added, so
				// it stays attached once.
				if (this.parentImage != null)
				{
					this.parentImage.PositionChanged -= new PositionChangedHandler(this.OnPositionChanged);
				}

				this.parentImage = value;
				if (this.parentImage != null) this.parentImage.PositionChanged += new PositionChangedHandler(this.OnPositionChanged);
				Update();
			}
		}

		private void OnPositionChanged(object A_0, DicomImage A_1)
		{
			Update();
		}

		private sealed class BoundsCalculation
		{
			public Rectangle Bounds;

			internal RectangleF MeasureArea(DicomLabel label, Matrix[] matrices)
			{
				// The matrix is picked by ScaleMode as an index. Rectangle.Ceiling rounds X, Y,
				// Width and Height up, and Inflate adds one pixel on each side. For example,
				// (10.2, 5.5, 3.1, 2) becomes (11, 6, 4, 2), then (10, 5, 6, 4).
				RectangleF area = MatrixExtensions.TransformRectangleFInternal(matrices[(int)label.ScaleMode], label.UpdateArea, false);
				Rectangle pixels = Rectangle.Ceiling(area);
				pixels.Inflate(1, 1);
				// Rectangle.Empty marks that nothing has been measured yet. After that, each call
				// grows Bounds to cover every label measured so far.
				Bounds = Bounds == Rectangle.Empty ? pixels : Rectangle.Union(Bounds, pixels);
				return area;
			}
		}

		private sealed class DrawingContext
		{
			public Graphics graphics;
			public Rectangle clipBounds;
			public DicomImage image;

			internal RectangleF Draw(DicomLabel label, Matrix[] matrices)
			{
				return label.DrawLabel(graphics, matrices, clipBounds, image, true);
			}
		}

		/// <summary>
		/// The values are distinct bits, so edges combine bitwise: Top2 | Left2 is 5.
		/// </summary>
		[Flags]
		private enum EdgeFlags
		{
			Top2 = 1,
			Bottom = 2,
			Left2 = 4,
			Right = 8
		}
	}
}
