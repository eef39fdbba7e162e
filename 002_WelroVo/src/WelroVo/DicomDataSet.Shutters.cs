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
        internal void ApplyShutters(Matrix A_0, DicomImage A_1)
        {
            Matrix matrix2 = MatrixExtensions.CopyMatrix(A_0, true);
            // A singular matrix cannot be inverted, so matrix2 then stays a plain copy of A_0 and
            // later steps use the forward mapping.
            if (matrix2.IsInvertible)
            {
                matrix2.Invert();
            }
            ElementEntry[] fq = this.elements;
            int fr = 0;
            while (fr < fq.Length)
            {
                ElementEntry fs = fq[fr];
                DicomAttribute ft = this.GetAttributeByKeyword(fs.Key);
                // Tertiary values are rounded to whole numbers. Primary values keep four decimals.
                int decimals = fs.Handler == KeywordAction.Tertiary ? 0 : 4;
                if (ft.ExistsWithValue)
                {
                    // Primary entries are mapped with the inverse matrix and all others with the
                    // forward one. Handler type therefore sets both the direction and the
                    // rounding.
                    Matrix matrix = fs.Handler == KeywordAction.Primary ? matrix2 : A_0;
                    int[] array = DicomHelpers.CreateIntArray((long)ft.VM);
                    float[] array2 = DicomHelpers.CreateFloatArray((long)ft.VM);
                    int num = 0;
                    while (num < ft.VM - 1)
                    {
                        float height = DicomHelpers.ParseFloatInvariant(ft.GetValueAt(num + 1));
                        float width = DicomHelpers.ParseFloatInvariant(ft.GetValueAt(num + 2));
                        SizeF sizeF = new SizeF(width, height);
                        if (fs.Handler == KeywordAction.Tertiary)
                        {
                            sizeF = new SizeF(MatrixExtensions.TransformPoint(matrix, (PointF)sizeF));
                        }
                        else
                        {
                            sizeF = MatrixExtensions.AbsoluteTransformSize(matrix, sizeF);
                        }
                        if (fs.Handler == KeywordAction.Secondary)
                        {
                            // Equal sides after the transform reduce to the ratio 1\1.
                            if (sizeF.Width == sizeF.Height)
                            {
                                sizeF = new SizeF(1f, 1f);
                            }
                            else if (sizeF.Width < 1000f)
                            {
                                // This scales the ratio so the width becomes 1000 while the ratio
                                // is kept. For example, 500 by 250 becomes 1000 by 500. Widths of
                                // 1000 or more are left as they are.
                                float scale = 1000f / sizeF.Width;
                                sizeF = new SizeF(sizeF.Width * scale, sizeF.Height * scale);
                            }
                            // Adding 0.5 before the int cast rounds non-negative values to the
                            // nearest whole number.
                            array[num] = (int)(sizeF.Height + 0.5);
                            array[num + 1] = (int)(sizeF.Width + 0.5);
                        }
                        else
                        {
                            bool keepPrecision;
                            // Full precision is kept only when preservation is on. An empty
                            // DoublePrecisionDSAttributes list then applies it to every attribute;
                            // otherwise only listed keywords keep full precision.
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
                                keepPrecision = DicomGlobal.DoublePrecisionDSAttributes.Contains(ft.KeywordCode);
                            }
                            if (keepPrecision)
                            {
                                array2[num] = sizeF.Height;
                                array2[num + 1] = sizeF.Width;
                            }
                            else
                            {
                                array2[num] = DicomHelpers.RoundTo(sizeF.Height, decimals);
                                array2[num + 1] = DicomHelpers.RoundTo(sizeF.Width, decimals);
                            }
                        }
                        num += 2;
                    }
                    if (fs.Handler == KeywordAction.Secondary)
                    {
                        this.Add(fs.Key, (object)array);
                    }
                    else
                    {
                        this.Add(fs.Key, (object)array2);
                    }
                }
                fr++;
            }
            DicomAttribute radius = this.GetAttributeByKeyword(Keyword.RadiusOfCircularShutter);
            if (radius.ExistsWithValue)
            {
                // The stored radius is in columns. Dividing by the scaled size gives the vertical
                // extent in rows, so a rotation that swaps axes still yields the correct radius
                // along the new width.
                float num2 = A_1.ComputeScaledSize(true, false, 1);
                SizeF sizeF3 = new SizeF((float)radius.GetInt(1), radius.GetInt(1) / num2);
                sizeF3 = MatrixExtensions.AbsoluteTransformSize(A_0, sizeF3);
                this.Add(Keyword.RadiusOfCircularShutter, (object)(int)Math.Round((double)sizeF3.Width));
            }
            DicomAttribute left = this.GetAttributeByKeyword(Keyword.ShutterLeftVerticalEdge);
            DicomAttribute right = this.GetAttributeByKeyword(Keyword.ShutterRightVerticalEdge);
            DicomAttribute upper = this.GetAttributeByKeyword(Keyword.ShutterUpperHorizontalEdge);
            DicomAttribute lower = this.GetAttributeByKeyword(Keyword.ShutterLowerHorizontalEdge);
            // The rectangular shutter is rewritten only when all four edges are present, because a
            // partial set cannot form a rectangle.
            if (left.ExistsWithValue && right.ExistsWithValue && upper.ExistsWithValue && lower.ExistsWithValue)
            {
                Rectangle rectangle = Rectangle.FromLTRB(left.GetInt(1), upper.GetInt(1), right.GetInt(1), lower.GetInt(1));
                rectangle = MatrixExtensions.TransformRectangle(A_0, rectangle, true);
                this.Add(Keyword.ShutterLeftVerticalEdge, (object)rectangle.Left);
                this.Add(Keyword.ShutterRightVerticalEdge, (object)rectangle.Right);
                this.Add(Keyword.ShutterUpperHorizontalEdge, (object)rectangle.Top);
                this.Add(Keyword.ShutterLowerHorizontalEdge, (object)rectangle.Bottom);
            }
            // The new image's origin and its unit steps along x and y are mapped back through
            // matrix2 into the source image. They are then mapped to patient space to rebuild
            // position and orientation.
            Point3D? point3D = A_1.ImageToWorld(MatrixExtensions.TransformPoint(matrix2, new PointF(0f, 0f)), (DicomViewer)null);
            Point3D? point3D2 = A_1.ImageToWorld(MatrixExtensions.TransformPoint(matrix2, new PointF(1f, 0f)), (DicomViewer)null);
            Point3D? point3D3 = A_1.ImageToWorld(MatrixExtensions.TransformPoint(matrix2, new PointF(0f, 1f)), (DicomViewer)null);
            if (point3D.HasValue)
            {
                this.SetImagePlane(point3D.Value, point3D2.Value, point3D3.Value);
                return;
            }
            // When there is no world mapping, the plane tags are removed. Otherwise they would
            // keep describing the untransformed image.
            this.Remove(Keyword.ImagePositionPatient);
            this.Remove(Keyword.ImageOrientationPatient);
        }

        public DicomDataSetCollection AddToDirectory(DicomImage Image, string Path, string TransferSyntax, short IconSize)
        {
            return this.AddToDirectory(Image, Path, TransferSyntax, IconSize, QueryLevel.IMAGE);
        }

        public DicomDataSetCollection AddToDirectory(DicomImage Image, string Path, string TransferSyntax, short IconSize, QueryLevel Level)
        {
            DicomDataSetCollection dicomDataSetCollection = this.AddToDirectory(Image.DataSet, Path, TransferSyntax);
            // No icon is built when the size is not positive or the image has no pixels. The
            // directory records are still returned.
            if (IconSize <= 0 || Image.DataSet.Pixels == null)
            {
                return dicomDataSetCollection;
            }
            // The zoom is the one that fits the image into an IconSize by IconSize square.
            float maximumZoom = DicomGlobal.Zoom(Image.Matrix(new SizeF((float)IconSize, (float)IconSize)));
            int num = 1;
            // Three samples per pixel are used only when the AllowColourIcons setting is above
            // zero and the data set is monochrome. Otherwise the icon uses one sample.
            if (DicomGlobal.GetRegWord("AllowColourIcons", 0) > 0 && this.IsMonochrome())
            {
                num = 3;
            }
            DicomImage dicomImage = Image.PrinterImage(8, num, false, maximumZoom, default(Rectangle), true);
            DicomDataSetCollection dicomDataSetCollection2 = new DicomDataSetCollection();
            dicomDataSetCollection2.Add(dicomImage.DataSet);
            DicomDataSetCollection dicomDataSetCollection3 = dicomDataSetCollection2;
            // Level is used as a 1-based position into the returned records, so the icon goes on
            // the record for that query level.
            dicomDataSetCollection[(int)Level - 1].Add(Keyword.IconImageSequence, (object)dicomDataSetCollection3);
            return dicomDataSetCollection;
        }
    }
}
