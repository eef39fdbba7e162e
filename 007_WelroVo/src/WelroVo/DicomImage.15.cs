/*
 * Expands bracketed tokens in label text into values taken from the image. Tokens can be the
 * magnification derived from the view transform, a label's length or units from its tick-spacing
 * calculation, a data set attribute addressed by hex group and element, or a property read by
 * reflection. FormatLabelText replaces one token per pass until no bracketed token remains. The
 * file also matches labels to 2D or 3D images and builds orientation text with an identity
 * transform and a 1x1 size.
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
        internal string FormatLabelText(string text, Matrix transform, Size size, DicomLabel label)
        {
            Match token;
            // Each pass finds the first "[...]" token, works out its value, and swaps in that
            // value. The loop ends when no bracketed text is left.
            while ((token = Regex.Match(text, "\\[[^\\]]+\\]")).Success)
            {
                string tokenText = token.Captures[0].Value;
                // The brackets are stripped and the rest is split on '/'. For "[Width/F1]", name
                // is "Width" and format is "F1"; anything after a second slash is ignored.
                string[] parts = tokenText.Substring(1, tokenText.Length - 2).Split(new char[] { '/' });
                string name = parts[0];
                string format = "";
                if (parts.Length > 1)
                    format = parts[1];

                object value = "???";
                // The regex needs at least one character inside the brackets, so index 0 always
                // exists.
                char first = name.ToCharArray()[0];

                if (first == '$')
                {
                    if (name.ToUpper().StartsWith("$MAG"))
                    {
                        string suffix = "";
                        float zoom = DicomGlobal.Zoom(transform);
                        string[] magParts = name.Trim().ToUpper().Split(new char[] { ',' });
                        if (magParts[0] == "$MAGP")
                        {
                            // $MAGP reports a percentage, so a zoom of 1.5 becomes "150%".
                            zoom *= 100f;
                            suffix = "%";
                        }

                        Match decimals;
                        if (magParts.Length > 1 && (decimals = Regex.Match(magParts[1].Trim(), "^[0]+(.[0]+)?$")).Success)
                        {
                            // The digits after the separator set the rounding, capped at 4.
                            // "$MAG,0.00" has two digits, so 1.2345 becomes 1.23.
                            int digits = Math.Min(decimals.Value.SkipWhile(c => c != '.').Skip(1).Count(), 4);
                            zoom = (float)Math.Round((double)zoom, digits);
                        }

                        value = InvariantFormatExtensions.ToInvariantString(zoom, "") + suffix;
                    }
                    else if (name.ToUpper() == "$PARENTLENGTH" || name.ToUpper() == "$PARENTUNITS")
                    {
                        // CreateTransforms returns an array that is indexed by the label's
                        // effective scale mode.
                        Matrix labelTransform = CreateTransforms(new Rectangle(Point.Empty, size), transform)[(int)label.GetEffectiveScaleMode()];
                        string units;
                        float length = label.CalculateTickSpacing(DicomLabel.LengthUnits.Diagonal, this, labelTransform, transform, default(Size), out units);
                        if (name.ToUpper() == "$PARENTLENGTH")
                            value = length;
                        else
                            value = units;
                    }
                }
                else if (first == '(')
                {
                    // For example "(0028,0030)" gives group 0x0028 and element 0x0030. A failed
                    // lookup is swallowed and value stays "???".
                    Match tag = Regex.Match(name, "\\(([a-fA-F0-9]{1,4}),([a-fA-F0-9]{1,4})\\)");
                    if (tag.Success)
                    {
                        try
                        {
                            value = DataSet[ushort.Parse(tag.Groups[1].Value, NumberStyles.AllowHexSpecifier), ushort.Parse(tag.Groups[2].Value, NumberStyles.AllowHexSpecifier)];
                            DicomAttribute attribute = value as DicomAttribute;
                            // A numeric value is converted to float only when a format is given,
                            // so the float branch below can apply that format.
                            if (attribute != null && format != "")
                            {
                                // 0x4453 is the DS (decimal string) value representation
                                if (attribute.Value is float || attribute.Value is double || (attribute.VRType == 0x4453 && attribute.Value is string))
                                    value = Convert.ToSingle(attribute.Value, CultureInfo.InvariantCulture);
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
                        // Accepted names are read as a property of this object through reflection.
                        // If that throws, value stays "???".
                        if (IsWindowingParameter(name))
                            value = GetType().InvokeMember(name, BindingFlags.GetProperty, null, this, null);
                        else
                            value = "???";
                    }
                    catch
                    {
                    }
                }

                if (value is float)
                    value = InvariantFormatExtensions.ToInvariantString((float)value, format);

                string replacement = Convert.ToString(value);
                // "$" is doubled because Regex.Replace treats "$" as a substitution marker.
                replacement = replacement.Replace("$", "$$");
                // The token is escaped so it matches literally. A count of 1 from position 0
                // replaces only the first occurrence, which is the token just matched.
                Regex tokenRegex = new Regex(Regex.Escape(tokenText));
                text = tokenRegex.Replace(text, replacement, 1, 0);
            }
            return text;
        }

        protected internal virtual bool IsLabelValid ( DicomLabel Label )
        {
            // A 3D image accepts only Image3D labels. Any other image accepts every mode except
            // Image3D.
            return !( this is DicomImage3D ) ^ ( Label.ScaleMode == ScaleMode.Image3D );
        }

        private bool IsWindowingParameter(string name)
        {
            name = name.ToUpper();
            // WIDTH is rejected while isDirty is false, and LEVEL is rejected while
            // hideAnnotations is false. Every other name is accepted.
            if (!isDirty && name == "WIDTH")
                return false;
            if (!hideAnnotations && name == "LEVEL")
                return false;
            return true;
        }

        public string OrientationText(string format)
        {
            ScaleMode scaleMode = ScaleMode.doLabelScaleImage;
            Matrix transform = new Matrix();
            Size size = new Size(1, 1);
            return GetOrientationText(format, scaleMode, transform, size);
        }
    }
}
