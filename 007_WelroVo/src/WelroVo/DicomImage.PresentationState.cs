/*
 * Copies the settings of the presentation state attached to the current frame onto this image's
 * display state. The viewer overload only picks a transform (from the viewer, or from the image
 * size when there is no viewer) and passes it to the matrix overload. That overload looks up the
 * presentation state for Frame and, for each flag set in Features, applies labels, rotation and
 * flip, stretch, scroll and zoom, modality LUT, VOI window and LUT, presentation LUT and
 * inversion, and overlay colours. GetStretchMode and ResolveZoom read the displayed area selection
 * only when the DisplayArea feature is in use; otherwise they return the current StretchMode and
 * Zoom.
 */
using WelroVo.Enums;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace WelroVo
{
    public partial class DicomImage
    {
        public void PresentationStateToCurrent(DicomViewer Viewer, PresentationStateFeatures Features)
        {
            if (Viewer != null)
            {
                // A null viewer falls back to a transform built from the image's own Size.
                PresentationStateToCurrent(Matrix(Viewer), Features);
            }
            else
            {
                PresentationStateToCurrent(Matrix(Size), Features);
            }
        }

        public void PresentationStateToCurrent(Matrix Matrix, PresentationStateFeatures Features)
        {
            bool Inverse;
            string hf;
            int rot;
            DicomDataSet ds;
            DicomAttribute a;
            DicomAttribute lutA, winc, winw;
            DicomDataSet voiDS;
            DicomDataSetCollection pdsc;
            DicomDataSetCollection lutc;

            ds = this.GetPresentationStateFor(Frame);
            // With no presentation state for the current frame, every display setting is left as
            // it is.
            if (ds == null) return;

            // Labels from the presentation state
            using (IEnumerator<DicomLabel> PSEnumerator = BuildLabels(true, Features).GetEnumerator())
            {
                while (PSEnumerator.MoveNext())
                {
                    DicomLabel L = PSEnumerator.Current;
                    // Labels are appended to the existing collection; nothing here clears it
                    // first.
                    Labels.Add(L);
                }
            }

            // Rotate & flip
            if (ds[Keyword.ImageHorizontalFlip].Exists && ds[Keyword.ImageRotation].Exists
                && Features.HasFlag(PresentationStateFeatures.Orientation))
            {
                hf = ds[Keyword.ImageHorizontalFlip].String;
                rot = ds[Keyword.ImageRotation].GetFirstUInt16();
                // The flip is set whenever both attributes exist, even if the rotation below is
                // rejected.
                flipState = hf == "Y" ? FlipState.Flip : FlipState.NoFlip;
                if (rot % 90 == 0)
                {
                    // The rotation maps to (8 - rot/90) % 4: 0 gives 0, 90 gives 3, 180 gives 2
                    // and 270 gives 1. A value that is not a multiple of 90 leaves rotateState
                    // unchanged.
                    rotateState = (RotateState)((8 - rot / 90) % 4);
                }
            }

            // Zoom etc
            if (Features.HasFlag(PresentationStateFeatures.ZoomAndScroll))
            {
                StretchMode = GetStretchMode(ds);
                if (StretchMode == StretchModes.NoStretch)
                {
                    // A rectangle at the origin with the image size is put through the transform;
                    // its new corner becomes Scroll, and Zoom is taken from the same matrix. This
                    // happens only in NoStretch mode, so a scale-to-fit result keeps the current
                    // scroll and zoom.
                    Rectangle r = new Rectangle(new Point(0, 0), this.Size);
                    r = DicomUtilities.TransformRectangle(Matrix, r);
                    Scroll = r.Location;
                    Zoom = DicomGlobal.Zoom(Matrix);
                }
            }

            // Modality LUT
            if (ds[Keyword.ModalityLUTSequence].ExistsWithValue
                && (Features & PresentationStateFeatures.ModalityLUT) > 0)
            {
                lutc = ds[Keyword.ModalityLUTSequence].Value as DicomDataSetCollection;
                if (lutc.Count > 0)
                {
                    // Only the first item of the sequence is turned into a lookup table.
                    this.ExplicitModalityLUT = new LookupTable(lutc[0]);
                }
            }

            // VOI LUT
            if (Features.HasFlag(PresentationStateFeatures.VOILUT))
            {
                // Runs before the presentation state values below, so the centre, width and LUT
                // read afterwards are assigned after it.
                ResolveWindowLevel(false);
                lutA = ds[Keyword.SoftcopyVOILUTSequence];
                voiDS = FindReferencedDataSet(lutA, true);

                if (voiDS != null)
                {
                    winc = voiDS.GetAttributeByKeyword(Keyword.WindowCenter);
                    winw = voiDS.GetAttributeByKeyword(Keyword.WindowWidth);

                    // The window is changed only when both centre and width have values; if only
                    // one is present, neither is applied.
                    if (winc.ExistsWithValue && winw.ExistsWithValue)
                    {
                        // Both values are read at index 1 of the attribute and parsed with
                        // DicomUtilities.ParseFloat.
                        Level = DicomUtilities.ParseFloat(winc.GetValueAt(1));
                        Width = DicomUtilities.ParseFloat(winw.GetValueAt(1));
                    }

                    if (voiDS[Keyword.VOILUTSequence].Exists)
                    {
                        lutc = voiDS[Keyword.VOILUTSequence].Value as DicomDataSetCollection;
                        if (lutc != null && lutc.Count > 0)
                        {
                            ExplicitVOILUT = new LookupTable(lutc[0]);
                        }
                    }
                }
            }

            // Pres LUT
            if ((Features & PresentationStateFeatures.PresentationLUT) > 0)
            {
                if (ds[Keyword.PresentationLUTSequence].ExistsWithValue)
                {
                    pdsc = ds[Keyword.PresentationLUTSequence].Value as DicomDataSetCollection;
                    if (pdsc.Count > 0)
                    {
                        ExplicitPresentationLUT = new LookupTable(pdsc[0]);
                    }
                }

                // Inverse
                a = ds[Keyword.PresentationLUTShape];
                Inverse = a.ExistsWithValue && a.String == "INVERSE";
                // The shape and the photometric interpretation are combined with XOR. For example,
                // INVERSE on a MONOCHROME1 image gives false, while any other shape on MONOCHROME1
                // gives true.
                Inverse ^= (UncompressedPI == "MONOCHROME1");
                Invert = Inverse;
            }

            // Overlay colour
            if ((Features & PresentationStateFeatures.OverlayAttributes) > 0)
            {
                // Covers the 16 overlay groups 0x6000 to 0x601E in steps of 2, reading element
                // 0x1001 of each; for example, c = 3 reads group 0x6006.
                for (int c = 0; c < 16; c++)
                {
                    a = ds[0x6000 + c * 2, 0x1001];
                    if (a.ExistsWithValue)
                    {
                        bool Set = this.OverlayVisible[c];
                        // Visibility is forced on while the colour is looked up and restored at
                        // the end, so the net visibility of the overlay is unchanged.
                        OverlayVisible[c] = true;

                        string PSspec = a.String;

                        DataSetWrapper ps = new DataSetWrapper(ds);
                        while (ps.Next() != null)
                        {
                            // The first entry whose Specification equals the attribute string
                            // supplies the colour; if none matches, OverlayColour[c] keeps its old
                            // value.
                            if (ps.Specification == PSspec)
                            {
                                OverlayColour[c] = ps.Colour;
                                break;
                            }
                        }

                        OverlayVisible[c] = Set;
                    }
                }
            }
        }

        /// <summary>
        /// Returns StretchCentred only when the referenced displayed area has the size mode "SCALE
        /// TO FIT". A missing dataset or any other mode gives NoStretch, and when there is no
        /// presentation state or DisplayArea is unused, the current StretchMode is returned.
        /// </summary>
        private StretchModes GetStretchMode(DicomDataSet PresentationState)
        {
            DicomDataSet ds;
            string ss = null;
            if (PresentationState != null)
            {
                if (IsPresentationFeatureUsed(PresentationStateFeatures.DisplayArea))
                {
                    ApplyPresentationSettings(PresentationState);
                    ds = FindReferencedDataSet(PresentationState[Keyword.DisplayedAreaSelectionSequence], true);
                    if (ds != null)
                    {
                        DicomAttribute sa = ds[Keyword.PresentationSizeMode];
                        // The mode string comes from the attribute's ToString, and it is compared
                        // exactly with no trimming.
                        ss = sa != null ? sa.ToString() : null;
                    }
                }
                else
                {
                    return StretchMode;
                }
            }
            else
            {
                return StretchMode;
            }

            if (!string.IsNullOrWhiteSpace(ss))
            {
                if (ss == "SCALE TO FIT") return StretchModes.StretchCentred;
            }
            return StretchModes.NoStretch;
        }

        /// <summary>
        /// Returns the first float of the presentation pixel magnification ratio from the
        /// referenced displayed area, falling back to the current Zoom whenever any step finds
        /// nothing.
        /// </summary>
        private float ResolveZoom(DicomDataSet PresentationState)
        {
            DicomDataSet ds;
            DicomAttribute a;
            if (PresentationState != null)
            {
                if (IsPresentationFeatureUsed(PresentationStateFeatures.DisplayArea))
                {
                    ApplyPresentationSettings(PresentationState);

                    ds = FindReferencedDataSet(PresentationState[Keyword.DisplayedAreaSelectionSequence], true);

                    if (ds != null)
                    {
                        a = ds[Keyword.PresentationPixelMagnificationRatio];
                        if (a.ExistsWithValue) return a.GetFirstFloat();
                    }
                }
            }

            return Zoom;
        }

        internal bool CanRenderOverlay()
        {
            // Always reports false, whatever the image or presentation state holds.
            return false;
        }
    }
}
