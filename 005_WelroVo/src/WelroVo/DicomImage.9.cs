/*
 * Builds the text for an image overlay annotation: the frame number, the zoom, or an orientation
 * label for one edge of the display. Each edge label starts from a direction vector, which may be
 * combined with the display transform. When screen points map into 3D world space, the label is
 * made from the world components above an angle threshold. Otherwise it is translated from the
 * dataset's patient orientation values, and each token is swapped to its opposite when the edge
 * runs against that axis.
 */
using System;

using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Media.Media3D;

using WelroVo;
using WelroVo.Enums;




namespace WelroVo
{
	public partial class DicomImage : IDisposable
	{

		internal string GetAnnotation(string text, ScaleMode scaleMode, Matrix transform, Size size)
		{
			Matrix mtx;
			// Matching ignores case because the name is upper-cased before the switch.
			switch (text = text.ToUpper())
			{
				case "FRAME": return Frame.ToString();
				case "ZOOM":
					{
						float f = DicomGlobal.Zoom(transform);
						return f.ToString();
					}
				case "LEFT":
					// Each edge matrix turns the screen vector (1,0) toward that edge: LEFT
					// negates x, RIGHT keeps it, and TOP and BOTTOM rotate it onto the vertical
					// axis.
					mtx = new Matrix(-1.0f, 0f, 0f, 1f, 0f, 0f);
					break;
				case "BOTTOM":
					mtx = new Matrix(0f, 1f, -1f, 0f, 0f, 0f);
					break;
				case "RIGHT":
					mtx = new Matrix(1f, 0f, 0f, 1f, 0f, 0f);
					break;
				case "TOP":
					mtx = new Matrix(0f, -1f, 1f, 0f, 0f, 0f);
					break;
				default: return "";
			}

			// The setting is in degrees and defaults to 1; its tangent, about 0.0175 for 1 degree,
			// is the smallest component kept in the label.
			double max = Math.Tan(DicomGlobal.GetRegWord("AngleThreshold", 1) * Math.PI / 180.0);

			if (scaleMode == ScaleMode.doLabelScaleImage)
			{
				// Only in this mode does the display transform turn the edge direction, so the
				// labels follow rotation and flipping of the image.
				mtx.Multiply(transform, MatrixOrder.Append);
			}

			if (ScreenToWorld(new PointF(1f, 1f), size).HasValue)
			{
				// The direction is the world-space difference between the transformed unit vector
				// and the origin, normalised so its components can be compared with the tangent
				// threshold.
				Vector3D v = ScreenToWorld(MatrixExtensions.TransformVector(mtx, new PointF(1f, 0f)), size).Value -
							 ScreenToWorld(PointF.Empty, size).Value;
				v.Normalize();
				AxisWeight[] s = new AxisWeight[] { new AxisWeight(v.X, 0), new AxisWeight(v.Y, 1), new AxisWeight(v.Z, 2) };
				Array.Sort<AxisWeight>(s);
				string o = "";
				for (int i = 0; i < s.Length; i++)
				{
					if (Math.Abs(s[i].Weight) > max)
					{
						o += s[i].Direction;
					}
				}
				return o;
			}

			DicomAttribute ptOrient = DataSet.GetAttribute(Keyword.PatientOrientation);
			if (ptOrient.ExistsWithValue)
			{

				// The inverse transform maps the edge back to image axes, which decides which
				// patient orientation value applies.
				mtx.Multiply(MatrixExtensions.GetInverse(transform), MatrixOrder.Append);
				SizeF sf = MatrixExtensions.TransformSize(mtx, new SizeF(1f, 0f));
				int index;
				int w;
				// The larger component picks the value; w becomes 1 when that component is
				// negative.
				if (Math.Abs(sf.Width) > Math.Abs(sf.Height))
				{
					index = 1;
					w = sf.Width < 0 ? 1 : 0;
				}
				else
				{
					index = 2;
					w = sf.Height < 0 ? 1 : 0;
				}

				string v = ptOrient.GetValueAt(index);
				string o = "";

				foreach (string d in ParseTokens(v))
				{
					switch (d)
					{
						// XOR with w swaps each even/odd pair of table entries, so with w = 1 a
						// token gives its opposite, e.g. "L" reads DirectionStrings[0] instead of
						// [1].
						case "LE": o += DicomGlobal.QuadrupedDirectionStrings[0 ^ w]; continue;
						case "RT": o += DicomGlobal.QuadrupedDirectionStrings[1 ^ w]; continue;
						case "PR": o += DicomGlobal.QuadrupedDirectionStrings[2 ^ w]; continue;
						case "DI": o += DicomGlobal.QuadrupedDirectionStrings[3 ^ w]; continue;
						case "PA": o += DicomGlobal.QuadrupedDirectionStrings[4 ^ w]; continue;
						case "PL": o += DicomGlobal.QuadrupedDirectionStrings[5 ^ w]; continue;
						case "CR": o += DicomGlobal.QuadrupedDirectionStrings[6 ^ w]; continue;
						case "CD": o += DicomGlobal.QuadrupedDirectionStrings[7 ^ w]; continue;
						case "DD": o += DicomGlobal.QuadrupedDirectionStrings[8 ^ w]; continue;
						case "VV": o += DicomGlobal.QuadrupedDirectionStrings[9 ^ w]; continue;
						case "RR": o += DicomGlobal.QuadrupedDirectionStrings[10 ^ w]; continue;
						case "MM": o += DicomGlobal.QuadrupedDirectionStrings[12 ^ w]; continue;
						case "LL": o += DicomGlobal.QuadrupedDirectionStrings[13 ^ w]; continue;
						case "R": o += DicomGlobal.DirectionStrings[0 ^ w]; continue;
						case "L": o += DicomGlobal.DirectionStrings[1 ^ w]; continue;
						case "A": o += DicomGlobal.DirectionStrings[2 ^ w]; continue;
						case "P": o += DicomGlobal.DirectionStrings[3 ^ w]; continue;
                        case "F":
                            o += DicomGlobal.DirectionStrings[4 ^ w];
                            continue;
                        case "H": o += DicomGlobal.DirectionStrings[5 ^ w]; continue;
						default:
                            continue;
					}
				
				}


				return o;
			}
			// Without a world mapping or an orientation value, the label is empty.
			return "";
		}
	}
}
