/*
 * Applies a presentation-state dataset for the current frame to this image's display settings and
 * expands text tokens for annotation labels. PresentationStateToCurrent fetches the frame's
 * dataset and then, for each flag set in Features, copies one group of settings: flip and
 * rotation, stretch mode, scroll and zoom taken from the supplied matrix, the modality LUT, window
 * values and VOI LUT, the presentation LUT with inversion, and overlay colours. ExpandLabelTokens
 * replaces bracketed tokens in label text one at a time with magnification, attribute values or
 * property values, and formats floats through FormatValue.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using System.Reflection;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomImage : System.IDisposable
    {
        /// <summary>Applies the settings of the presentation state to the current display</summary>
        /// <param name="Matrix">Current graphics matrix</param>
        /// <param name="Features">Features of the presentation state to use</param>
        public void PresentationStateToCurrent(System.Drawing.Drawing2D.Matrix Matrix, WelroVo.Enums.PresentationStateFeatures Features)
        {
            // When the frame has no dataset the method returns before labels are built, leaving
            // every display setting as it was.
            DicomDataSet frameDataSet = this.GetFrameDataSet(Frame);
            if (frameDataSet == null)
            {
                return;
            }
            // Labels are rebuilt before any feature check, so this runs whenever a frame dataset
            // exists, whatever the flags are.
            this.BuildLabels(Labels, true, Features);

            // Spatial transforms apply only when both the flip and the rotation attributes are
            // present; if either is missing, flipState and rotateState keep their current values.
            if (frameDataSet[Keyword.ImageHorizontalFlip].Exists && frameDataSet[Keyword.ImageRotation].Exists && ((int)Features & (int)PresentationStateFeatures.UseSpatialTransforms) > 0)
            {
                string flip = frameDataSet[Keyword.ImageHorizontalFlip].Value.ToString();
                int rotation = Convert.ToInt32(frameDataSet[Keyword.ImageRotation].Value);
                // Only the exact string "Y" turns on the horizontal flip; any other value clears
                // it.
                switch (flip)
                {
                    case "Y":
                        flipState = WelroVo.Enums.FlipState.doFlipHorizontal;
                        break;

                    default:
                        flipState = WelroVo.Enums.FlipState.doFlipNone;
                        break;
                }
                // Rotations of 90, 180 and 270 map to right, 180 and left. Any other number,
                // including 0, resets the image to normal orientation.
                switch (rotation)
                {
                    case 90:
                        rotateState = WelroVo.Enums.RotateState.doRotateRight;
                        break;

                    case 180:
                        rotateState = WelroVo.Enums.RotateState.doRotate180;
                        break;

                    case 270:
                        rotateState = WelroVo.Enums.RotateState.doRotateLeft;
                        break;

                    default:
                        rotateState = WelroVo.Enums.RotateState.doRotateNormal;
                        break;
                }
            }

            if (((int)Features & (int)PresentationStateFeatures.UseDisplayAttributes) > 0)
            {
                // A displayed-area mode of "SCALE TO FIT" gives centred stretching; any other mode
                // gives no stretching.
                StretchMode = this.GetStretchMode(frameDataSet);
                // A rectangle from the origin to Size is passed through the current matrix, and
                // the transformed rectangle's top-left corner becomes the scroll offset.
                System.Drawing.Rectangle area = DicomUtilities.CreateRectangle(new Point(0, 0), Size);
                area = DicomUtilities.TransformRectangle(Matrix, area, true);
                Scroll = area.Location;
                Zoom = DicomGlobal.Zoom(Matrix);
            }

            if (frameDataSet[Keyword.ModalityLUTSequence].ExistsWithValue && ((int)Features & (int)PresentationStateFeatures.UsePixelTransforms) > 0)
            {
                // Only the first item of the sequence is turned into a lookup table. An empty
                // sequence leaves ExplicitModalityLUT unchanged.
                DicomDataSetCollection modalitySequence = frameDataSet[Keyword.ModalityLUTSequence].Value as DicomDataSetCollection;
                if (modalitySequence.Count > 0)
                {
                    DicomDataSet modalityItem = modalitySequence[0];
                    ExplicitModalityLUT = new LookupTable(modalityItem);
                }
            }

            if (((int)Features & (int)PresentationStateFeatures.UsePresentationAttributes) > 0)
            {
                // Window defaults are applied first, so they stay in effect when the softcopy VOI
                // data is absent or incomplete. Explicit values found below then overwrite them.
                ApplyWindowDefaults(false);
                DicomAttribute softcopyVoi = frameDataSet[Keyword.SoftcopyVOILUTSequence];
                DicomDataSet voiDataSet = this.ResolveDataSet(softcopyVoi, true);
                if (voiDataSet != null)
                {
                    DicomAttribute center = voiDataSet.LookupAttribute(Keyword.WindowCenter);
                    DicomAttribute width = voiDataSet.LookupAttribute(Keyword.WindowWidth);
                    // Level and Width are set only when both centre and width carry values. A lone
                    // centre or a lone width is ignored.
                    if (center.ExistsWithValue && width.ExistsWithValue)
                    {
                        Level = DicomUtilities.ParseFloat(center.GetValueAt(1));
                        Width = DicomUtilities.ParseFloat(width.GetValueAt(1));
                    }
                    // The VOI LUT is read independently of the window values, so a dataset can
                    // supply a window, a LUT, or both.
                    if (voiDataSet[Keyword.VOILUTSequence].Exists)
                    {
                        DicomDataSetCollection voiSequence = voiDataSet[Keyword.VOILUTSequence].Value as DicomDataSetCollection;
                        if (voiSequence.Count > 0)
                        {
                            DicomDataSet voiItem = voiSequence[0];
                            ExplicitVOILUT = new LookupTable(voiItem);
                        }
                    }
                }
            }

            if (((int)Features & (int)PresentationStateFeatures.UsePresentationLUT) > 0)
            {
                if (frameDataSet[Keyword.PresentationLUTSequence].ExistsWithValue)
                {
                    DicomDataSetCollection presentationSequence = frameDataSet[Keyword.PresentationLUTSequence].Value as DicomDataSetCollection;
                    if (presentationSequence.Count > 0)
                    {
                        DicomDataSet presentationItem = presentationSequence[0];
                        ExplicitPresentationLUT = new LookupTable(presentationItem);
                    }
                }
                // An absent PresentationLUTShape counts as not inverse.
                DicomAttribute shape = frameDataSet[Keyword.PresentationLUTShape];
                bool inverse = false;
                if (shape.ExistsWithValue)
                {
                    inverse = shape.String == "INVERSE";
                }
                bool invert = inverse;
                // The XOR makes an INVERSE shape and MONOCHROME1 pixel data cancel each other. For
                // example, INVERSE with MONOCHROME1 gives Invert = false, while INVERSE with
                // MONOCHROME2 gives true.
                invert ^= UncompressedPI == "MONOCHROME1";
                Invert = invert;
            }

            if (((int)Features & (int)PresentationStateFeatures.UseOverlays) > 0)
            {
                int overlay;
                // Overlay groups are spaced two apart, so overlay 3 reads group 0x6006, element
                // 0x1001 (the overlay activation layer).
                for (overlay = 0; overlay < 16; overlay++)
                {
                    DicomAttribute activationLayer = frameDataSet[0x6000 + overlay * 0x0002, 0x1001];
                    if (activationLayer.ExistsWithValue)
                    {
                        // The overlay is marked visible only while the reader scans for a matching
                        // layer name. Its earlier visibility is restored afterwards, so this loop
                        // changes only OverlayColour.
                        bool wasVisible = OverlayVisible[overlay];
                        OverlayVisible[overlay] = true;
                        string layerName = activationLayer.String;
                        DataSetReader reader = new DataSetReader(frameDataSet);
                        while (reader.Read() != null)
                        {
                            // The first entry whose name equals the activation layer supplies the
                            // colour. If nothing matches, the colour is left as it was.
                            if (reader.Name == layerName)
                            {
                                OverlayColour[overlay] = reader.Colour;
                                break;
                            }
                        }
                        OverlayVisible[overlay] = wasVisible;
                    }
                }
            }
        }

        /// <summary>
        /// The displayed-area item is resolved from the selection sequence. A missing item gives
        /// StretchModes.None.
        /// </summary>
        private WelroVo.Enums.StretchModes GetStretchMode(DicomDataSet dataSet)
        {
            DicomDataSet displayedArea = this.ResolveDataSet(dataSet[Keyword.DisplayedAreaSelectionSequence], true);
            if (displayedArea != null && displayedArea[Keyword.PresentationSizeMode].ToString() == "SCALE TO FIT")
            {
                return WelroVo.Enums.StretchModes.StretchCentred;
            }
            return WelroVo.Enums.StretchModes.None;
        }

        internal bool IsZoomLocked()
        {
            // Always returns false, so callers never see a locked zoom.
            return false;
        }

        internal string FormatValue(float value, string format)
        {
            string text = "";
            try
            {
                // An invalid format string makes float.ToString throw, and the catch then falls
                // back to the default format. For example, 1.5f with "0.00" gives "1.50".
                text = value.ToString(format);
            }
            catch
            {
                text = value.ToString();
            }
            return text;
        }

        internal string ExpandLabelTokens(string text, System.Drawing.Drawing2D.Matrix matrix)
        {
            System.Text.RegularExpressions.Match match;
            // Each pass finds the first bracketed token and replaces only that one occurrence,
            // then searches again. Expansion ends when no "[...]" remains.
            while ((match = System.Text.RegularExpressions.Regex.Match(text, @"\[[^\]]+\]")).Success)
            {
                string token = match.Captures[0].Value;
                // Brackets are removed and the text is split on '/': "[$MAG/0.0]" gives name
                // "$MAG" and format "0.0".
                string[] parts = token.Substring(1, token.Length - 2).Split('/');
                string name = parts[0];
                string format = "";
                if (parts.Length > 1)
                {
                    format = parts[1];
                }
                // Unrecognised names and tokens that fail in the try blocks below are replaced
                // with "???".
                object value = "???";
                char first = name.ToCharArray()[0];
                if (first == '$')
                {
                    if (name.ToUpper() == "$MAG")
                    {
                        value = DicomGlobal.Zoom(matrix);
                    }
                }
                else if (first == '(')
                {
                    // Tag tokens take the form "(gggg,eeee)" with one to four hex digits in each
                    // part, so "(0028,1050)" reads group 0x0028, element 0x1050.
                    System.Text.RegularExpressions.Match tag = System.Text.RegularExpressions.Regex.Match(name, "\\(([a-fA-F0-9]{1,4}),([a-fA-F0-9]{1,4})\\)");
                    if (tag.Success)
                    {
                        try
                        {
                            value = DataSet[(int)ushort.Parse(name.Substring(tag.Groups[1].Index, tag.Groups[1].Length), System.Globalization.NumberStyles.AllowHexSpecifier), (int)ushort.Parse(name.Substring(tag.Groups[2].Index, tag.Groups[2].Length), System.Globalization.NumberStyles.AllowHexSpecifier)];
                            // A numeric conversion happens only when a format was given, so
                            // formatted tokens pass through FormatValue. Without a format, the
                            // attribute object itself is converted to text.
                            if (value is DicomAttribute && format != "")
                            {
                                DicomAttribute attribute = value as DicomAttribute;
                                // Values are converted to float when they are float or double, or
                                // when they are strings and the attribute's Reader equals 0x4453.
                                if (attribute.Value.GetType() == typeof(System.Single)
                                    || attribute.Value.GetType() == typeof(System.Double)
                                    || (attribute.Reader == (ushort)0x4453 && attribute.Value.GetType() == typeof(System.String)))
                                {
                                    value = System.Convert.ToSingle(attribute.Value);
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
                        if (this.IsWindowProperty(name))
                        {
                            // Other names are read by reflection as public properties of this
                            // object. An unknown property throws, and the catch keeps "???".
                            value = GetType().InvokeMember(name, BindingFlags.GetProperty, null, this, null);
                        }
                        else
                        {
                            value = "???";
                        }
                    }
                    catch
                    {
                    }
                }
                if (value.GetType() == typeof(float))
                {
                    value = this.FormatValue((float)value, format);
                }
                // Regex.Escape makes the token's brackets and parentheses match literally.
                System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex(System.Text.RegularExpressions.Regex.Escape(token));
                string strNewValue = Convert.ToString(value);
                // "$" is doubled because Regex.Replace treats "$" in a replacement string as the
                // start of a substitution.
                strNewValue = strNewValue.Replace("$", "$$");
                text = rgx.Replace(text, strNewValue, 1, 0);
            }
            return text;
        }

        protected internal virtual bool IsLabelValid(DicomLabel Label)
        {
            // A label is valid when the image's 3D-ness matches the label's scale mode. A 2D image
            // accepts any mode except Image3D, and a DicomImage3D accepts only Image3D.
            return (!(this is DicomImage3D)) ^ Label.ScaleMode == WelroVo.Enums.ScaleMode.Image3D;
        }

        private bool IsWindowProperty(string name)
        {
            name = name.ToUpper();
            // Returns false for "WIDTH" unless isInverted is set, and false for "LEVEL" unless
            // isMirrored is set. Every other name is treated as a property to read.
            if (!this.isInverted && name == "WIDTH")
            {
                return false;
            }
            if (!this.isMirrored && name == "LEVEL")
            {
                return false;
            }
            return true;
        }

        /// <summary>Generates annotation text from a format string</summary>
        /// <param name="format">Format string</param>
        /// <returns>Returns the generated text</returns>
        public string OrientationText(string format)
        {
            // Text is built with an identity matrix and a 1x1 size in image scale mode, so the
            // result does not depend on the current view transform.
            return this.GetAnnotationText(format, WelroVo.Enums.ScaleMode.doLabelScaleImage, new Matrix(), new Size(1, 1));
        }
    }
}
