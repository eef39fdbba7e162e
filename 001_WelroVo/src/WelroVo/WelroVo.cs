using System.Runtime.Serialization.Formatters.Binary;
using System.Reflection;
using System.Drawing;
using System.Drawing.Drawing2D;
using System;

#pragma warning disable 108,114
namespace WelroVo {
	#region "PenSerialization"
	[Serializable]
	class PenSerialization {
		Color Color;
		float Width;
		public PenSerialization(Pen A_0) {
			Color = A_0.Color;
			Width = A_0.Width;
		}
		/// <summary>
		/// Builds a new Pen on every read, so each caller owns and should dispose the one it gets.
		/// </summary>
		public Pen Pen { get { return new Pen(Color, Width); } }
	}
	#endregion
	#region "BrushSerialization"
	[Serializable]
	class BrushSerialization {
		Color Color;
		Image Image;
		public BrushSerialization(Brush A_0) {
			// Only a SolidBrush color or a TextureBrush image is kept; any other brush leaves both
			// fields unset.
			if (A_0 is SolidBrush) {
				SolidBrush x = (SolidBrush)A_0;
				Color = x.Color;
			} else if (A_0 is TextureBrush) {
				TextureBrush x = (TextureBrush)A_0;
				Image = x.Image;
			};
		}
		public Brush Brush { get { 
			// A null Image selects the solid path, so an unrecognised brush comes back as a
			// SolidBrush of the default Color.
			if (Image == null) return new SolidBrush(Color);
			return new TextureBrush(Image);
		} }
	}
	#endregion
	#region "StringFormatSerialization"
	[Serializable]
	class StringFormatSerialization {
		StringAlignment Alignment;
		StringFormatFlags FormatFlags;
		StringAlignment LineAlignment;
		StringTrimming Trimming;
		public StringFormatSerialization(StringFormat A_0) {
			Alignment = A_0.Alignment;
			FormatFlags = A_0.FormatFlags;
			LineAlignment = A_0.LineAlignment;
			Trimming = A_0.Trimming;
		}
		public StringFormat StringFormat { get { return new StringFormat() { Alignment = Alignment, FormatFlags = FormatFlags, LineAlignment = LineAlignment, Trimming = Trimming }; } }
	}
	#endregion
}
namespace WelroVo.DicomUIDs {
	#region "UID"
	/// <summary>Represents a DicomUID used in DICOM image files.</summary>
	public class UID {
		string MyValue, MyDescription;
		bool MyIsRetired;
		WelroVo.Enums.UIDType MyType;
		/// <summary>
		/// Search order for Parse; the first type holding a match wins if a value appears in more
		/// than one.
		/// </summary>
		private static System.Type[] MyUIDs = new System.Type[] { typeof(ApplicationContexts), typeof(TransferSyntaxes), typeof(MetaSOPClasses), typeof(WellKnownInstances), typeof(SOPClasses), typeof(FramesOfReference) };
		/// <summary>Parses a string representation of a UID (its value or its field name) returning the UID object and the human readable name, null and empty string if no match is found.</summary>
		public static UID Parse(string Value, out string Name) { 
			foreach (Type T in MyUIDs) { 
				FieldInfo[] FI = T.GetFields(BindingFlags.Public|BindingFlags.Static);
				foreach (FieldInfo F in FI) { 
					UID U = F.GetValue(null) as UID;
					// Matches either the UID string or the field name, so Parse("DICOM30") and
					// Parse("1.2.840.10008.3.1.1.1") both return ApplicationContexts.DICOM30 with
					// Name "DICOM30".
					if (U.Value == Value || F.Name == Value) { 
						Name = F.Name;
						return U;
					}
				}
			}
			Name = "";
			return null;
		}

		/// <summary>Returns the type of UID</summary>
		public new WelroVo.Enums.UIDType Type { get { return MyType; } }
		internal UID(string A_0, bool A_1) {
			MyValue = A_0;
			MyIsRetired = A_1;
		}
		internal UID(string A_0, WelroVo.Enums.UIDType A_1, string A_2, bool A_3) {
			MyValue = A_0;
			MyIsRetired = false;
			MyType = A_1;
			// Overwrites the false set just above, so the final retired flag is A_3.
			MyIsRetired = A_3;
			MyDescription = A_2;
		}
		internal UID(string A_0, WelroVo.Enums.UIDType A_1) {
			MyValue = A_0;
			MyIsRetired = false;
			MyType = A_1;
		}
		/// <summary>Returns the string representation of the UID.</summary>
		public string Value { get { return MyValue; } }
		/// <summary>Returns whether the UID is retired.</summary>
		public bool Retired { get { return MyIsRetired; } }
		/// <summary>Returns the description of the UID.</summary>
		public string Description { get { return MyDescription; } }
		static public implicit operator UID(String value) { 
			UID U = Parse(value, out string N);
			if (U != null) return U;
			// An unknown string still yields a UID, with the default UIDType, no description and
			// Retired false.
			return new UID(value, false);
		}
		static public implicit operator String(UID uid) { return uid.Value; }
		public override string ToString() { return Value; }
		/// <summary>
		/// Re-runs the reflection search on each read and gives an empty string when the value is
		/// not a known field.
		/// </summary>
		public string Name { get { Parse(Value, out string name); return name; } }
	}
	#endregion
	#region "ApplicationContexts"
	/// <summary>Provides static fields for all DICOM application contexts.</summary>
	public static class ApplicationContexts {
		/// <summary>DICOM application context</summary>
		public static readonly UID DICOM30;
		/// <summary>
		/// Assigns the readonly field before it is first read, including through Parse's reflection
		/// lookup.
		/// </summary>
		static ApplicationContexts() {
			DICOM30 = new UID("1.2.840.10008.3.1.1.1", WelroVo.Enums.UIDType.ApplicationContext, "DICOM Application Context Name", false);
		}
	}
	#endregion
}
#pragma warning restore 108,114
