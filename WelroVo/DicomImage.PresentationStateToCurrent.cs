/*
 * Copies display settings from the presentation state for the current frame onto this image:
 * labels, flip and rotation, stretch mode with scroll and zoom, modality, VOI and presentation
 * lookup tables, inversion and overlay colours. Each group is applied only when its flag is set in
 * the features mask. Nothing at all changes when no presentation state exists for Frame.
 * DetermineStretchMode and ComputeZoom both call ApplyDefaultPresentation and then read the
 * displayed-area item that references the current frame, falling back to the current value at each
 * missing step.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
#region Methods

        /// <summary>
        /// Applies the parameters from a presentation state to the image.
        /// </summary>
        /// <param name="Matrix">The matrix used to derive scroll and zoom when the displayed area is applied.</param>
        /// <param name="Features">The presentation state features that should be extracted.</param>
        public void PresentationStateToCurrent(Matrix Matrix, Enums.PresentationStateFeatures Features)
        {
            // Without a presentation state for this frame the method returns before touching
            // labels or any other setting.
            DicomDataSet presentationState = GetPresentationStateFor(Frame);
            if (presentationState == null) return;

            // Labels are appended, so entries already in the collection are kept.
            foreach (DicomLabel label in BuildLabels(Features))
            {
                Labels.Add(label);
            }

            // Flip and rotation are applied only together; if either attribute is absent, both
            // current states stay as they are.
            if (presentationState[Enums.Keyword.ImageHorizontalFlip].Exists
                && presentationState[Enums.Keyword.ImageRotation].Exists
                && (Features & Enums.PresentationStateFeatures.SpatialTransform) != 0)
            {
                string horizontalFlip = presentationState[Enums.Keyword.ImageHorizontalFlip].String;
                int rotation = presentationState[Enums.Keyword.ImageRotation].ReadUInt16();
                flipState = horizontalFlip == "Y" ? Enums.FlipState.Horizontal : Enums.FlipState.Normal;
                if (rotation % 90 == 0)
                {
                    // Rotation is mapped to the opposite index, for example 90 gives (8 - 1) % 4 =
                    // 3, 180 gives 2, 270 gives 1 and 0 gives 0.
                    rotateState = (Enums.RotateState)((8 - rotation / 90) % 4);
                }
            }

            if ((Features & Enums.PresentationStateFeatures.DisplayArea) != 0)
            {
                StretchMode = DetermineStretchMode(presentationState);
                // Only without stretching is the position derived: the image rectangle is pushed
                // through Matrix, its transformed corner becomes Scroll and the matrix scale
                // becomes Zoom.
                if (StretchMode == Enums.StretchModes.NoStretch)
                {
                    Rectangle displayRect;
                    displayRect = new Rectangle(new Point(0, 0), Size);
                    displayRect = DicomHelpers.TransformRectangle(Matrix, displayRect);
                    Scroll = new PointF(displayRect.X, displayRect.Y);
                    Zoom = DicomGlobal.Zoom(Matrix);
                }
            }

            // Only the first item of the modality LUT sequence is used.
            if (presentationState[Enums.Keyword.ModalityLUTSequence].ExistsWithValue
                && (Features & Enums.PresentationStateFeatures.ModalityTransform) != 0)
            {
                DicomDataSetCollection modalitySequence = presentationState[Enums.Keyword.ModalityLUTSequence].Value as DicomDataSetCollection;
                if (modalitySequence.Count > 0)
                {
                    ExplicitModalityLUT = new LookupTable(modalitySequence[0]);
                }
            }

            if ((Features & Enums.PresentationStateFeatures.VoiTransform) != 0)
            {
                // Windowing is computed first so that a VOI item lacking centre or width leaves
                // these computed values in place.
                ComputeWindowing(false);
                DicomAttribute softcopyVoi = presentationState[Enums.Keyword.SoftcopyVOILUTSequence];
                DicomDataSet voiItem = FindReferencedFrame(softcopyVoi, true);
                if (voiItem != null)
                {
                    DicomAttribute windowCenter = voiItem.GetAttributeByKeyword(Enums.Keyword.WindowCenter);
                    DicomAttribute windowWidth = voiItem.GetAttributeByKeyword(Enums.Keyword.WindowWidth);
                    if (windowCenter.ExistsWithValue && windowWidth.ExistsWithValue)
                    {
                        // Values are parsed with the invariant culture, so a decimal point reads
                        // the same under every locale.
                        Level = DicomHelpers.ParseFloatInvariant(windowCenter.GetValueAt(1));
                        Width = DicomHelpers.ParseFloatInvariant(windowWidth.GetValueAt(1));
                    }

                    if (voiItem[Enums.Keyword.VOILUTSequence].Exists)
                    {
                        DicomDataSetCollection voiSequence = voiItem[Enums.Keyword.VOILUTSequence].Value as DicomDataSetCollection;
                        if (voiSequence != null && voiSequence.Count > 0)
                        {
                            ExplicitVOILUT = new LookupTable(voiSequence[0]);
                        }
                    }
                }
            }

            if ((Features & Enums.PresentationStateFeatures.PresentationTransform) != 0)
            {
                if (presentationState[Enums.Keyword.PresentationLUTSequence].ExistsWithValue)
                {
                    DicomDataSetCollection presentationSequence = presentationState[Enums.Keyword.PresentationLUTSequence].Value as DicomDataSetCollection;
                    if (presentationSequence.Count > 0)
                    {
                        ExplicitPresentationLUT = new LookupTable(presentationSequence[0]);
                    }
                }

                DicomAttribute lutShape = presentationState[Enums.Keyword.PresentationLUTShape];
                bool inverse = lutShape.ExistsWithValue && lutShape.String == "INVERSE";
                // The XOR lets MONOCHROME1 flip the result, for example INVERSE on MONOCHROME1
                // gives no inversion, while a missing shape on MONOCHROME1 gives inversion.
                inverse ^= UncompressedPI == "MONOCHROME1";
                Invert = inverse;
            }

            if ((Features & Enums.PresentationStateFeatures.Overlays) == 0) return;

            // Sixteen overlay groups are checked at group 0x6000 plus twice the index, for example
            // overlay 3 reads group 0x6006.
            for (int overlay = 0; overlay < 16; overlay++)
            {
                DicomAttribute activationLayer = presentationState[24576 + overlay * 2, 4097];
                if (!activationLayer.ExistsWithValue) continue;

                // Visibility is saved and restored around the lookup, so only the colour changes
                // for this overlay.
                bool wasVisible = OverlayVisible[overlay];
                OverlayVisible[overlay] = true;
                string layerName = activationLayer.String;
                DataSetReader layers = new DataSetReader(presentationState);
                // Layers are scanned until the reader returns null, and the first layer whose name
                // matches supplies the colour.
                while (layers.FindTopLayer() != null)
                {
                    if (layers.Name == layerName)
                    {
                        OverlayColour[overlay] = layers.Color;
                        break;
                    }
                }
                OverlayVisible[overlay] = wasVisible;
            }
        }

        /// <summary>
        /// Returns the current mode when there is no dataset or the display-area feature is off,
        /// StretchCentred for SCALE TO FIT, and NoStretch otherwise, including when no
        /// displayed-area item references this frame.
        /// </summary>
        private Enums.StretchModes DetermineStretchMode(DicomDataSet ImageSequence)
        {
            if (ImageSequence == null) return StretchMode;
            if (!IsFeatureUsed(Enums.PresentationStateFeatures.DisplayArea)) return StretchMode;

            ApplyDefaultPresentation(ImageSequence);
            DicomDataSet displayedArea = FindReferencedFrame(ImageSequence[Enums.Keyword.DisplayedAreaSelectionSequence], true);
            if (displayedArea != null && displayedArea[Enums.Keyword.PresentationSizeMode].ToString() == "SCALE TO FIT")
            {
                return Enums.StretchModes.StretchCentred;
            }
            return Enums.StretchModes.NoStretch;
        }

        /// <summary>
        /// Returns the presentation pixel magnification ratio from the displayed-area item for this
        /// frame, or the current Zoom when the dataset, the feature, the item or the ratio is
        /// missing.
        /// </summary>
        private float ComputeZoom(DicomDataSet ImageSequence)
        {
            if (ImageSequence == null) return Zoom;
            if (!IsFeatureUsed(Enums.PresentationStateFeatures.DisplayArea)) return Zoom;

            ApplyDefaultPresentation(ImageSequence);
            DicomDataSet displayedArea = FindReferencedFrame(ImageSequence[Enums.Keyword.DisplayedAreaSelectionSequence], true);
            if (displayedArea == null) return Zoom;

            DicomAttribute magnification = displayedArea[Enums.Keyword.PresentationPixelMagnificationRatio];
            if (!magnification.ExistsWithValue) return Zoom;
            return magnification.GetFloat();
        }
#endregion
    }
}
