/*
 * Expands bracketed macros in label text into values taken from the image. FormatText repeatedly
 * finds a "[...]" macro, resolves it and replaces it: $MAG and $MAGP give the zoom of the matrix,
 * $PARENTLENGTH and $PARENTUNITS measure the label's tick, "(gggg,eeee)" reads a DataSet element,
 * and any other name is read as a property through reflection, gated by IsReflectableName. Float
 * results pass through FormatFloat with the optional "/format" part.
 */
#region Using Directives

using System;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using WelroVo;
using WelroVo.Enums;

#endregion Using Directives

namespace WelroVo
{
	public partial class DicomImage : IDisposable
	{
		internal string FormatText(string expr, Matrix m, Size size, DicomLabel Label)
		{
			Match mc;

			// Each pass replaces one macro, so the loop ends once no bracketed text remains.
			while ((mc = Regex.Match(expr, @"\[[^\]]+\]")).Success)
			{
				string buffer = mc.Value;
				string macro = buffer.Substring(1, buffer.Length - 2);
				// For example, "(0010,0020)/F2" gives pattern "(0010,0020)" and format "F2".
				var options = macro.Split('/');
				string pattern = options[0]; //minus any format options
				string format = "";
				if (options.Length > 1) format = options[1];

				//retrieve value for macro
				object val = "???";
				// An empty macro "[]" cannot match, but the pattern can still be empty when only a
				// format part is given, as in "[/fmt]".
				char first = pattern.Length > 0 ? pattern[0] : '\0';
				if (first == '$')
				{
					if (pattern.ToUpper().StartsWith("$MAG"))
					{
						val = "";
						float z = DicomGlobal.Zoom(m);
						string[] MACRO = pattern.Trim().ToUpper().Split(',');
						switch (MACRO[0])
						{
							case "$MAGP":
								z = z * 100.0f;
								// The "%" is kept as a suffix and appended after the number.
								val = "%";
								break;

							case "$MAG":
								//value stays as is
								break;
						}
						if (MACRO.Length > 1)
						{
							Match m1;
							if ((m1 = Regex.Match(MACRO[1].Trim(), @"^[0]+(.[0]+)?$")).Success)
							{
								// Counts the zeros after the separator, capped at 4: with
								// "$MAGP,0.00", zoom 1.2345 becomes 123.45 and the text becomes
								// "123.45%".
								int decimals = Math.Min(m1.Value.SkipWhile(x => x != '.').Skip(1).Count(), 4);
								z = (float)Math.Round((double)z, decimals);
							}
						}
						val = z.ToString() + val;
					}
					else if (pattern.ToUpper() == "$PARENTLENGTH" || pattern.ToUpper() == "$PARENTUNITS")
					{
						// Uses the scale matrix that matches the label's effective scale mode.
						Matrix labelMatrix = GetScaleMatrices(new Rectangle(Point.Empty, size), m)[(int)Label.GetEffectiveScaleMode()];
						string units;
						float length = Label.MeasureTick(DicomLabel.LabelStateKind.Scaled, this, labelMatrix, m, default(Size), out units);
						if (pattern.ToUpper() == "$PARENTLENGTH")
							val = length;
						else
							val = units;
					}
				}
				else if (first == '(')
				{
					Match tag = Regex.Match(pattern, @"\(([a-fA-F0-9]{1,4}),([a-fA-F0-9]{1,4})\)");
					if (tag.Success)
					{
						try
						{
							// Both groups are parsed as hex; any failure leaves "???".
							object attr = DataSet[ushort.Parse(tag.Groups[1].Value, System.Globalization.NumberStyles.AllowHexSpecifier), ushort.Parse(tag.Groups[2].Value, System.Globalization.NumberStyles.AllowHexSpecifier)];
							val = attr;
							// Only with a format, and only for float, double or string values with
							// representation 0x4453, so FormatFloat can apply.
							if (attr is DicomAttribute && format != "" && ((attr as DicomAttribute).Value is Single || (attr as DicomAttribute).Value is Double || ((attr as DicomAttribute).ValueRepresentation == 0x4453 && (attr as DicomAttribute).Value is string)))
							{
								val = Convert.ToSingle((attr as DicomAttribute).Value);
							}
						}
						catch
						{ }
					}
				}
				else
				{
					try
					{
						if (IsReflectableName(pattern))
						{
							val = GetType().InvokeMember(pattern, BindingFlags.GetProperty, null, this, null);
						}
					}
					catch
					{ }
				}

				if (val is float)
					val = FormatFloat((float)val, format);

				// The escaped pattern matches the brackets literally. The "$" is doubled so it is
				// not read as a substitution.
				var MatchExpr = new Regex(Regex.Escape(buffer));
				expr = MatchExpr.Replace(expr, Convert.ToString(val).Replace("$", "$$"), 1);
			}

			return expr;
		}

		/// <summary>
		/// Valid when the image is 3D exactly when the label's mode is Image3D.
		/// </summary>
		protected internal virtual Boolean IsLabelValid(DicomLabel Label) => !(this is DicomImage3D) ^ (Label.ScaleMode == ScaleMode.Image3D);

		/// <summary>
		/// Case-insensitive; "WIDTH" is refused until the level is checked, and "LEVEL" is refused
		/// unless it is overridden.
		/// </summary>
		bool IsReflectableName(string name)
		{
			name = name.ToUpper();
			if (!levelChecked && name == "WIDTH")
				return false;
			if (levelOverridden)
				return true;
			return name != "LEVEL";
		}

		public string OrientationText(String format) => GetAnnotation(format, ScaleMode.doLabelScaleImage, new Matrix(), new Size(1, 1));
	}
}
