/*
 * Builds the text for an image annotation label: the frame number, the zoom factor, or the patient
 * direction letters for the LEFT, RIGHT, TOP or BOTTOM edge. When a screen point maps into world
 * space, a unit step toward the edge is traced into 3D and reduced to the letters of its
 * significant axes. Otherwise the letters come from the PatientOrientation attribute, with paired
 * directions swapped for edges that face the opposite way.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Media.Media3D;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Returns an empty string for any unrecognised label, and for edge labels when there is
        /// neither a world mapping nor a PatientOrientation value.
        /// </summary>
        internal string GetAnnotationText(string label, ScaleMode scaleMode, Matrix matrix, Size displaySize)
        {
            // Uppercasing makes the label match case-insensitive, so "left" reaches the LEFT case.
            label = label.ToUpper();
            if (label == "FRAME")
                return Frame.ToString();
            if (label == "ZOOM")
                return DicomGlobal.Zoom(matrix).ToString();

            // Axis components at or below tan(AngleThreshold degrees) are ignored; with the
            // default of 1 degree that is about 0.0175.
            double threshold = Math.Tan(DicomGlobal.GetRegWord("AngleThreshold", 1) * Math.PI / 180d);

            Matrix orientation;
            // Each edge gets its own matrix; only the fallback path below uses it, transforming
            // the unit x vector to get the edge direction.
            switch (label)
            {
                case "LEFT":
                    orientation = new Matrix(-1f, 0f, 0f, 1f, 0f, 0f);
                    break;
                case "BOTTOM":
                    orientation = new Matrix(0f, 1f, -1f, 0f, 0f, 0f);
                    break;
                case "RIGHT":
                    orientation = new Matrix(1f, 0f, 0f, 1f, 0f, 0f);
                    break;
                case "TOP":
                    orientation = new Matrix(0f, -1f, 1f, 0f, 0f, 0f);
                    break;
                default:
                    return "";
            }

            // A null result means the screen point has no world position, so the direction is read
            // from the PatientOrientation codes instead.
            Point3D? origin = ScreenToWorld(new PointF(1f, 1f), matrix, displaySize);
            if (!origin.HasValue)
            {
                DicomAttribute patientOrientation = DataSet.LookupAttribute(Keyword.PatientOrientation);
                if (!patientOrientation.ExistsWithValue)
                    return "";

                SizeF direction = MatrixExtensions.TransformSize(orientation, new SizeF(1f, 0f));
                int valueIndex;
                int flip;
                // The dominant component picks the PatientOrientation value (1 if width dominates,
                // 2 otherwise), and a negative dominant component sets flip to 1.
                if (Math.Abs(direction.Width) > Math.Abs(direction.Height))
                {
                    valueIndex = 1;
                    flip = direction.Width < 0f ? 1 : 0;
                }
                else
                {
                    valueIndex = 2;
                    flip = direction.Height < 0f ? 1 : 0;
                }

                string value = patientOrientation.GetValueAt(valueIndex);
                string result = "";
                // XOR with flip swaps each code with its pair partner; with flip 1, R uses the L
                // string (0^1 = 1), A uses P and F uses H; codes not listed here add nothing.
                foreach (string code in SplitByPrefixes(value))
                {
                    switch (code)
                    {
                        case "R":
                            result += DicomGlobal.DirectionStrings[0 ^ flip];
                            break;
                        case "L":
                            result += DicomGlobal.DirectionStrings[1 ^ flip];
                            break;
                        case "A":
                            result += DicomGlobal.DirectionStrings[2 ^ flip];
                            break;
                        case "P":
                            result += DicomGlobal.DirectionStrings[3 ^ flip];
                            break;
                        case "F":
                            result += DicomGlobal.DirectionStrings[4 ^ flip];
                            break;
                        case "H":
                            result += DicomGlobal.DirectionStrings[5 ^ flip];
                            break;
                        // Quadruped codes pair the same way, LE with RT and PR with DI, at indexes
                        // 2k and 2k+1.
                        case "LE":
                            result += DicomGlobal.QuadrupedDirectionStrings[0 ^ flip];
                            break;
                        case "RT":
                            result += DicomGlobal.QuadrupedDirectionStrings[1 ^ flip];
                            break;
                        case "PR":
                            result += DicomGlobal.QuadrupedDirectionStrings[2 ^ flip];
                            break;
                        case "DI":
                            result += DicomGlobal.QuadrupedDirectionStrings[3 ^ flip];
                            break;
                        case "PA":
                            result += DicomGlobal.QuadrupedDirectionStrings[4 ^ flip];
                            break;
                        case "PL":
                            result += DicomGlobal.QuadrupedDirectionStrings[5 ^ flip];
                            break;
                        case "CR":
                            result += DicomGlobal.QuadrupedDirectionStrings[6 ^ flip];
                            break;
                        case "CD":
                            result += DicomGlobal.QuadrupedDirectionStrings[7 ^ flip];
                            break;
                        case "DD":
                            result += DicomGlobal.QuadrupedDirectionStrings[8 ^ flip];
                            break;
                        case "VV":
                            result += DicomGlobal.QuadrupedDirectionStrings[9 ^ flip];
                            break;
                        case "RR":
                            result += DicomGlobal.QuadrupedDirectionStrings[10 ^ flip];
                            break;
                        case "MM":
                            result += DicomGlobal.QuadrupedDirectionStrings[12 ^ flip];
                            break;
                        case "LL":
                            result += DicomGlobal.QuadrupedDirectionStrings[13 ^ flip];
                            break;
                    }
                }
                return result;
            }

            SizeF offset;
            switch (label)
            {
                case "LEFT":
                    offset = new SizeF(-1f, 0f);
                    break;
                case "BOTTOM":
                    offset = new SizeF(0f, 1f);
                    break;
                case "RIGHT":
                    offset = new SizeF(1f, 0f);
                    break;
                case "TOP":
                    offset = new SizeF(0f, -1f);
                    break;
                default:
                    return "";
            }

            // Two screen points one unit apart toward the edge; the difference of their world
            // positions gives the direction vector.
            PointF[] points = new PointF[] { new PointF(1f, 1f), new PointF(1f, 1f) + offset };
            // TransformVectors applies the matrix without its translation, so in label-scale mode
            // the unit offset is first rotated and scaled like the displayed image.
            if (scaleMode == ScaleMode.doLabelScaleImage)
                matrix.TransformVectors(points);

            Point3D end = ScreenToWorld(points[1], matrix, displaySize).Value;
            Vector3D axis = end - ScreenToWorld(points[0], matrix, displaySize).Value;
            // Normalizing puts every component in -1..1 so it can be compared with the threshold
            // tangent.
            axis.Normalize();

            DirectionAxis[] axes = new DirectionAxis[3];
            axes[0] = new DirectionAxis(axis.X, 0);
            axes[1] = new DirectionAxis(axis.Y, 1);
            axes[2] = new DirectionAxis(axis.Z, 2);
            // The sort uses DirectionAxis's own ordering, which sets the order in which the
            // letters are written.
            Array.Sort<DirectionAxis>(axes);

            string text = "";
            for (int i = 0; i < 3; i++)
            {
                // For example, an axis of (0.9, 0.01, -0.44) with the default threshold keeps the
                // X and Z letters and drops Y.
                if (Math.Abs(axes[i].Component) > threshold)
                    text += axes[i].Letter;
            }
            return text;
        }
    }
}
