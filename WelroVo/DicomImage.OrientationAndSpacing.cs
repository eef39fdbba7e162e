/*
 * Builds the short orientation text shown at an image edge and reports pixel spacing for the
 * current frame. BuildOrientationLabel turns an edge name into a screen-space unit direction, then
 * names it either from a world-space vector obtained through ScreenToWorld or, when that mapping
 * yields nothing, from the PatientOrientation values of the data set. SplitOrientationTerms breaks
 * those values into terms, reading multi-letter words when the anatomical orientation type is
 * QUADRUPED. The Spacing overloads read pixel spacing from the data set for the current Frame, and
 * SpacingInViewer passes through to them unless a subclass overrides it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Windows.Media.Media3D;

using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        internal string BuildOrientationLabel(string position, ScaleMode scaleMode, Matrix transform, Size displaySize)
        {
            // Upper-casing makes the edge name case-insensitive, so "left" and "Left" both reach
            // the LEFT branch.
            position = position.ToUpper();
            if (position == "FRAME")
            {
                return Frame.ToString();
            }
            if (position == "ZOOM")
            {
                return DicomReader.ToFormattedString(DicomGlobal.Zoom(transform), "");
            }

            // The stored value is treated as degrees; its tangent is the smallest axis component
            // kept in the label. With the default of 1 the cutoff is about 0.0175, so near-zero
            // components from a slightly tilted plane are dropped.
            double threshold = Math.Tan(DicomGlobal.GetRegWord("AngleThreshold", 1) * Math.PI / 180.0);

            // Each matrix maps the unit vector (1,0) to the outward screen direction of its edge:
            // (m11, m12) gives RIGHT (1,0), LEFT (-1,0), BOTTOM (0,1) and TOP (0,-1), with y
            // pointing down the screen.
            Matrix matrix;
            switch (position)
            {
                case "LEFT":
                    matrix = new Matrix(-1f, 0f, 0f, 1f, 0f, 0f);
                    break;
                case "BOTTOM":
                    matrix = new Matrix(0f, 1f, -1f, 0f, 0f, 0f);
                    break;
                case "RIGHT":
                    matrix = new Matrix(1f, 0f, 0f, 1f, 0f, 0f);
                    break;
                case "TOP":
                    matrix = new Matrix(0f, -1f, 1f, 0f, 0f, 0f);
                    break;
                default:
                    return "";
            }

            // In this mode the display transform is appended, so the edge direction is expressed
            // after the image's own zoom, rotation or flip.
            if (scaleMode == ScaleMode.doLabelScaleImage)
            {
                matrix.Multiply(transform, MatrixOrder.Append);
            }

            // This first call only tests whether a world mapping exists; its point is discarded
            // once HasValue is true.
            Point3D? point = ScreenToWorld(new PointF(1f, 1f), displaySize);
            if (point.HasValue)
            {
                point = ScreenToWorld(MatrixExtensions.TransformVector(matrix, new PointF(1f, 0f)), displaySize);
                Point3D end = point.Value;
                point = ScreenToWorld(PointF.Empty, displaySize);
                // Subtracting the world point of the screen origin from the mapped end point
                // leaves a direction, which is normalized so that each component can be compared
                // with the threshold.
                Vector3D direction = end - point.Value;
                direction.Normalize();

                OrientationSortKey[] keys = new OrientationSortKey[3];
                keys[0] = new OrientationSortKey(direction.X, 0);
                keys[1] = new OrientationSortKey(direction.Y, 1);
                keys[2] = new OrientationSortKey(direction.Z, 2);
                // Sorting the keys fixes the order in which axis letters are joined; components
                // under the threshold are then left out.
                Array.Sort(keys);

                StringBuilder stringBuilder = new StringBuilder();
                for (int i = 0; i < 3; i++)
                {
                    if (Math.Abs(keys[i].Distance) > threshold)
                    {
                        stringBuilder.Append(keys[i].DirectionLabel);
                    }
                }
                return stringBuilder.ToString();
            }

            // Without a world mapping the label falls back to the PatientOrientation values; if
            // they are absent the edge gets no text.
            DicomAttribute dicomAttribute = DataSet.GetAttributeByKeyword(Keyword.PatientOrientation);
            if (!dicomAttribute.ExistsWithValue)
            {
                return "";
            }

            // The inverse transform takes the screen direction back to image axes. In
            // doLabelScaleImage mode the transform was already appended, so the two cancel and the
            // base edge direction is used unchanged.
            matrix.Multiply(MatrixExtensions.GetInverse(transform), MatrixOrder.Append);
            SizeF axis = MatrixExtensions.TransformSize(matrix, new SizeF(1f, 0f));

            int valueIndex;
            int flip;
            // The dominant component picks which orientation value applies, and its sign sets
            // flip. For example, LEFT with an identity transform gives axis (-1,0), so the first
            // branch is taken with flip 1.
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

            string text = dicomAttribute.GetValueAt(valueIndex);
            StringBuilder result = new StringBuilder();
            foreach (string term in SplitOrientationTerms(text))
            {
                if (term == null)
                {
                    continue;
                }
                if (term.Length == 1)
                {
                    // XOR with flip swaps each even index with its odd neighbour. For example,
                    // with flip 1, 'A' reads index 3 instead of 2, so a negative axis reports the
                    // opposite direction.
                    switch (term[0])
                    {
                        case 'R':
                            result.Append(DicomGlobal.DirectionStrings[flip]);
                            break;
                        case 'L':
                            result.Append(DicomGlobal.DirectionStrings[1 ^ flip]);
                            break;
                        case 'A':
                            result.Append(DicomGlobal.DirectionStrings[2 ^ flip]);
                            break;
                        case 'P':
                            result.Append(DicomGlobal.DirectionStrings[3 ^ flip]);
                            break;
                        case 'F':
                            result.Append(DicomGlobal.DirectionStrings[4 ^ flip]);
                            break;
                        case 'H':
                            result.Append(DicomGlobal.DirectionStrings[5 ^ flip]);
                            break;
                    }
                }
                else if (term.Length == 2)
                {
                    // These two-letter terms come from SplitOrientationTerms in quadruped mode;
                    // any term not listed adds nothing.
                    switch (term)
                    {
                        case "LE":
                            result.Append(DicomGlobal.QuadrupedDirectionStrings[flip]);
                            break;
                        case "RT":
                            result.Append(DicomGlobal.QuadrupedDirectionStrings[1 ^ flip]);
                            break;
                        case "PR":
                            result.Append(DicomGlobal.QuadrupedDirectionStrings[2 ^ flip]);
                            break;
                        case "DI":
                            result.Append(DicomGlobal.QuadrupedDirectionStrings[3 ^ flip]);
                            break;
                        case "PA":
                            result.Append(DicomGlobal.QuadrupedDirectionStrings[4 ^ flip]);
                            break;
                        case "PL":
                            result.Append(DicomGlobal.QuadrupedDirectionStrings[5 ^ flip]);
                            break;
                        case "CR":
                            result.Append(DicomGlobal.QuadrupedDirectionStrings[6 ^ flip]);
                            break;
                        case "CD":
                            result.Append(DicomGlobal.QuadrupedDirectionStrings[7 ^ flip]);
                            break;
                        case "DD":
                            result.Append(DicomGlobal.QuadrupedDirectionStrings[8 ^ flip]);
                            break;
                        case "VV":
                            result.Append(DicomGlobal.QuadrupedDirectionStrings[9 ^ flip]);
                            break;
                        case "RR":
                            result.Append(DicomGlobal.QuadrupedDirectionStrings[10 ^ flip]);
                            break;
                        case "MM":
                            result.Append(DicomGlobal.QuadrupedDirectionStrings[12 ^ flip]);
                            break;
                        case "LL":
                            result.Append(DicomGlobal.QuadrupedDirectionStrings[13 ^ flip]);
                            break;
                    }
                }
            }
            return result.ToString();
        }

        internal List<string> SplitOrientationTerms(string text)
        {
            List<string> result = new List<string>();
            // The quadruped vocabulary applies only when AnatomicalOrientationType holds exactly
            // "QUADRUPED"; any other value splits the text one character at a time.
            if (DataSet[Keyword.AnatomicalOrientationType].ExistsWithValue && DataSet[Keyword.AnatomicalOrientationType].String == "QUADRUPED")
            {
                bool found = true;
                // This is a greedy prefix match against OrientationWords, taking the first word
                // that matches at each step. It stops when the text is used up or when no word
                // matches, and any unmatched remainder is dropped.
                while (text != "" && found)
                {
                    found = false;
                    string[] words = OrientationWords;
                    for (int i = 0; i < words.Length; i++)
                    {
                        string word = words[i];
                        if (text.StartsWith(word))
                        {
                            // A one-letter word is doubled so that it matches the two-letter cases
                            // in BuildOrientationLabel.
                            string term = word.Length == 1 ? word + word : word;
                            result.Add(term);
                            text = text.Substring(word.Length);
                            found = true;
                            break;
                        }
                    }
                }
            }
            else
            {
                for (int i = 0; i < text.Length; i++)
                {
                    char value = text[i];
                    // Each character becomes its own one-letter term, which the single-character
                    // switch in BuildOrientationLabel names.
                    result.Add(new string(value, 1));
                }
            }
            return result;
        }

        public SizeF Spacing()
        {
            // An empty Rectangle is passed as the area, so the lookup is not tied to any region of
            // the image.
            return Spacing(default(Rectangle));
        }

        public SizeF Spacing(Rectangle Area)
        {
            // The spacing is read for the current Frame; the units output is not used by this
            // method.
            DataSet.TryGetPixelSpacing(out var spacingX, out var spacingY, out var units, Area, Frame);
            return new SizeF(spacingX, spacingY);
        }

        public virtual SizeF SpacingInViewer(Rectangle Area, DicomViewer Viewer)
        {
            // The base version ignores the viewer and returns the data-set spacing for the area.
            return Spacing(Area);
        }
    }
}
