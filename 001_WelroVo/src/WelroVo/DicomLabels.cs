/*
 * Part of DicomLabel that clips line segments to a rectangle, maps direction indices 0–7 to unit
 * step signs, and exposes the label's appearance settings. ClipLine calls ComputeEdges to classify
 * each endpoint against the bounds, then moves outside endpoints onto an edge until the segment is
 * accepted or rejected. Each property setter stores a new value and calls Update only when it
 * differs from the stored one, so assigning an unchanged value triggers no refresh.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;
using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomLabel
	{
		/// <summary>
		/// True for either of the two cell-scaling modes, doLabelScaleCell or doLabelScaleCell1000.
		/// </summary>
		private bool IsScaleCellMode()
		{
			return ScaleMode == ScaleMode.doLabelScaleCell || ScaleMode == ScaleMode.doLabelScaleCell1000;
		}

		/// <summary>
		/// Clips the segment against bounds by repeatedly replacing an outside endpoint with its
		/// intersection on one edge. Example with bounds (0,0,100,100), start (50,50) and end
		/// (150,50): end gets Bottom, y stays 50 and x becomes 100, so the result is (50,50) to
		/// (100,50). A rejected segment returns two copies of the first point.
		/// </summary>
		private Point[] ClipLine(PointF start, PointF end, RectangleF bounds)
		{
			float x0 = start.X;
			float y0 = start.Y;
			float x1 = end.X;
			float y1 = end.Y;
			EdgeFlags code0 = 0;
			EdgeFlags code1 = 0;
			EdgeFlags codeOut = 0;
			float x = 0f;
			float y = 0f;
			bool accept = false;
			bool done = false;
			this.ComputeEdges(x0, y0, ref code0, bounds);
			this.ComputeEdges(x1, y1, ref code1, bounds);

			while (!done)
			{
				// Both outcodes empty means both endpoints lie inside, so the current segment is
				// kept.
				if (code0 == 0 && code1 == 0)
				{
					accept = true;
					done = true;
				}
				else if ((code0 & code1) != 0)
				{
					done = true;
				}
				else
				{
					// Clips whichever endpoint is outside, taking the start first when both are.
					codeOut = (code0 != 0) ? code0 : code1;

					// Only one flag is handled per pass, checked in this order; any remaining flag
					// is picked up on a later pass after the outcode is recomputed.
					if ((codeOut & EdgeFlags.Right) != 0)
					{
						x = x0 + (x1 - x0) * (bounds.Bottom - y0) / (y1 - y0);
						y = bounds.Bottom;
					}
					else if ((codeOut & EdgeFlags.Left2) != 0)
					{
						x = x0 + (x1 - x0) * (bounds.Top - y0) / (y1 - y0);
						y = bounds.Top;
					}
					else if ((codeOut & EdgeFlags.Bottom) != 0)
					{
						y = y0 + (y1 - y0) * (bounds.Right - x0) / (x1 - x0);
						x = bounds.Right;
					}
					else if ((codeOut & EdgeFlags.Top2) != 0)
					{
						y = y0 + (y1 - y0) * (bounds.Left - x0) / (x1 - x0);
						x = bounds.Left;
					}

					// Comparing codeOut with code0 tells which endpoint was chosen above, so the
					// matching point and outcode are replaced.
					if (codeOut == code0)
					{
						// The clipped point keeps its exact position while its outcode is
						// recomputed.
						x0 = x;
						y0 = y;
						this.ComputeEdges(x0, y0, ref code0, bounds);
					}
					else
					{
						x1 = x;
						y1 = y;
						this.ComputeEdges(x1, y1, ref code1, bounds);
					}
				}
			}

			// Float coordinates are truncated toward zero by the int casts.
			Point[] result = new Point[2];
			result[0] = new Point((int)x0, (int)y0);
			if (accept)
			{
				result[1] = new Point((int)x1, (int)y1);
			}
			else
			{
				result[1] = result[0];
			}
			return result;
		}

		/// <summary>
		/// Sets Right when y is past bounds.Bottom and Left2 when it is above bounds.Top, then ORs
		/// Bottom or Top2 for x past the right or left edge; a point on an edge counts as inside.
		/// </summary>
		private void ComputeEdges(float x, float y, ref EdgeFlags code, RectangleF bounds)
		{
			code = 0;
			if (y > bounds.Bottom)
			{
				code = EdgeFlags.Right;
			}
			else if (y < bounds.Top)
			{
				code = EdgeFlags.Left2;
			}

			if (x > bounds.Right)
			{
				code |= EdgeFlags.Bottom;
			}
			else if (x < bounds.Left)
			{
				code |= EdgeFlags.Top2;
			}
		}

		/// <summary>
		/// Direction 0 starts at (-1,-1) and the indices run through the eight neighbours: 1 is
		/// (0,-1), 3 is (1,0), 5 is (0,1), 7 is (-1,0). Any value outside 0–7 leaves both at zero.
		/// </summary>
		private void GetDirectionSigns(int direction, out int dx, out int dy)
		{
			dx = (dy = 0);
			switch (direction)
			{
			case 0:
				dx = -1;
				dy = -1;
				return;
			case 1:
				dx = 0;
				dy = -1;
				return;
			case 2:
				dx = 1;
				dy = -1;
				return;
			case 3:
				dx = 1;
				dy = 0;
				return;
			case 4:
				// Case 4 falls out of the switch to the assignment after it, giving (1,1).
				break;
			case 5:
				dx = 0;
				dy = 1;
				return;
			case 6:
				dx = -1;
				dy = 1;
				return;
			case 7:
				dx = -1;
				dy = 0;
				return;
			default:
				return;
			}
			dx = 1;
			dy = 1;
		}

		public short Shadow
		{
			get
			{
				return this.m_Shadow;
			}
			set
			{
				if (this.m_Shadow != value)
				{
					this.m_Shadow = value;
					this.Update();
				}
			}
		}

		public Color ShadowColor
		{
			get
			{
				return this.m_ShadowColor;
			}
			set
			{
				if (this.m_ShadowColor != value)
				{
					this.m_ShadowColor = value;
					this.Update();
				}
			}
		}

		public StringFormat StringFormat
		{
			get
			{
				return this.nearStringFormat;
			}
			set
			{
				if (this.nearStringFormat != value)
				{
					this.nearStringFormat = value;
					this.Update();
				}
			}
		}

		public ScaleMode AnchorScaleMode
		{
			get
			{
				return this.m_AnchorSCaleMode;
			}
			set
			{
				if (this.m_AnchorSCaleMode != value)
				{
					this.m_AnchorSCaleMode = value;
					this.Update();
				}
			}
		}

		public float Angle
		{
			get
			{
				return this.m_Angle;
			}
			set
			{
				if (this.m_Angle != value)
				{
					this.m_Angle = value;
					this.Update();
				}
			}
		}

		public bool AutoSize
		{
			get
			{
				return this.m_AutoSize;
			}
			set
			{
				if (this.m_AutoSize != value)
				{
					this.m_AutoSize = value;
					this.Update();
				}
			}
		}

		public LabelType LabelType
		{
			get
			{
				return this.m_LabelType;
			}
			set
			{
				if (this.m_LabelType != value)
				{
					this.m_LabelType = value;
					this.Update();
				}
			}
		}

		public ScaleMode ScaleMode
		{
			get
			{
				return this.m_ScaleMode;
			}
			set
			{
				if (this.m_ScaleMode != value)
				{
					this.m_ScaleMode = value;
					this.Update();
				}
			}
		}

		public int Margin
		{
			get
			{
				return this.m_Margin;
			}
			set
			{
				if (this.m_Margin != value)
				{
					this.m_Margin = value;
					this.Update();
				}
			}
		}

		public bool RotateTextWithImage
		{
			get
			{
				return this.m_RotateTextWithImage;
			}
			set
			{
				if (this.m_RotateTextWithImage != value)
				{
					this.m_RotateTextWithImage = value;
					this.Update();
				}
			}
		}

		public bool ScaleFontSize
		{
			get
			{
				return this.m_ScaleFontSize;
			}
			set
			{
				if (this.m_ScaleFontSize != value)
				{
					this.m_ScaleFontSize = value;
					this.Update();
				}
			}
		}

		public bool ShowAnchor
		{
			get
			{
				return this.m_ShowAnchor;
			}
			set
			{
				if (this.m_ShowAnchor != value)
				{
					this.m_ShowAnchor = value;
					this.Update();
				}
			}
		}

		public bool ShowTextBox
		{
			get
			{
				return this.m_ShowTextBox;
			}
			set
			{
				if (this.m_ShowTextBox != value)
				{
					this.m_ShowTextBox = value;
					this.Update();
				}
			}
		}

		public string Text
		{
			get
			{
				return this.m_Text;
			}
			set
			{
				if (this.m_Text != value)
				{
					this.m_Text = value;
					this.Update();
				}
			}
		}

		internal string NonNullText
		{
			get
			{
				// Gives callers an empty string instead of null when Text is unset.
				return this.Text ?? "";
			}
		}

		public bool Visible
		{
			get
			{
				return this.m_Visible;
			}
			set
			{
				if (this.m_Visible != value)
				{
					this.m_Visible = value;
					this.Update();
				}
			}
		}

		public Font Font
		{
			get
			{
				return this.m_Font;
			}
			set
			{
				// The casts to object make this a reference comparison, so a different Font
				// instance with equal settings still counts as a change and calls Update.
				if ((object)this.m_Font != (object)value)
				{
					this.m_Font = value;
					this.Update();
				}
			}
		}

		public Brush Brush
		{
			get
			{
				return this.textFill;
			}
			set
			{
				// Compared by reference as with Font, so assigning another Brush instance always
				// calls Update.
				if ((object)this.textFill != (object)value)
				{
					this.textFill = value;
					this.Update();
				}
			}
		}
	}
}
