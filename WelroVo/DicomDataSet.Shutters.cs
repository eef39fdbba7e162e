/*
 * Re-maps the size, ratio, shutter and patient-position attributes of a DICOM data set after its
 * image is transformed by a 2D matrix, and adds the data set to a directory with an optional icon.
 * ApplyShutters walks the entries in elements and maps each pair of values through either the
 * transform or its inverse, depending on the entry's handler. It then updates the circular and
 * rectangular shutters, and finally rebuilds patient position and orientation through the image's
 * world mapping. AddToDirectory builds the directory records and, when an icon size is given and
 * pixels exist, attaches a rendered icon to the record for the requested level.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Media.Media3D;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {
        /// <summary>
        /// Rewrites this data set's attributes in place through Add and Remove, using transform for
        /// forward mapping and its inverse for Primary entries and for locating new-image points in
        /// the source image.
        /// </summary>
        internal void ApplyShutters(Matrix transform, DicomImage image)
        {
            Matrix inverse = MatrixExtensions.CopyMatrix(transform, true);
            // A singular matrix cannot be inverted, so inverse then stays a plain copy of transform and
            // later steps use the forward mapping.
            if (inverse.IsInvertible)
            {
                inverse.Invert();
            }
            ElementEntry[] entries = this.elements;
            int index = 0;
            while (index < entries.Length)
            {
                ElementEntry entry = entries[index];
                DicomAttribute attribute = this.GetAttributeByKeyword(entry.Key);
                // Tertiary values round to whole numbers and all others to four decimals, but only
                // when full precision is not kept further down.
                int decimals = entry.Handler == KeywordAction.Tertiary ? 0 : 4;
                if (attribute.ExistsWithValue)
                {
                    // Primary entries map through the inverse and every other handler through the
                    // forward transform.
                    Matrix mapping = entry.Handler == KeywordAction.Primary ? inverse : transform;
                    int[] intValues = DicomHelpers.CreateIntArray(attribute.VM);
                    float[] floatValues = DicomHelpers.CreateFloatArray(attribute.VM);
                    int i = 0;
                    // Values are read in pairs with GetValueAt(i + 1) and GetValueAt(i + 2), so
                    // value indexes here start at one. For VM 2 the loop runs once with i = 0, and
                    // for VM 3 the third value is not read.
                    while (i < attribute.VM - 1)
                    {
                        // The first value of each pair is taken as the height and the second as
                        // the width, and results are stored back in that same order.
                        float height = DicomHelpers.ParseFloatInvariant(attribute.GetValueAt(i + 1));
                        float width = DicomHelpers.ParseFloatInvariant(attribute.GetValueAt(i + 2));
                        SizeF sizeF = new SizeF(width, height);
                        if (entry.Handler == KeywordAction.Tertiary)
                        {
                            // Tertiary pairs are mapped as a point rather than as an absolute
                            // size.
                            sizeF = new SizeF(MatrixExtensions.TransformPoint(mapping, (PointF)sizeF));
                        }
                        else
                        {
                            sizeF = MatrixExtensions.AbsoluteTransformSize(mapping, sizeF);
                        }
                        if (entry.Handler == KeywordAction.Secondary)
                        {
                            // Secondary pairs hold a ratio, so equal sides become 1:1, and a width
                            // below 1000 is scaled up to exactly 1000. For example, width 4 and
                            // height 3 scale by 250 to 1000 and 750, which are stored as 750 then
                            // 1000 after adding 0.5 and truncating.
                            if (sizeF.Width == sizeF.Height)
                            {
                                sizeF = new SizeF(1f, 1f);
                            }
                            else if (sizeF.Width < 1000f)
                            {
                                float scale = 1000f / sizeF.Width;
                                sizeF = new SizeF(sizeF.Width * scale, sizeF.Height * scale);
                            }
                            intValues[i] = (int)(sizeF.Height + 0.5);
                            intValues[i + 1] = (int)(sizeF.Width + 0.5);
                        }
                        else
                        {
                            // Full precision is kept when PreserveDoublePrecision is on and either
                            // no attributes are listed, which lets all of them qualify, or this
                            // attribute's keyword code is in the list.
                            bool keepPrecision;
                            if (!DicomGlobal.PreserveDoublePrecision)
                            {
                                keepPrecision = false;
                            }
                            else if (DicomGlobal.DoublePrecisionDSAttributes.Count == 0)
                            {
                                keepPrecision = true;
                            }
                            else
                            {
                                keepPrecision = DicomGlobal.DoublePrecisionDSAttributes.Contains(attribute.KeywordCode);
                            }
                            if (keepPrecision)
                            {
                                floatValues[i] = sizeF.Height;
                                floatValues[i + 1] = sizeF.Width;
                            }
                            else
                            {
                                floatValues[i] = DicomHelpers.RoundTo(sizeF.Height, decimals);
                                floatValues[i + 1] = DicomHelpers.RoundTo(sizeF.Width, decimals);
                            }
                        }
                        i += 2;
                    }
                    // The rebuilt array is written back under the entry's own keyword, as integers
                    // for Secondary ratios and as floats otherwise.
                    if (entry.Handler == KeywordAction.Secondary)
                    {
                        this.Add(entry.Key, intValues);
                    }
                    else
                    {
                        this.Add(entry.Key, floatValues);
                    }
                }
                index++;
            }
            DicomAttribute radius = this.GetAttributeByKeyword(Keyword.RadiusOfCircularShutter);
            if (radius.ExistsWithValue)
            {
                float scaledSize = image.ComputeScaledSize(true, false, 1);
                // The radius is paired with itself divided by the image's scaled size before
                // AbsoluteTransformSize is applied. Only the resulting width is stored, rounded by
                // Math.Round, which sends exact halves to the nearest even number.
                SizeF radiusSize = new SizeF(radius.GetInt(1), radius.GetInt(1) / scaledSize);
                radiusSize = MatrixExtensions.AbsoluteTransformSize(transform, radiusSize);
                this.Add(Keyword.RadiusOfCircularShutter, (int)Math.Round((double)radiusSize.Width));
            }
            DicomAttribute left = this.GetAttributeByKeyword(Keyword.ShutterLeftVerticalEdge);
            DicomAttribute right = this.GetAttributeByKeyword(Keyword.ShutterRightVerticalEdge);
            DicomAttribute upper = this.GetAttributeByKeyword(Keyword.ShutterUpperHorizontalEdge);
            DicomAttribute lower = this.GetAttributeByKeyword(Keyword.ShutterLowerHorizontalEdge);
            // The rectangular shutter is remapped only when all four edges have values. Each edge
            // uses its first value, and the sides of the transformed rectangle replace them.
            if (left.ExistsWithValue && right.ExistsWithValue && upper.ExistsWithValue && lower.ExistsWithValue)
            {
                Rectangle rectangle = Rectangle.FromLTRB(left.GetInt(1), upper.GetInt(1), right.GetInt(1), lower.GetInt(1));
                rectangle = MatrixExtensions.TransformRectangle(transform, rectangle, true);
                this.Add(Keyword.ShutterLeftVerticalEdge, rectangle.Left);
                this.Add(Keyword.ShutterRightVerticalEdge, rectangle.Right);
                this.Add(Keyword.ShutterUpperHorizontalEdge, rectangle.Top);
                this.Add(Keyword.ShutterLowerHorizontalEdge, rectangle.Bottom);
            }
            // The new image's origin and its unit steps along x and y are mapped back through
            // inverse into the source image. They are then mapped to patient space to rebuild
            // position and orientation.
            Point3D? origin = image.ImageToWorld(MatrixExtensions.TransformPoint(inverse, new PointF(0f, 0f)), null);
            Point3D? xStep = image.ImageToWorld(MatrixExtensions.TransformPoint(inverse, new PointF(1f, 0f)), null);
            Point3D? yStep = image.ImageToWorld(MatrixExtensions.TransformPoint(inverse, new PointF(0f, 1f)), null);
            // When the origin cannot be mapped to patient space, position and orientation are
            // removed rather than left describing the untransformed image.
            if (origin.HasValue)
            {
                this.SetImagePlane(origin.Value, xStep.Value, yStep.Value);
                return;
            }
            this.Remove(Keyword.ImagePositionPatient);
            this.Remove(Keyword.ImageOrientationPatient);
        }

        /// <summary>
        /// Overload that attaches any icon to the image-level record.
        /// </summary>
        public DicomDataSetCollection AddToDirectory(DicomImage Image, string Path, string TransferSyntax, short IconSize)
        {
            return this.AddToDirectory(Image, Path, TransferSyntax, IconSize, QueryLevel.IMAGE);
        }

        public DicomDataSetCollection AddToDirectory(DicomImage Image, string Path, string TransferSyntax, short IconSize, QueryLevel Level)
        {
            DicomDataSetCollection records = this.AddToDirectory(Image.DataSet, Path, TransferSyntax);
            // With no positive icon size or no pixel data, the directory records are returned
            // without an icon.
            if (IconSize <= 0 || Image.DataSet.Pixels == null)
            {
                return records;
            }
            // The zoom comes from the matrix that fits the image into an IconSize square, and it
            // limits the icon's scale.
            float maximumZoom = DicomGlobal.Zoom(Image.Matrix(new SizeF(IconSize, IconSize)));
            int samplesPerPixel = 1;
            // Three samples per pixel are used only when GetRegWord returns a positive value for
            // AllowColourIcons and this data set is monochrome; otherwise the icon has one sample.
            if (DicomGlobal.GetRegWord("AllowColourIcons", 0) > 0 && this.IsMonochrome())
            {
                samplesPerPixel = 3;
            }
            DicomImage icon = Image.PrinterImage(8, samplesPerPixel, false, maximumZoom, default(Rectangle), true);
            DicomDataSetCollection iconSequence = new DicomDataSetCollection();
            iconSequence.Add(icon.DataSet);
            // The icon is wrapped in a one-item sequence and added to the record at index Level
            // minus one, so a level's numeric value counts records from one.
            records[(int)Level - 1].Add(Keyword.IconImageSequence, iconSequence);
            return records;
        }
    }
}
