/*
 * Expands bracketed placeholders in DICOM image label text into values taken from the image.
 * FormatText finds the first "[name/format]" token and resolves its name in one of three ways: a
 * '$' keyword for magnification or parent measurement, a hexadecimal "(group,element)" tag read
 * from DataSet, or a property read by reflection. It then substitutes the result and scans again.
 * IsWindowProperty limits which names reflection may read.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using WelroVo.Enums;

namespace WelroVo
{
public partial class DicomImage : IDisposable
{
    /// <summary>
    /// Returns text with every bracket token replaced, and a name that cannot be resolved becomes
    /// "???". size and label are used only by the $PARENT keywords.
    /// </summary>
    internal string FormatText(string text, Matrix transform, Size size, DicomLabel label)
    {
        Match match;
        while ((match = Regex.Match(text, @"\[[^\]]+\]")).Success)
        {
            string token = match.Captures[0].Value;
            // Only the first two slash-separated parts are used, so "[(0028,0030)/0.00]" gives
            // name "(0028,0030)" and format "0.00".
            string[] parts = token.Substring(1, token.Length - 2).Split(new char[] { '/' });
            string name = parts[0];
            string format = "";
            if (parts.Length > 1)
            {
                format = parts[1];
            }

            object value = "???";
            // The pattern requires at least one character between the brackets, but name is
            // still empty when only a format part is given, as in "[/fmt]".
            char first = name.Length > 0 ? name[0] : '\0';

            if (first == '$')
            {
                if (name.ToUpper().StartsWith("$MAG"))
                {
                    value = "";
                    float zoom = DicomGlobal.Zoom(transform);
                    string[] magParts = name.Trim().ToUpper().Split(new char[] { ',' });
                    if (magParts[0] == "$MAGP")
                    {
                        zoom *= 100f;
                        value = "%";
                    }
                    if (magParts.Length > 1)
                    {
                        // The number of digits after the point sets the rounding, capped at 4.
                        // "0.00" gives 2, so a zoom of 1.2345 becomes 1.23.
                        Match decimals = Regex.Match(magParts[1].Trim(), "^[0]+(.[0]+)?$");
                        if (decimals.Success)
                        {
                            int digits = Math.Min(decimals.Value.SkipWhile(c => c != '.').Skip(1).Count(), 4);
                            zoom = (float)Math.Round((double)zoom, digits);
                        }
                    }
                    // $MAGP with a zoom of 1.5 yields "150" followed by "%", while plain $MAG
                    // yields "1.5" with no suffix.
                    value = DicomReader.ToFormattedString(zoom, "") + value;
                }
                else if (name.ToUpper() == "$PARENTLENGTH" || name.ToUpper() == "$PARENTUNITS")
                {
                    // Transforms are built for a rectangle of the given size at the origin. The
                    // one indexed by the label's effective scale mode drives the measurement.
                    Matrix labelTransform = CreateTransforms(new Rectangle(Point.Empty, size), transform)[(int)label.GetEffectiveScaleMode()];
                    string units;
                    float length = label.MeasureScaledLength(DicomLabel.ExecutionStep.End, this, labelTransform, transform, default(Size), out units);
                    if (name.ToUpper() == "$PARENTLENGTH")
                    {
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
                // Group and element each take one to four hex digits, so "(28,30)" reads the same
                // tag as "(0028,0030)".
                Match tag = Regex.Match(name, @"\(([a-fA-F0-9]{1,4}),([a-fA-F0-9]{1,4})\)");
                if (tag.Success)
                {
                    try
                    {
                        value = DataSet[ushort.Parse(tag.Groups[1].Value, NumberStyles.AllowHexSpecifier), ushort.Parse(tag.Groups[2].Value, NumberStyles.AllowHexSpecifier)];
                        DicomAttribute attribute = value as DicomAttribute;
                        if (attribute != null && format != "")
                        {
                            // 0x4453 is the DS (decimal string) value representation
                            bool isNumeric = attribute.Value is float
                                || attribute.Value is double
                                || (attribute.VRType == 0x4453 && attribute.Value is string);
                            if (isNumeric)
                            {
                                bool preserveDouble;
                                if (DicomGlobal.PreserveDoublePrecision)
                                {
                                    // An empty list gives double precision to every attribute;
                                    // otherwise only listed keywords qualify.
                                    preserveDouble = DicomGlobal.DoublePrecisionDSAttributes.Count == 0
                                        || DicomGlobal.DoublePrecisionDSAttributes.Contains(attribute.KeywordCode);
                                }
                                else
                                {
                                    preserveDouble = false;
                                }

                                if (value is double && preserveDouble)
                                {
                                    value = Convert.ToDouble(attribute.Value, CultureInfo.InvariantCulture);
                                }
                                else
                                {
                                    value = Convert.ToSingle(attribute.Value, CultureInfo.InvariantCulture);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed lookup or conversion is logged, and value keeps whatever it
                        // held last.
                        global::Logger.LogException(null, ex, "Error in FormattedText");
                    }
                }
            }
            else
            {
                try
                {
                    if (IsWindowProperty(name))
                    {
                        // The lookup uses the token name unchanged, so it must match a property of
                        // this instance, such as "[Width]".
                        value = GetType().InvokeMember(name, BindingFlags.GetProperty, null, this, null);
                    }
                    else
                    {
                        value = "???";
                    }
                }
                catch (Exception ex)
                {
                    global::Logger.LogException(null, ex, "Error in FormattedText");
                }
            }

            // Float results, including a $PARENTLENGTH length and converted numeric attributes,
            // are formatted with the token's format part.
            if (value is float)
            {
                value = DicomReader.ToFormattedString((float)value, format);
            }

            Regex tokenPattern = new Regex(Regex.Escape(token));
            string replacement = Convert.ToString(value);
            // Regex.Replace treats "$" in a replacement as a substitution marker, so each literal
            // dollar sign is doubled.
            replacement = replacement.Replace("$", "$$");
            // Only the first occurrence is replaced, and repeated identical tokens are handled on
            // later passes.
            text = tokenPattern.Replace(text, replacement, 1, 0);
        }
        return text;
    }

    protected internal virtual bool IsLabelValid(DicomLabel Label)
    {
        // Exclusive or: the label is valid when a 3D image has an Image3D label or a non-3D image
        // has any other scale mode.
        return !(this is DicomImage3D) ^ Label.ScaleMode == WelroVo.Enums.ScaleMode.Image3D;
    }

    private bool IsWindowProperty(string name)
    {
        name = name.ToUpper();
        // "WIDTH" is refused while the area is not dirty. Otherwise an explicit level allows every
        // name, and without one only "LEVEL" is refused.
        if (!this.areaDirty && name == "WIDTH")
        {
            return false;
        }
        if (this.hasExplicitLevel)
        {
            return true;
        }
        return name != "LEVEL";
    }

    public string OrientationText(string format)
    {
        // An identity matrix and a 1 by 1 size produce the label without any display transform.
        return this.BuildOrientationLabel(format, ScaleMode.doLabelScaleImage, new Matrix(), new Size(1, 1));
    }
}
}
