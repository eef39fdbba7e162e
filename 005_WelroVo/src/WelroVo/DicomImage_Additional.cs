/*
 * Copies the settings held in a DICOM presentation state onto this image's display, and turns the
 * current view into a presentation state through a size-based overload. The Viewer-based overloads
 * build a display Matrix, or one built from Size when there is no viewer. The Matrix overload then
 * reads the presentation state data for the current Frame and applies only the parts selected in
 * the feature flags: labels, flip and rotation, display area, modality LUT, VOI window and LUT,
 * presentation LUT with inversion, and overlay colours. DetermineStretchMode and
 * ResolveMagnificationZoom read the frame's displayed-area item and fall back to the image's
 * current values.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using WelroVo.Enums;
using DicomPixelCompression;
using Microsoft.Win32.SafeHandles;

namespace WelroVo
{
  public partial class DicomImage : IDisposable
  {

    #region PresentationStates

    /// <summary>
    /// Measures the space the image takes in the viewer: the whole client area when Area is empty,
    /// otherwise the viewer's pixel rectangle for Area. An empty size throws DicomException 544
    /// before anything is written.
    /// </summary>
    public void CurrentToPresentationState(DicomViewer Viewer, bool UsePrivate)
    {
      Size VisibleArea;
      if (Area == RectangleF.Empty)
        VisibleArea = Viewer.GetClientSize();
      else
        VisibleArea = Viewer.RectangleFromRectangleF(Area).Size;
      if (VisibleArea == Size.Empty)
        throw new DicomException(544);
      CurrentToPresentationState(VisibleArea, UsePrivate);
    }

    /// <summary>
    /// Sets the scroll and zoom properties for the image to the equivalent
    /// 
    /// </summary>
    /// <param name="Viewer">The viewer that will be used to display the image</param>
    public void SetScrollAndZoom(DicomViewer Viewer)
    {
      // Zoom comes from the viewer matrix. Scroll is the top-left of the two transformed image
      // corners. Taking the minimum per axis matters because a flip or rotation can map the origin
      // corner to the right or bottom edge.
      Matrix Matrix = this.Matrix(Viewer);
      Zoom = DicomGlobal.Zoom(Matrix);
      Point[] Points = { Point.Empty, new Point(Size) };
      Matrix.TransformPoints(Points);
      Scroll = new Point(Math.Min(Points[0].X, Points[1].X), Math.Min(Points[0].Y, Points[1].Y));
      StretchMode = StretchModes.NoStretch;
    }


    [Obsolete("Best use of this method needs to know the viewer it is being displayed in - please use PresentationStateToCurrent(DicomViewer) instead")]
    public void PresentationStateToCurrent()
    {
      // A null viewer makes the two-argument overload build its matrix from the image Size alone.
      PresentationStateToCurrent(null);
    }


    public void PresentationStateToCurrent(DicomViewer Viewer)
    {

      // This overload applies every feature and then clears PresentationState and
      // PresentationStates, so the state is used up. Call the two-argument overload to keep them.
      PresentationStateToCurrent(Viewer, PresentationStateFeatures.All);

      PresentationState = null;
      PresentationStates.Clear();

    }

    public void PresentationStateToCurrent(DicomViewer Viewer, PresentationStateFeatures Features)
    {
      Matrix Matrix;
      if (Viewer == null)
        Matrix = this.Matrix(Size);
      else
        Matrix = this.Matrix(Viewer);
      PresentationStateToCurrent(Matrix, Features);
    }



    public void PresentationStateToCurrent(Matrix Matrix, PresentationStateFeatures Features)
    {
      DicomDataSet Data, VOIData = null;

      // With no presentation state for this frame, the method returns and nothing changes.
      Data = PresentationStateForFrame(Frame);

      if (Data == null)
        return;

      // Presentation labels are added to the existing Labels rather than replacing them, so each
      // call adds them again.
      foreach (DicomLabel NewLabel in BuildPresentationLabels(true, Features))
        ((Collection<DicomLabel>)Labels).Add(NewLabel);

      // Spatial transformation
      if (Data[Keyword.ImageHorizontalFlip].Exists && Data[Keyword.ImageRotation].Exists
        && ((Features & PresentationStateFeatures.Spatial) > 0))
      {
        string FlipType = Data[Keyword.ImageHorizontalFlip].String;
        int Rotation = Data[Keyword.ImageRotation].FirstUInt16();
        // Only "Y" flips. Rotation is used only in steps of 90, mapped as (8 - Rotation/90) % 4:
        // 90 gives 3, 180 gives 2, 270 gives 1, and 0 gives 0.
        this.flipState = (FlipType == "Y") ? FlipState.Horizontal : FlipState.None;
        if ((Rotation % 90 == 0))
          this.rotateState = (RotateState)((8 - ((Rotation / 90))) % 4);
      }

      // Scroll, Zoom and StretchMode properties to match the displayed area
      if (((Features & PresentationStateFeatures.DisplayArea) > 0))
      {
        StretchMode = DetermineStretchMode(Data);

        // Scroll and Zoom are recomputed only for NoStretch. Scroll becomes the top-left of the
        // image rectangle after the matrix transform.
        if (StretchMode == StretchModes.NoStretch)
        {
          Rectangle NaturalArea = new Rectangle(new Point(0, 0), Size);
          Rectangle Visible = BufferAllocator.TransformRectangle(Matrix, NaturalArea);
          Scroll = Visible.Location;
          Zoom = DicomGlobal.Zoom(Matrix);
        }
      }

      // Grayscale and modality LUT - grab modality LUT
      if (Data[Keyword.ModalityLUTSequence].ExistsWithValue && ((Features & PresentationStateFeatures.ModalityLUT) > 0))
      {
        DicomDataSetCollection ModalityData = Data[Keyword.ModalityLUTSequence].Value as DicomDataSetCollection;
        // Only the first sequence item is used. An empty sequence leaves ExplicitModalityLUT
        // unchanged.
        if ((ModalityData.Count > 0))
          ExplicitModalityLUT = new LookupTable(ModalityData[0]);
      }

      // grab grayscale VOI LUT
      if (((Features & PresentationStateFeatures.VOILUT) > 0))
      {
        // The default window is applied first, so the image still has a window when the state
        // holds no VOI item for this frame or lacks a center or width.
        ApplyDefaultWindow(false);
        DicomAttribute SequenceAttribute = Data[Keyword.SoftcopyVOILUTSequence];
        VOIData = FindFrameDataSet(SequenceAttribute, true);

        if (VOIData != null)
        {
          DicomAttribute WindowCenter = VOIData.GetAttribute(Keyword.WindowCenter);
          DicomAttribute WindowWidth = VOIData.GetAttribute(Keyword.WindowWidth);
          if (WindowCenter.ExistsWithValue && WindowWidth.ExistsWithValue)
          {
            Level = BufferAllocator.GetFloat(WindowCenter.GetValueAt(1));
            Width = BufferAllocator.GetFloat(WindowWidth.GetValueAt(1));
          }

          if (VOIData[Keyword.VOILUTSequence].Exists)
          {
            DicomDataSetCollection Collection1 = VOIData[Keyword.VOILUTSequence].Value as DicomDataSetCollection;
            // The first VOI LUT item becomes ExplicitVOILUT. Any window values read above stay set
            // alongside it.
            if ((Collection1.Count > 0))
            {
              DicomDataSet Default = Collection1[0];
              ExplicitVOILUT = new LookupTable(Default);
            }
          }
        }
      }

      if (((Features & PresentationStateFeatures.Presentation) > 0))
      {
        if (Data[Keyword.PresentationLUTSequence].ExistsWithValue)
        {
          DicomDataSetCollection PSequence = Data[Keyword.PresentationLUTSequence].Value as DicomDataSetCollection;
          if (PSequence.Count > 0)
          {
            DicomDataSet Presentation = PSequence[0];
            ExplicitPresentationLUT = new LookupTable(Presentation);
          }
        }

        DicomAttribute PIAttr = Data[Keyword.PresentationLUTShape];

        bool RedundantInvert = (PIAttr.ExistsWithValue && PIAttr.String == "INVERSE");
        // == binds tighter than ^, so INVERSE is XORed with MONOCHROME1. If exactly one of them
        // holds, Invert is true. If both hold, the inversions cancel and Invert is false.
        Invert = RedundantInvert ^ this.UncompressedPI == "MONOCHROME1";
      }

      if (((Features & PresentationStateFeatures.Overlay) > 0))
      {
        for (int i = 0; i < 16; i++)
        {
          // Walks the 16 repeating overlay groups, 0x6000 to 0x601E in steps of 2, reading element
          // 0x1001 of each. Its string is matched against the snapshot labels.
          DicomAttribute Attr = Data[24576 + i * 2, 4097];

          if (Attr.ExistsWithValue)
          {
            // Visibility is forced on only while the snapshot is searched and then restored, so
            // the net change is the colour from the first matching label. With no match, the
            // colour stays the same.
            bool OldOverlayVis = OverlayVisible[i];
            OverlayVisible[i] = true;
            string OverlayLabel = Attr.String;
            ImageSnapshot Overlay = new ImageSnapshot(Data);
            while (Overlay.Next() != null)
            {
              if (Overlay.Label == OverlayLabel)
              {
                OverlayColour[i] = Overlay.Colour;
                break;
              }
            }
            OverlayVisible[i] = OldOverlayVis;
          }
        }
      }

    }

    /// <summary>Stretch mode from information held in the Presentation State</summary>
    /// <param name="Data">The presentation state</param>
    /// <returns>Stretch mode enum</returns>
    private StretchModes DetermineStretchMode(DicomDataSet Data)
    {

      // "SCALE TO FIT" gives StretchCentred. Any other mode, a missing displayed-area item or a
      // missing mode gives NoStretch. Without data or the DisplayArea feature, the current
      // StretchMode is kept.
      if (Data != null && HasFeature(PresentationStateFeatures.DisplayArea))
      {
        DicomDataSet DisplayedArea = FindFrameDataSet(Data[Keyword.DisplayedAreaSelectionSequence], true);
        string PresSizeMode = DisplayedArea == null ? "" : DisplayedArea[Keyword.PresentationSizeMode].ToString();
        switch (PresSizeMode)
        {
          case "SCALE TO FIT":
            return StretchModes.StretchCentred;

          default:
            return StretchModes.NoStretch;

        }
      }

      return StretchMode;
    }

    private float ResolveMagnificationZoom(DicomDataSet Data)
    {

      // Returns the frame's pixel magnification ratio when present, otherwise the current Zoom.
      if (Data != null && HasFeature(PresentationStateFeatures.DisplayArea))
      {
        Data = FindFrameDataSet(Data[Keyword.DisplayedAreaSelectionSequence], true);
        if (Data != null)
        {
          DicomAttribute Attr = Data[Keyword.PresentationPixelMagnificationRatio];
          if (Attr.ExistsWithValue) return Attr.GetFloatValue();
        }
      }
      return Zoom;
    }



    #endregion







    internal bool IsSoftcopyEnabled()
    {
      // Always reports false.
      return false;
    }




    internal string FormatFloat(float Value, String Format)
    {
      String Val = "";
      // An invalid format string makes ToString(Format) throw a FormatException. The value is then
      // formatted with the default format instead.
      try
      {
        Val = Value.ToString(Format);
      }
      catch
      {
        Val = Value.ToString();
      }
      return Val;
    }





  }
}
