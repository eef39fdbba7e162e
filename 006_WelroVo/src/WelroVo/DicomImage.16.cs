/*
 * Builds the short orientation labels drawn at an image's edges and answers the "FRAME" and "ZOOM"
 * queries. An edge name picks a screen direction, which the display transform then moves. If the
 * image can map screen points into world space, the label comes from the world-space direction of
 * that screen vector. Otherwise it comes from the dataset's patient orientation values, swapped to
 * their opposites when the displayed axis points the other way.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Media.Media3D;
using WelroVo.Enums;

namespace WelroVo
{
    /// <summary>
    /// Class <c>DicomImage</c> contains properties and methods for drawing, converting, and orienting DICOM images.
    /// </summary>
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Returns orientation information using a custom format string.
        /// </summary>
        /// <param name="format">"LEFT", "RIGHT", "TOP" or "BOTTOM" for the orientation of an image edge,
        /// "FRAME" for the current frame or "ZOOM" for the zoom factor.</param>
        /// <returns>Orientation text based on passed format string.</returns>
        public string OrientationText(string format) => FormatOrientation(format, ScaleMode.doLabelScaleImage, new Matrix(), new Size(1, 1));

        /// <summary>
        /// Returns an empty string for any format it does not recognise, or when neither world
        /// mapping nor patient orientation is available.
        /// </summary>
        internal string FormatOrientation(string format, ScaleMode scaleMode, Matrix transform, Size displaySize)
        {
            // Upper-casing makes the format match regardless of case, so "left" and "Left" both
            // work.
            format = format.ToUpper();
            switch (format)
            {
                case "FRAME":
                    return Frame.ToString();
                case "ZOOM":
                    return InvariantFormatting.ToInvariantString(DicomGlobal.Zoom(transform), "");
            }

            // The registry angle is given in degrees, with a default of 1. With the default, the
            // threshold is tan(1°) ≈ 0.0175, so a world component smaller than that leaves out its
            // letter.
            double threshold = Math.Tan(DicomGlobal.GetRegWord("AngleThreshold", 1) * Math.PI / 180.0);
            Matrix direction;
            // Each matrix maps the screen vector (1,0) to the edge's direction. LEFT gives (-1,0),
            // RIGHT gives (1,0), BOTTOM gives (0,1) and TOP gives (0,-1), since screen y grows
            // downward.
            switch (format)
            {
                case "LEFT":
                    direction = new Matrix(-1f, 0f, 0f, 1f, 0f, 0f);
                    break;
                case "BOTTOM":
                    direction = new Matrix(0f, 1f, -1f, 0f, 0f, 0f);
                    break;
                case "RIGHT":
                    direction = new Matrix(1f, 0f, 0f, 1f, 0f, 0f);
                    break;
                case "TOP":
                    direction = new Matrix(0f, -1f, 1f, 0f, 0f, 0f);
                    break;
                default:
                    return "";
            }

            // Append applies the edge direction first and the display transform after it. That way
            // the label follows a rotated or flipped view.
            if (scaleMode == ScaleMode.doLabelScaleImage)
                direction.Multiply(transform, MatrixOrder.Append);

            // This first call only checks whether a world mapping exists; its result is
            // overwritten straight away.
            Point3D? world = ScreenToWorld(new PointF(1f, 1f), displaySize);
            if (world.HasValue)
            {
                // The world-space direction is the image of the transformed unit vector minus the
                // image of the screen origin, so any translation in the mapping cancels out.
                world = ScreenToWorld(MatrixExtensions.TransformVector(direction, new PointF(1f, 0f)), displaySize);
                Point3D end = world.Value;
                world = ScreenToWorld(PointF.Empty, displaySize);
                Vector3D vector = end - world.Value;
                vector.Normalize();

                OrientationEntry[] entries = new OrientationEntry[3];
                entries[0] = new OrientationEntry(vector.X, 0);
                entries[1] = new OrientationEntry(vector.Y, 1);
                entries[2] = new OrientationEntry(vector.Z, 2);
                // Sorting decides the order in which the axis letters are joined. The order comes
                // from OrientationEntry's comparison.
                Array.Sort<OrientationEntry>(entries);

                string result = "";
                for (int i = 0; i < 3; i++)
                {
                    // Only components clearly off zero add a letter, so an oblique direction can
                    // yield two or three letters and an aligned one yields one.
                    if (Math.Abs(entries[i].Distance) > threshold)
                        result += entries[i].Direction;
                }

                return result;
            }

            DicomAttribute orientation = DataSet.GetAttributeByKeyword(Keyword.PatientOrientation);
            if (!orientation.ExistsWithValue)
                return "";

            // Without world mapping, the inverse transform is applied instead, taking the screen
            // direction back into the image's own pixel axes.
            direction.Multiply(MatrixExtensions.InvertMatrix(transform), MatrixOrder.Append);
            SizeF axis = MatrixExtensions.TransformSize(direction, new SizeF(1f, 0f));

            int valueIndex;
            int flip;
            // The dominant component picks which patient orientation value to read. For example,
            // axis (-0.5, 0.2) gives value index 1 with flip 1.
            if (Math.Abs(axis.Width) > Math.Abs(axis.Height))
            {
                valueIndex = 1;
                flip = axis.Width < 0f ? 1 : 0;
            }
            else
            {
                valueIndex = 2;
                flip = axis.Height < 0f ? 1 : 0;
            }

            string value = orientation.GetValueAt(valueIndex);
            string text = "";
            // Codes the switch does not list add nothing to the text.
            foreach (string code in SplitValues(value))
            {
                switch (code)
                {
                    case "R":
                        // XOR with flip swaps each even/odd pair of table entries. When the axis
                        // is reversed, "R" therefore reads entry 1 instead of entry 0.
                        text += DicomGlobal.DirectionStrings[0 ^ flip];
                        break;
                    case "L":
                        text += DicomGlobal.DirectionStrings[1 ^ flip];
                        break;
                    case "A":
                        text += DicomGlobal.DirectionStrings[2 ^ flip];
                        break;
                    case "P":
                        text += DicomGlobal.DirectionStrings[3 ^ flip];
                        break;
                    case "F":
                        text += DicomGlobal.DirectionStrings[4 ^ flip];
                        break;
                    case "H":
                        text += DicomGlobal.DirectionStrings[5 ^ flip];
                        break;
                    case "LE":
                        // The two-letter codes use the quadruped table, reversed with the same XOR
                        // pairing.
                        text += DicomGlobal.QuadrupedDirectionStrings[0 ^ flip];
                        break;
                    case "RT":
                        text += DicomGlobal.QuadrupedDirectionStrings[1 ^ flip];
                        break;
                    case "PR":
                        text += DicomGlobal.QuadrupedDirectionStrings[2 ^ flip];
                        break;
                    case "DI":
                        text += DicomGlobal.QuadrupedDirectionStrings[3 ^ flip];
                        break;
                    case "PA":
                        text += DicomGlobal.QuadrupedDirectionStrings[4 ^ flip];
                        break;
                    case "PL":
                        text += DicomGlobal.QuadrupedDirectionStrings[5 ^ flip];
                        break;
                    case "CR":
                        text += DicomGlobal.QuadrupedDirectionStrings[6 ^ flip];
                        break;
                    case "CD":
                        text += DicomGlobal.QuadrupedDirectionStrings[7 ^ flip];
                        break;
                    case "DD":
                        text += DicomGlobal.QuadrupedDirectionStrings[8 ^ flip];
                        break;
                    case "VV":
                        text += DicomGlobal.QuadrupedDirectionStrings[9 ^ flip];
                        break;
                    case "RR":
                        text += DicomGlobal.QuadrupedDirectionStrings[10 ^ flip];
                        break;
                    case "MM":
                        text += DicomGlobal.QuadrupedDirectionStrings[12 ^ flip];
                        break;
                    case "LL":
                        text += DicomGlobal.QuadrupedDirectionStrings[13 ^ flip];
                        break;
                }
            }

            return text;
        }
    }
}
