/*
 * Applies the presentation state stored for the current frame to this image's display settings and
 * expands placeholder text in labels. PresentationStateToCurrent takes each part of that state in
 * turn, each gated by a PresentationStateFeatures bit: labels, flip and rotation, display area,
 * modality LUT, VOI window and LUT, presentation LUT with inversion, and overlay colours.
 * GetStretchMode and ResolveZoom read the displayed area selection from the same data set and fall
 * back to the current value when it is absent. ExpandLabelText, IsLabelValid and IsVoiKeyword
 * support label display.
 */
namespace WelroVo;

using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using WelroVo.Enums;

public partial class DicomImage : IDisposable
{
    #region public methods

    /// <summary>
    /// Applies the presentation state that refers to the current frame to this image
    /// </summary>
    /// <param name="Matrix">The transform used to derive the scroll and zoom</param>
    /// <param name="Features">The parts of the presentation state to apply</param>
    public void PresentationStateToCurrent(Matrix Matrix, PresentationStateFeatures Features)
    {
        // A null result means the frame has no presentation state, and the method returns before
        // changing anything.
        DicomDataSet dataSet = this.GetPresentationStateFor(this.Frame);
        if (dataSet == null)
        {
            return;
        }

        // The built labels are appended to the existing Labels collection rather than replacing
        // it.
        foreach (DicomLabel label in this.BuildLabels(true, Features))
        {
            ((Collection<DicomLabel>)this.Labels).Add(label);
        }

        // Flip and rotation are taken only when both attributes exist; otherwise the current flip
        // and rotate state are kept.
        if (dataSet[Keyword.ImageHorizontalFlip].Exists
            && dataSet[Keyword.ImageRotation].Exists
            && (Features & PresentationStateFeatures.SpatialTransformation) != 0)
        {
            string flip = dataSet[Keyword.ImageHorizontalFlip].String;
            int rotation = dataSet[Keyword.ImageRotation].GetFirstUInt16();
            switch (flip)
            {
                // Only the exact value "Y" flips; any other value resets to no flip.
                case "Y":
                    this.flipState = FlipState.FlipHorizontal;
                    break;
                default:
                    this.flipState = FlipState.DoNotFlip;
                    break;
            }

            // A rotation that is not a multiple of 90 leaves rotateState unchanged.
            if (rotation % 90 == 0)
            {
                // Reverses the rotation direction: 0 gives (8-0)%4 = 0, 90 gives 7%4 = 3, 180
                // gives 6%4 = 2, and 270 gives 5%4 = 1.
                this.rotateState = (RotateState)((8 - rotation / 90) % 4);
            }
        }

        if ((Features & PresentationStateFeatures.DisplayArea) != 0)
        {
            this.StretchMode = this.GetStretchMode(dataSet);
            if (this.StretchMode == StretchModes.NoStretch)
            {
                // In NoStretch mode the whole image rectangle is mapped through Matrix, and its
                // top-left corner becomes the scroll offset.
                Rectangle imageRectangle = new Rectangle(new Point(0, 0), this.Size);
                imageRectangle = ImageUtilities.TransformRectangle(Matrix, imageRectangle);
                this.Scroll = imageRectangle.Location;
                this.Zoom = DicomGlobal.Zoom(Matrix);
            }
        }

        if (dataSet[Keyword.ModalityLUTSequence].ExistsWithValue
            && (Features & PresentationStateFeatures.ModalityLUT) != 0)
        {
            // Only the first item of the modality LUT sequence is used.
            DicomDataSetCollection modalityLutDataCollection = dataSet[Keyword.ModalityLUTSequence].Value as DicomDataSetCollection;
            if (modalityLutDataCollection.Count > 0)
            {
                this.ExplicitModalityLUT = new LookupTable(modalityLutDataCollection[0]);
            }
        }

        if ((Features & PresentationStateFeatures.VOILUT) != 0)
        {
            // Window defaults are restored first, so if the state has no VOI values the image
            // falls back to its defaults rather than keeping earlier settings.
            this.ApplyWindowDefaults(false);
            DicomAttribute softcopySequence = dataSet[Keyword.SoftcopyVOILUTSequence];
            DicomDataSet activeVOILUT = this.FindDataSet(softcopySequence, true);
            if (activeVOILUT != null)
            {
                DicomAttribute windowCenter = activeVOILUT.GetAttributeByKeyword(Keyword.WindowCenter);
                DicomAttribute windowWidth = activeVOILUT.GetAttributeByKeyword(Keyword.WindowWidth);
                // Level and Width are set only when both the centre and the width carry values.
                if (windowCenter.ExistsWithValue && windowWidth.ExistsWithValue)
                {
                    this.Level = ImageUtilities.ParseFloat(windowCenter.GetValueAt(1));
                    this.Width = ImageUtilities.ParseFloat(windowWidth.GetValueAt(1));
                }

                if (activeVOILUT[Keyword.VOILUTSequence].Exists)
                {
                    DicomDataSetCollection VOILUTs = activeVOILUT[Keyword.VOILUTSequence].Value as DicomDataSetCollection;
                    // Only the first VOI LUT item is used.
                    if (VOILUTs.Count > 0)
                    {
                        DicomDataSet voiLutDataSet = VOILUTs[0];
                        this.ExplicitVOILUT = new LookupTable(voiLutDataSet);
                    }
                }
            }
        }

        if ((Features & PresentationStateFeatures.PresentationLUT) != 0)
        {
            if (dataSet[Keyword.PresentationLUTSequence].ExistsWithValue)
            {
                DicomDataSetCollection presentationLutDataCollection = dataSet[Keyword.PresentationLUTSequence].Value as DicomDataSetCollection;
                // Only the first presentation LUT item is used.
                if (presentationLutDataCollection.Count > 0)
                {
                    DicomDataSet dataset1 = presentationLutDataCollection[0];
                    this.ExplicitPresentationLUT = new LookupTable(dataset1);
                }
            }

            DicomAttribute attribute = dataSet[Keyword.PresentationLUTShape];
            bool inverse = false;
            if (attribute.ExistsWithValue)
            {
                inverse = attribute.String == "INVERSE";
            }
            // Inversion is the XOR of the INVERSE shape and a MONOCHROME1 source. INVERSE on
            // MONOCHROME2 gives true, INVERSE on MONOCHROME1 gives false, and a missing shape on
            // MONOCHROME1 gives true.
            this.Invert = inverse ^ (this.UncompressedPI == "MONOCHROME1");
        }

        // Overlay(s)
        if ((Features & PresentationStateFeatures.Overlays) != 0)
        {
            // Walks the 16 overlay repeating groups 6000 to 601E. For example, i = 15 gives 0x6000
            // + 30 = 0x601E.
            for (int i = 0; i < 16; i++)
            {
                // Overlay Activation Layer (60xx,1001)
                DicomAttribute attribute = dataSet[0x6000 + i * 2, 0x1001];
                if (!attribute.ExistsWithValue)
                {
                    continue;
                }

                // Visibility is forced on while the layer colour is looked up and is restored
                // afterwards, so the net effect of this loop is only a change of OverlayColour.
                bool previous = this.OverlayVisible[i];
                this.OverlayVisible[i] = true;

                string s = attribute.String;
                var layers = new DataSetHolder(dataSet);
                // Scans the layers until one whose name equals the activation layer is found; if
                // none matches, the overlay colour is left as it was.
                while (layers.Next() != null)
                {
                    if (layers.LayerName == s)
                    {
                        this.OverlayColour[i] = layers.LayerColour;
                        break;
                    }
                }
                this.OverlayVisible[i] = previous;
            }
        }
    }

    /// <summary>
    /// Returns the current StretchMode when there is no data set or the DisplayArea feature is off.
    /// "SCALE TO FIT" gives StretchCentred, and any other mode or a missing displayed area gives
    /// NoStretch.
    /// </summary>
    private StretchModes GetStretchMode(DicomDataSet dataSet)
    {
        if (dataSet == null)
        {
            return this.StretchMode;
        }
        if (!this.HasFeature(PresentationStateFeatures.DisplayArea))
        {
            return this.StretchMode;
        }
        DicomDataSet displayedArea = this.FindDataSet(dataSet[Keyword.DisplayedAreaSelectionSequence], true);
        if (displayedArea != null && displayedArea[Keyword.PresentationSizeMode].ToString() == "SCALE TO FIT")
        {
            return StretchModes.StretchCentred;
        }
        else
        {
            return StretchModes.NoStretch;
        }
    }

    /// <summary>
    /// Returns the first value of the Presentation Pixel Magnification Ratio; when the data set,
    /// the feature, the displayed area or the attribute is missing, it returns the current Zoom.
    /// </summary>
    private float ResolveZoom(DicomDataSet dataSet)
    {
        if (dataSet == null)
        {
            return this.Zoom;
        }
        if (!this.HasFeature(PresentationStateFeatures.DisplayArea))
        {
            return this.Zoom;
        }
        DicomDataSet displayedArea = this.FindDataSet(dataSet[Keyword.DisplayedAreaSelectionSequence], true);
        if (displayedArea == null)
        {
            return this.Zoom;
        }
        DicomAttribute attribute = displayedArea[Keyword.PresentationPixelMagnificationRatio];
        if (attribute.ExistsWithValue)
        {
            return attribute.GetFirstFloat();
        }
        return this.Zoom;
    }

    internal bool HasPendingChanges()
    {
        // Always reports no pending changes.
        return false;
    }

    /// <summary>
    /// Formats a value, falling back to the default format if the given one is invalid
    /// </summary>
    /// <param name="s">The value to format</param>
    /// <param name="Format">The format string</param>
    /// <returns>The formatted value</returns>
    internal string FormatValue(float s, string Format)
    {
        string value = "";
        try
        {
            // An invalid format string makes ToString throw; the catch then falls back to the
            // default formatting.
            value = s.ToString(Format);
        }
        catch
        {
            value = s.ToString();
        }
        return value;
    }

    /// <summary>
    /// Replaces each bracketed placeholder in a label's text by its value
    /// </summary>
    /// <param name="miText">The text holding the placeholders</param>
    /// <param name="matrix">The display transform</param>
    /// <param name="imageSize">The size of the display area</param>
    /// <param name="label">The label whose measurements are used</param>
    /// <returns>The expanded text</returns>
    internal string ExpandLabelText(string miText, Matrix matrix, Size imageSize, DicomLabel label)
    {
        const ushort DecimalStringVr = 0x4453; // "DS"

        Match match;
        // Each pass finds the first bracketed token and replaces only that occurrence, so the loop
        // ends once no "[...]" remains in the text.
        while ((match = Regex.Match(miText, @"\[[^\]]+\]")).Success)
        {
            string x = match.Captures[0].Value;
            // Strips the brackets and splits on '/'. For example, "[(0028,0030)/0.00]" gives the
            // name "(0028,0030)" and the format "0.00".
            string[] splitList = x.Substring(1, x.Length - 2).Split('/');
            string name = splitList[0];
            string format = "";
            if (splitList.Length > 1)
            {
                format = splitList[1];
            }

            // Names that no branch resolves are shown as "???".
            object value = "???";
            // The match pattern requires at least one character inside the brackets, so name is
            // never empty.
            char first = name.ToCharArray()[0];
            if (first == '$')
            {
                if (name.ToUpper().StartsWith("$MAG"))
                {
                    value = "";
                    float zoom = DicomGlobal.Zoom(matrix);
                    string[] splitListB = name.Trim().ToUpper().Split(',');
                    // "$MAGP" gives the zoom as a percentage with a "%" suffix; any other
                    // "$MAG..." name gives the plain factor.
                    if (splitListB[0] == "$MAGP")
                    {
                        zoom *= 100f;
                        value = "%";
                    }
                    if (splitListB.Length > 1)
                    {
                        // An optional pattern after a comma, such as "0.00", sets the number of
                        // decimals, counted after the dot and capped at 4. For example,
                        // "[$MAGP,0.0]" at a zoom of 1.5 gives 150 rounded to 1 place, shown as
                        // "150%".
                        Match match1 = Regex.Match(splitListB[1].Trim(), "^[0]+(.[0]+)?$");
                        if (match1.Success)
                        {
                            int count = Math.Min(
                                match1.Value
                                    .SkipWhile(c => c != '.')
                                    .Skip(1)
                                    .Count(), 4);
                            zoom = (float)Math.Round(zoom, count);
                        }
                    }
                    value = string.Concat(InvariantFormatting.ToInvariantString(zoom, ""), value);
                }

                if ((name.ToUpper() == "$PARENTLENGTH") || (name.ToUpper() == "$PARENTUNITS"))
                {
                    // Picks the transform matching the label's effective scale mode from those
                    // built for the display rectangle, then measures the label's scaled length
                    // with it.
                    Matrix transform = this.BuildTransforms(new Rectangle(Point.Empty, imageSize), matrix)[(int)label.GetEffectiveScaleMode()];
                    string units;
                    float length = label.MeasureScaledLength(DicomLabel.ExecutionStep.End, this, transform, matrix, default(Size), out units);
                    if (name.ToUpper() == "$PARENTLENGTH")
                    {
                        // The length is stored as a float so that the format part is applied to it
                        // below.
                        value = length;
                    }
                    else
                    {
                        value = units;
                    }
                }
            }
            else if (first == '(')
            {
                // A hex tag such as "(0028,0030)" looks up that attribute in DataSet. When a
                // format is given, float, double and DS string values are converted to float so
                // the format can apply.
                Match tagMatch = Regex.Match(name, @"\(([a-fA-F0-9]{1,4}),([a-fA-F0-9]{1,4})\)");
                if (tagMatch.Success)
                {
                    try
                    {
                        int group = ushort.Parse(tagMatch.Groups[1].Value, NumberStyles.AllowHexSpecifier);
                        int element = ushort.Parse(tagMatch.Groups[2].Value, NumberStyles.AllowHexSpecifier);
                        value = DataSet[group, element];
                        DicomAttribute attribute = value as DicomAttribute;
                        if (attribute != null && format != "")
                        {
                            if (attribute.Value is float
                                || attribute.Value is double
                                || (attribute.ValueRepresentation == DecimalStringVr && attribute.Value is string))
                            {
                                value = Convert.ToSingle(attribute.Value, CultureInfo.InvariantCulture);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                try
                {
                    // Other names are read as properties of this image by reflection, but only
                    // when IsVoiKeyword allows them; a failure leaves "???".
                    if (this.IsVoiKeyword(name))
                    {
                        value = this.GetType().InvokeMember(name, BindingFlags.GetProperty, null, this, null);
                    }
                }
                catch
                {
                }
            }

            if (value is float)
            {
                // Floats are formatted with the invariant culture, using the format part if one
                // was given.
                value = InvariantFormatting.ToInvariantString((float)value, format);
            }

            Regex tokenExpression = new Regex(Regex.Escape(x));
            string text = Convert.ToString(value);
            // '$' is doubled because Regex.Replace treats '$' in the replacement text as a
            // substitution marker.
            text = text.Replace("$", "$$");
            // Replaces only the first occurrence, starting from position 0, which matches the
            // token found on this pass.
            miText = tokenExpression.Replace(miText, text, 1, 0);
        }
        return miText;
    }

    /// <summary>
    /// Determines whether a label is valid for this kind of image
    /// </summary>
    /// <param name="Label">The label to check</param>
    /// <returns><c>true</c> if the label can be shown on this image</returns>
    protected internal virtual bool IsLabelValid(DicomLabel Label)
    {
        // The XOR lets a 2D image accept only labels whose scale mode is not Image3D, and a
        // DicomImage3D accept only Image3D labels.
        return (!(this is DicomImage3D)) ^ (Label.ScaleMode == ScaleMode.Image3D);
    }

    /// <summary>
    /// Names are compared in upper case. "WIDTH" is refused unless a level override exists. Once
    /// defaults are applied, every other name is allowed. Before that, every name except "LEVEL" is
    /// allowed, so "Level" returns false while "Zoom" returns true.
    /// </summary>
    private bool IsVoiKeyword(string pid)
    {
        pid = pid.ToUpper();
        if (!this.hasLevelOverride && pid == "WIDTH")
        {
            return false;
        }
        if (this.defaultsApplied)
        {
            return true;
        }
        return pid != "LEVEL";
    }
    #endregion
}
