/*
 * Gives a DICOM image helpers for splitting orientation text into codes, reading physical pixel
 * spacing and preparing print renders. The PrinterImage overloads fill in defaults, then build a
 * matrix and output rectangle from the requested area and zoom and hand them to the matrix-based
 * overload. RenderPrinterImage settles the output bit depth and plane count, checks that they go
 * together, picks a pixel format and renders one frame to a surface.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using WelroVo.Enums;
using WelroVo.Internal;

using SD = System.Drawing;

namespace WelroVo
{
    /// <summary>
    /// Represents an image in a DICOM file
    /// </summary>
    public partial class DicomImage : IDisposable
    {
        #region Slice orientation, voxels spacing etc.

        /// <summary>
        /// Splits orientation text into codes. For a "QUADRUPED" data set it strips entries of
        /// KnownCodes greedily from the front; otherwise each character becomes its own entry, so
        /// "LPH" gives "L", "P", "H".
        /// </summary>
        internal List<String> SplitByPrefixes(String S)
        {
            Boolean Matched = false;

            List<String> L = new List<String>();

            if (DataSet[Keyword.AnatomicalOrientationType].ExistsWithValue &&
                DataSet[Keyword.AnatomicalOrientationType].String == "QUADRUPED")
            {
                // Set true only so the loop below runs its first pass; empty text returns an empty
                // list.
                Matched = true;

                // Each pass strips one matching code from the front; the loop ends when the text
                // is used up or a pass finds nothing, and any unmatched remainder is dropped.
                while (S != "" && Matched)
                {
                    Matched = false;

                    String[] Reps = KnownCodes;

                    // The first entry in array order that matches wins, so an entry listed earlier
                    // takes precedence over a later one sharing its start.
                    for (int i = 0; i < Reps.Length; i++)
                    {
                        String Rep = Reps[i];

                        if (S.StartsWith(Rep))
                        {
                            // A one-character code is stored doubled, so "X" is added as "XX",
                            // while longer codes are added unchanged.
                            L.Add(Rep.Length == 1 ? Rep + Rep : Rep);
                            S = S.Substring(Rep.Length);

                            Matched = true;
                            break;
                        }
                    }
                }

                return L;
            }

            for (int i = 0; i < S.Length; i++)
            {
                Char C = S[i];
                L.Add(new String(C, 1));
            }

            return L;
        }

        /// <summary>
        /// Returns the physical spacing between pixels
        /// </summary>        
        public SizeF Spacing()
        {
            // Passes an empty rectangle to the area overload.
            return Spacing(new Rectangle());
        }

        /// <summary>
        /// Returns the physical spacing between pixels
        /// </summary>
        public SizeF Spacing(Rectangle Area)
        {
            String Orientation;
            Single Width;
            Single Height;

            // The result and Orientation are not used; Width and Height are whatever the call
            // leaves in its out parameters.
            DataSet.TryGetPhysicalPixelSpacing(out Width, out Height, out Orientation, Area, Frame);

            return new SizeF(Width, Height);
        }

        /// <summary>
        /// Returns the physical spacing between pixels when displayed by a <see cref="DicomViewer"/> control.
        /// </summary>
        /// <param name="Area">The area of the image</param>
        /// <param name="Viewer">The <see cref="DicomViewer"/> control that is to display the image</param>        
        public virtual SizeF SpacingInViewer(Rectangle Area, DicomViewer Viewer)
        {
            // The base version ignores Viewer and returns the plain spacing; derived classes may
            // override it.
            return Spacing(Area);
        }
        #endregion

        #region PrinterImage
        internal int Bytes
        {
            get { return DataSet.Bytes; }
        }

        internal int PixelRepresentation
        {
            get { return DataSet.PixelRepresentation; }
        }

        /// <summary>
        /// Returns the image optimized for printing to a printer
        /// </summary>        
        public DicomImage PrinterImage(Int32 Bits, Int32 Planes, Boolean ShowAnnotations, float Zoom, Rectangle Area, Boolean SquarePixels)
        {
            // Frame -1 is passed when no frame is given.
            return PrinterImage(Bits, Planes, ShowAnnotations, Zoom, Area, SquarePixels, -1);
        }

        /// <summary>
        /// Returns the image optimized for printing to a printer
        /// </summary>        
        public DicomImage PrinterImage(Int32 Bits, Int32 Planes, Boolean ShowAnnotations, float Zoom, Rectangle Area, Boolean SquarePixels, int Frame)
        {
            // PlanarConfig defaults to 1.
            return PrinterImage(Bits, Planes, ShowAnnotations, Zoom, Area, SquarePixels, Frame, 1);
        }

        /// <summary>
        /// Returns the image optimized for printing to a printer
        /// </summary>        
        public DicomImage PrinterImage(Int32 Bits, Int32 Planes, Boolean ShowAnnotations, float Zoom, Rectangle Area, Boolean SquarePixels, int Frame, Int32 PlanarConfig)
        {
            // Annotations force square pixels.
            SquarePixels |= ShowAnnotations;

            Area = DicomUtilities.Normalize(Area);
            // After normalizing, a zero right or bottom edge means no usable area was given. The
            // size then comes from the display size, while the location is kept.
            if (Area.Right == 0 || Area.Bottom == 0)
            {
                Area.Size = DisplaySize(CreateScrollMatrix(SquarePixels));
            }

            if (Zoom == 0)
            {
                Zoom = 1;
            }

            // Output size is the area scaled by zoom and truncated. For example, a 200x100 area at
            // zoom 1.5 gives a 300x150 output.
            Rectangle R = new Rectangle(0, 0, (int)(Area.Width * Zoom), (int)(Area.Height * Zoom));
            Matrix M = CoreMatrix(R.Size, SquarePixels, StretchModes.NoStretch, Zoom, null, System.Drawing.PointF.Empty, true);
            // Prepending the shift moves the area's top-left corner to the origin before the core
            // transform applies.
            M.Translate(-Area.Left, -Area.Top, MatrixOrder.Prepend);

            return PrinterImage(Bits, Planes, ShowAnnotations, M, R, Frame, PlanarConfig);
        }
        #endregion
        #region Scaled and Colour LUT Images

        private Texture2DWrapper RenderPrinterImage(ShaderContext Context, BltSession Session, Int32 DisplayBits, Int32 DisplayPlanes, Matrix M, Rectangle R, float ViewerZoom)
        {
            if (Frame <= 0)
            {
                Frame = Frame;
            }

            // Rendering needs pixel data, so it throws without it.
            if (DataSet.Pixels == null)
            {
                throw new DicomException((ErrorCode)null, 488);
            }

            // Zero bits means use the data set's BitsStored.
            if (DisplayBits == 0)
            {
                DisplayBits = DataSet.GetAttributeByKeyword(Keyword.BitsStored).IntegerValue();
            }

            // Zero planes picks colour output with 8 bits when an overlay can be rendered. This
            // overrides any bits already set; otherwise one plane is used.
            if (DisplayPlanes == 0)
            {
                if (CanRenderOverlay(false))
                {
                    DisplayPlanes = 3;
                    DisplayBits = 8;
                }
                else
                {
                    DisplayPlanes = 1;
                }
            }

            // Three-plane output supports only 8 bits per plane.
            if (DisplayPlanes == 3 && DisplayBits != 8)
            {
                throw new DicomException((ErrorCode)null, 403);
            }

            ViewportState State = new ViewportState((RenderSurface)Session, M, R, R, CaptureBackColour, Frame, 0, (DicomViewer)null, 1f, RenderFlags.Printing);
            State.IsLocked(false);

            // One plane renders to a single 16-bit normalized channel; three planes use the
            // renderer's display format. Any other count throws with that count.
            if (DisplayPlanes == 1)
            {
                State.PixelFormat(SharpDX.DXGI.Format.R16_UNorm);
            }
            else if (DisplayPlanes == 3)
            {
                State.PixelFormat(DirectXRenderer.DisplayFormat);
            }
            else
            {
                throw new DicomException(571, (long)DisplayPlanes);
            }

            // The source frame is sized from the viewport state's grid and then rendered through
            // that state.
            ImageFrame Source = new ImageFrame(this, State.GridSize(), (PixelRequest)null);

            return RenderToSurface(Context, Source, State);
        }
        #endregion
    }
}
