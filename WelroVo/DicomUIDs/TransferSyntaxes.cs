/*
 * Builds a registry of DICOM UIDs: static holder classes whose fields are UID objects created once
 * in their static constructors, plus the UID type with a lookup that uses reflection. UID.Parse
 * walks a fixed list of holder types, reads each public static field, and returns the first UID
 * whose dotted value or field name equals the input. The implicit string conversion builds on
 * Parse, so a known string maps to the shared static instance and an unknown one gets a fresh bare
 * UID. Name runs the same search from the value to recover the field name.
 */
using System;
namespace WelroVo.DicomUIDs {
	/// <summary>
	/// Each field is set once in the static constructor below. Field names also act as lookup keys,
	/// because Parse accepts a field name as well as a dotted value, so renaming a field changes
	/// which strings resolve.
	/// </summary>
	public static class TransferSyntaxes {
		public static readonly UID ImplicitVRLittleEndian;
		public static readonly UID ExplicitVRLittleEndian;
		public static readonly UID DeflatedExplicitVRLittleEndian;
		public static readonly UID ExplicitVRBigEndian;
		public static readonly UID JPEGBaseline;
		public static readonly UID JPEGExtended;
		
		/// <summary>
		/// Obsolete makes compile-time references warn, and EditorBrowsable can hide the field from
		/// completion lists. Parse still reaches these fields through reflection, so retired
		/// syntaxes still resolve from strings.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced), Obsolete("Retired UID - should not be used in new implementions")]
		public static readonly UID JPEGExtendedProcess3and5;
		
		[Obsolete("Retired UID - should not be used in new implementions"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		public static readonly UID JPEGSpectralSelectionNonHierarchicalProcess6and8;
		
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced), Obsolete("Retired UID - should not be used in new implementions")]
		public static readonly UID JPEGSpectralSelectionNonHierarchicalProcess7and9;
		
		[Obsolete("Retired UID - should not be used in new implementions"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		public static readonly UID JPEGFullProgressionNonHierarchicalProcess10and12;
		
		[Obsolete("Retired UID - should not be used in new implementions"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		public static readonly UID JPEGFullProgressionNonHierarchicalProcess11and13;
		public static readonly UID JPEGLossless;
		
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced), Obsolete("Retired UID - should not be used in new implementions")]
		public static readonly UID JPEGLosslessNonHierarchicalProcess15;
		
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced), Obsolete("Retired UID - should not be used in new implementions")]
		public static readonly UID JPEGExtendedHierarchicalProcess16and18;
		
		[Obsolete("Retired UID - should not be used in new implementions"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		public static readonly UID JPEGExtendedHierarchicalProcess17and19;
		
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced), Obsolete("Retired UID - should not be used in new implementions")]
		public static readonly UID JPEGSpectralSelectionHierarchicalProcess20and22;
		
		[Obsolete("Retired UID - should not be used in new implementions"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		public static readonly UID JPEGSpectralSelectionHierarchicalProcess21and23;
		
		[Obsolete("Retired UID - should not be used in new implementions"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		public static readonly UID JPEGFullProgressionHierarchicalProcess24and26;
		
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced), Obsolete("Retired UID - should not be used in new implementions")]
		public static readonly UID JPEGFullProgressionHierarchicalProcess25and27;
		
		[Obsolete("Retired UID - should not be used in new implementions"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		public static readonly UID JPEGLosslessHierarchicalProcess28;
		
		[Obsolete("Retired UID - should not be used in new implementions"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		public static readonly UID JPEGLosslessHierarchicalProcess29;
		public static readonly UID JPEGLosslessFirstOrder;
		public static readonly UID JPEGLSLossless;
		public static readonly UID JPEGLSLossy;
		public static readonly UID JPEG2000Lossless;
		public static readonly UID JPEG2000Lossy;
		public static readonly UID JPEG2000Part2MulticomponentImageCompressionLosslessOnly;
		public static readonly UID JPEG2000Part2MulticomponentImageCompression;
		public static readonly UID JPIPReferenced;
		public static readonly UID JPIPReferencedDeflate;
		public static readonly UID MPEG2;
		public static readonly UID MPEG2_HL;
		public static readonly UID MPEG4;
		public static readonly UID MPEG4_BD;
		public static readonly UID HEVCMP51;
		public static readonly UID HEVCM10P51;
		public static readonly UID RLELossless;
		public static readonly UID RFC2557MIMEencapsulation;
		public static readonly UID XMLEncoding;
		
		/// <summary>
		/// Every retired entry passes true as the last argument and carries "(Retired)" in its
		/// description, matching the Obsolete mark on its field; a new entry keeps Retired,
		/// Description and the attributes in step the same way.
		/// </summary>
		static TransferSyntaxes ( ) {
			ImplicitVRLittleEndian = new UID("1.2.840.10008.1.2", WelroVo.Enums.UIDType.TransferSyntax, "Implicit VR Little Endian", false);
			ExplicitVRLittleEndian = new UID("1.2.840.10008.1.2.1", WelroVo.Enums.UIDType.TransferSyntax, "Explicit VR Little Endian", false);
			DeflatedExplicitVRLittleEndian = new UID("1.2.840.10008.1.2.1.99", WelroVo.Enums.UIDType.TransferSyntax, "Deflated Explicit VR Little Endian", false);
			ExplicitVRBigEndian = new UID("1.2.840.10008.1.2.2", WelroVo.Enums.UIDType.TransferSyntax, "Explicit VR Big Endian", false);
			JPEGBaseline = new UID("1.2.840.10008.1.2.4.50", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Baseline (Process 1)", false);
			JPEGExtended = new UID("1.2.840.10008.1.2.4.51", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Extended (Process 2 & 4)", false);
			JPEGExtendedProcess3and5 = new UID("1.2.840.10008.1.2.4.52", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Extended (Process 3 & 5) (Retired)", true);
			JPEGSpectralSelectionNonHierarchicalProcess6and8 = new UID("1.2.840.10008.1.2.4.53", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Spectral Selection, Non-Hierarchical (Process 6 & 8) (Retired)", true);
			JPEGSpectralSelectionNonHierarchicalProcess7and9 = new UID("1.2.840.10008.1.2.4.54", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Spectral Selection, Non-Hierarchical (Process 7 & 9) (Retired)", true);
			JPEGFullProgressionNonHierarchicalProcess10and12 = new UID("1.2.840.10008.1.2.4.55", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Full Progression, Non-Hierarchical (Process 10 & 12) (Retired)", true);
			JPEGFullProgressionNonHierarchicalProcess11and13 = new UID("1.2.840.10008.1.2.4.56", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Full Progression, Non-Hierarchical (Process 11 & 13) (Retired)", true);
			JPEGLossless = new UID("1.2.840.10008.1.2.4.57", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Lossless, Non-Hierarchical (Process 14)", false);
			JPEGLosslessNonHierarchicalProcess15 = new UID("1.2.840.10008.1.2.4.58", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Lossless, Non-Hierarchical (Process 15) (Retired)", true);
			JPEGExtendedHierarchicalProcess16and18 = new UID("1.2.840.10008.1.2.4.59", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Extended, Hierarchical (Process 16 & 18) (Retired)", true);
			JPEGExtendedHierarchicalProcess17and19 = new UID("1.2.840.10008.1.2.4.60", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Extended, Hierarchical (Process 17 & 19) (Retired)", true);
			JPEGSpectralSelectionHierarchicalProcess20and22 = new UID("1.2.840.10008.1.2.4.61", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Spectral Selection, Hierarchical (Process 20 & 22) (Retired)", true);
			JPEGSpectralSelectionHierarchicalProcess21and23 = new UID("1.2.840.10008.1.2.4.62", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Spectral Selection, Hierarchical (Process 21 & 23) (Retired)", true);
			JPEGFullProgressionHierarchicalProcess24and26 = new UID("1.2.840.10008.1.2.4.63", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Full Progression, Hierarchical (Process 24 & 26) (Retired)", true);
			JPEGFullProgressionHierarchicalProcess25and27 = new UID("1.2.840.10008.1.2.4.64", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Full Progression, Hierarchical (Process 25 & 27) (Retired)", true);
			JPEGLosslessHierarchicalProcess28 = new UID("1.2.840.10008.1.2.4.65", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Lossless, Hierarchical (Process 28) (Retired)", true);
			JPEGLosslessHierarchicalProcess29 = new UID("1.2.840.10008.1.2.4.66", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Lossless, Hierarchical (Process 29) (Retired)", true);
			// Shares process 14 with JPEGLossless but has its own value, so the two are told apart
			// only by the exact string.
			JPEGLosslessFirstOrder = new UID("1.2.840.10008.1.2.4.70", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Lossless, Non-Hierarchical, First-Order Prediction (Process 14 [Selection Value 1])", false);
			JPEGLSLossless = new UID("1.2.840.10008.1.2.4.80", WelroVo.Enums.UIDType.TransferSyntax, "JPEG-LS Lossless Image Compression", false);
			JPEGLSLossy = new UID("1.2.840.10008.1.2.4.81", WelroVo.Enums.UIDType.TransferSyntax, "JPEG-LS Lossy (Near-Lossless) Image Compression", false);
			JPEG2000Lossless = new UID("1.2.840.10008.1.2.4.90", WelroVo.Enums.UIDType.TransferSyntax, "JPEG 2000 Image Compression (Lossless Only)", false);
			JPEG2000Lossy = new UID("1.2.840.10008.1.2.4.91", WelroVo.Enums.UIDType.TransferSyntax, "JPEG 2000 Image Compression", false);
			JPEG2000Part2MulticomponentImageCompressionLosslessOnly = new UID("1.2.840.10008.1.2.4.92", WelroVo.Enums.UIDType.TransferSyntax, "JPEG 2000 Part 2 Multi-component Image Compression (Lossless Only)", false);
			JPEG2000Part2MulticomponentImageCompression = new UID("1.2.840.10008.1.2.4.93", WelroVo.Enums.UIDType.TransferSyntax, "JPEG 2000 Part 2 Multi-component Image Compression", false);
			JPIPReferenced = new UID("1.2.840.10008.1.2.4.94", WelroVo.Enums.UIDType.TransferSyntax, "JPIP Referenced", false);
			JPIPReferencedDeflate = new UID("1.2.840.10008.1.2.4.95", WelroVo.Enums.UIDType.TransferSyntax, "JPIP Referenced Deflate", false);
			MPEG2 = new UID("1.2.840.10008.1.2.4.100", WelroVo.Enums.UIDType.TransferSyntax, "MPEG2 Main Profile @ Main Level", false);
			MPEG2_HL = new UID("1.2.840.10008.1.2.4.101", WelroVo.Enums.UIDType.TransferSyntax, "MPEG2 Main Profile @ High Level", false);
			MPEG4 = new UID("1.2.840.10008.1.2.4.102", WelroVo.Enums.UIDType.TransferSyntax, "MPEG-4 AVC/H.264 High Profile / Level 4.1", false);
			MPEG4_BD = new UID("1.2.840.10008.1.2.4.103", WelroVo.Enums.UIDType.TransferSyntax, "MPEG-4 AVC/H.264 BD-compatible High Profile / Level 4.1", false);
			HEVCMP51 = new UID("1.2.840.10008.1.2.4.107", WelroVo.Enums.UIDType.TransferSyntax, "HEVC/H.265 Main Profile / Level 5.1", false);
			HEVCM10P51 = new UID("1.2.840.10008.1.2.4.108", WelroVo.Enums.UIDType.TransferSyntax, "HEVC/H.265 Main 10 Profile / Level 5.1", false);
			RLELossless = new UID("1.2.840.10008.1.2.5", WelroVo.Enums.UIDType.TransferSyntax, "RLE Lossless", false);
			RFC2557MIMEencapsulation = new UID("1.2.840.10008.1.2.6.1", WelroVo.Enums.UIDType.TransferSyntax, "RFC 2557 MIME encapsulation", false);
			XMLEncoding = new UID("1.2.840.10008.1.2.6.2", WelroVo.Enums.UIDType.TransferSyntax, "XML Encoding", false);
			return ;
		}
	}
	/// <summary>
	/// All fields are readonly and set only in a constructor, so the shared static instances cannot
	/// be altered by callers. Equality is not overridden, so two UID objects with the same Value
	/// are equal by reference only; compare Value to test content.
	/// </summary>
	public class UID {
		/// <summary>
		/// Holder types that Parse searches, in order. The first match wins, so a value present in
		/// two holders resolves to the earlier type's field. A holder missing from this list is
		/// invisible to Parse, Name and the string conversion.
		/// </summary>
		private static readonly System.Type[] searchTypes;
		private readonly WelroVo.Enums.UIDType type;
		private readonly string value;
		private readonly bool retired;
		private readonly string description;
		
		/// <summary>
		/// Used by the string conversion for values Parse cannot find; type keeps its enum default
		/// and description stays null.
		/// </summary>
		internal UID (string uidValue, bool isRetired ) {
			value = uidValue;
			retired = isRetired;
			return ;
		}
		
		/// <summary>
		/// Form used by every registry entry here; isRetired is the flag that is finally stored,
		/// defaulting to false when omitted.
		/// </summary>
		internal UID (string uidValue, WelroVo.Enums.UIDType uidType, string uidDescription, bool isRetired = false) {
			value = uidValue;
			retired = false;
			type = uidType;
			retired = isRetired;
			description = uidDescription;
			return ;
		}
		
		/// <summary>
		/// Leaves description null and retired false, so Description on such an object returns
		/// null.
		/// </summary>
		internal UID (string uidValue, WelroVo.Enums.UIDType uidType ) {
			value = uidValue;
			retired = false;
			type = uidType;
			return ;
		}
		
		public WelroVo.Enums.UIDType Type {
			get {
				return type;
			}
		}
		
		public string Value {
			get {
				return value;
			}
		}
		
		public bool Retired {
			get {
				return retired;
			}
		}
		
		public string Description {
			get {
				return description;
			}
		}
		
		/// <summary>
		/// Recomputed on each read by a full reflection search. A registered value gives its first
		/// matching field name, e.g. "1.2.840.10008.1.2" gives ImplicitVRLittleEndian when no
		/// earlier holder has that value. An unregistered value gives an empty string, not null.
		/// </summary>
		public string Name {
			get {
				string name;
				UID.Parse(Value, out name);
				return name;
			}
		}
		
		/// <summary>
		/// Linear scan over every public static field of each holder, reading each value with
		/// GetValue(null) since the fields are static. Nothing is cached, so each call repeats the
		/// whole search. When nothing matches it returns null with Name set to empty, so callers
		/// must check the result for null.
		/// </summary>
		public static UID Parse (string Value, out string  Name ) {
			foreach (System.Type searchType in searchTypes) {
				System.Reflection.FieldInfo[] fields = searchType.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
				for (int index = 0; index < fields.Length; index++) {
					System.Reflection.FieldInfo field = fields[index];
					UID uid = field.GetValue(null) as  UID;
					// Both sides are compared with ordinal, case-sensitive string equality, so
					// both "JPEGBaseline" and its dotted value match the JPEGBaseline field, while
					// "jpegbaseline" matches nothing.
					if (uid.Value == Value || field.Name == Value) {
						Name = field.Name;
						return uid;
					}
				}
			}
			// Name is an out parameter and must be assigned on every path; empty here goes with
			// the null return to mean no match.
			Name = "";
			return null;
		}
		
		/// <summary>
		/// Lets a plain string stand wherever a UID is expected. A registered value or field name
		/// yields the shared instance. Anything else, including a misspelled name, becomes a new
		/// UID holding that string, so unknown input raises no error. A null string gives a UID
		/// whose Value is null.
		/// </summary>
		public static implicit operator UID ( string value ) {
			string name;
			UID uid = UID.Parse(value, out name);
			if (uid == null) {
				// Each conversion of an unknown string creates a separate object, so two
				// conversions of the same text are different references.
				uid = new UID(value, false);
			}
			return uid;
		}
		
		/// <summary>
		/// Returns the dotted value, so a UID can be used directly as a string; a null UID
		/// reference throws here.
		/// </summary>
		public static implicit operator string (UID uid) {
			return uid.Value;
		}
		
		/// <summary>
		/// Gives the dotted value, not Name or Description.
		/// </summary>
		public override string ToString ( ) {
			return Value;
		}
		
		/// <summary>
		/// Runs before any static member of UID is used, so searchTypes is filled before Parse
		/// reads it.
		/// </summary>
		static UID ( ) {
			searchTypes = new System.Type[] {typeof(ApplicationContexts), typeof(TransferSyntaxes), typeof(MetaSOPClasses), typeof(WellKnownInstances), typeof(SOPClasses), typeof(FramesOfReference)};
			return ;
		}
	}
	/// <summary>
	/// Follows the TransferSyntaxes pattern with type WellKnownInstance. Parse searches this holder
	/// after TransferSyntaxes and MetaSOPClasses, so a value also present there would resolve to
	/// their field instead.
	/// </summary>
	public static class WellKnownInstances {
		public static readonly UID HotIronColorPaletteSOPInstance;
		public static readonly UID PETColorPaletteSOPInstance;
		public static readonly UID HotMetalBlueColorPaletteSOPInstance;
		public static readonly UID PET20StepColorPaletteSOPInstance;
		public static readonly UID StorageCommitmentPush;
		
		[Obsolete("Retired UID - should not be used in new implementions"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		public static readonly UID StorageCommitmentPull;
		public static readonly UID ProceduralEventLoggingSOPInstance;
		public static readonly UID SubstanceAdministrationLoggingSOPInstance;
		public static readonly UID Printer;
		public static readonly UID PrinterConfigurationRetrieval;
		
		[Obsolete("Retired UID - should not be used in new implementions"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		public static readonly UID PrintQueue;
		public static readonly UID UnifiedWorklistandProcedureStepSOPInstance;
		
		/// <summary>
		/// StorageCommitmentPull and PrintQueue are the retired entries here, passing true and
		/// marked Obsolete on their fields.
		/// </summary>
		static WellKnownInstances ( ) {
			HotIronColorPaletteSOPInstance = new UID("1.2.840.10008.1.5.1", WelroVo.Enums.UIDType.WellKnownInstance, "Hot Iron Color Palette SOP Instance", false);
			PETColorPaletteSOPInstance = new UID("1.2.840.10008.1.5.2", WelroVo.Enums.UIDType.WellKnownInstance, "PET Color Palette SOP Instance", false);
			HotMetalBlueColorPaletteSOPInstance = new UID("1.2.840.10008.1.5.3", WelroVo.Enums.UIDType.WellKnownInstance, "Hot Metal Blue Color Palette SOP Instance", false);
			PET20StepColorPaletteSOPInstance = new UID("1.2.840.10008.1.5.4", WelroVo.Enums.UIDType.WellKnownInstance, "PET 20 Step Color Palette SOP Instance", false);
			StorageCommitmentPush = new UID("1.2.840.10008.1.20.1.1", WelroVo.Enums.UIDType.WellKnownInstance, "Storage Commitment Push Model SOP Instance", false);
			StorageCommitmentPull = new UID("1.2.840.10008.1.20.2.1", WelroVo.Enums.UIDType.WellKnownInstance, "Storage Commitment Pull Model SOP Instance (Retired)", true);
			ProceduralEventLoggingSOPInstance = new UID("1.2.840.10008.1.40.1", WelroVo.Enums.UIDType.WellKnownInstance, "Procedural Event Logging SOP Instance", false);
			SubstanceAdministrationLoggingSOPInstance = new UID("1.2.840.10008.1.42.1", WelroVo.Enums.UIDType.WellKnownInstance, "Substance Administration Logging SOP Instance", false);
			Printer = new UID("1.2.840.10008.5.1.1.17", WelroVo.Enums.UIDType.WellKnownInstance, "Printer SOP Instance", false);
			// This value begins with Printer's value, but Parse compares whole strings, so each
			// resolves only to its own field.
			PrinterConfigurationRetrieval = new UID("1.2.840.10008.5.1.1.17.376", WelroVo.Enums.UIDType.WellKnownInstance, "Printer Configuration Retrieval SOP Instance", false);
			PrintQueue = new UID("1.2.840.10008.5.1.1.25", WelroVo.Enums.UIDType.WellKnownInstance, "Print Queue SOP Instance (Retired)", true);
			UnifiedWorklistandProcedureStepSOPInstance = new UID("1.2.840.10008.5.1.4.34.5", WelroVo.Enums.UIDType.WellKnownInstance, "Unified Worklist and Procedure Step SOP Instance", false);
			return ;
		}
	}
}
