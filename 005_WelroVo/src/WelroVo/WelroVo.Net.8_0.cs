#pragma warning disable 1591

using System;
using System.IO;

namespace WelroVo {
	namespace DicomUIDs {
		
		/// <summary>
		/// DICOM Transfer Syntax UIDs
		/// </summary>
		public static class TransferSyntaxes
		{
			/// <summary>
			/// Implicit VR Little Endian
			/// </summary>
			public static readonly UID ImplicitVRLittleEndian = new UID("1.2.840.10008.1.2", WelroVo.Enums.UIDType.TransferSyntax, "Implicit VR Little Endian", false);
			/// <summary>
			/// Explicit VR Little Endian
			/// </summary>
			public static readonly UID ExplicitVRLittleEndian = new UID("1.2.840.10008.1.2.1", WelroVo.Enums.UIDType.TransferSyntax, "Explicit VR Little Endian", false);
			/// <summary>
			/// Deflated Explicit VR Little Endian
			/// </summary>
			public static readonly UID DeflatedExplicitVRLittleEndian = new UID("1.2.840.10008.1.2.1.99", WelroVo.Enums.UIDType.TransferSyntax, "Deflated Explicit VR Little Endian", false);
			/// <summary>
			/// Explicit VR Big Endian
			/// </summary>
			public static readonly UID ExplicitVRBigEndian = new UID("1.2.840.10008.1.2.2", WelroVo.Enums.UIDType.TransferSyntax, "Explicit VR Big Endian", false);
			/// <summary>
			/// JPEG Baseline (Process 1)
			/// </summary>
			public static readonly UID JPEGBaseline = new UID("1.2.840.10008.1.2.4.50", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Baseline (Process 1)", false);
			/// <summary>
			/// JPEG Extended (Process 2 &amp; 4)
			/// </summary>
			public static readonly UID JPEGExtended = new UID("1.2.840.10008.1.2.4.51", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Extended (Process 2 & 4)", false);
			/// <summary>
			/// JPEG Extended (Process 3 &amp; 5) (Retired)
			/// </summary>
			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
			[Obsolete("Retired UID - should not be used in new implementions")]
			public static readonly UID JPEGExtendedProcess3and5 = new UID("1.2.840.10008.1.2.4.52", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Extended (Process 3 & 5) (Retired)", true);
			/// <summary>
			/// JPEG Spectral Selection, Non-Hierarchical (Process 6 &amp; 8) (Retired)
			/// </summary>
			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
			[Obsolete("Retired UID - should not be used in new implementions")]
			public static readonly UID JPEGSpectralSelectionNonHierarchicalProcess6and8 = new UID("1.2.840.10008.1.2.4.53", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Spectral Selection, Non-Hierarchical (Process 6 & 8) (Retired)", true);
			/// <summary>
			/// JPEG Spectral Selection, Non-Hierarchical (Process 7 &amp; 9) (Retired)
			/// </summary>
			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
			[Obsolete("Retired UID - should not be used in new implementions")]
			public static readonly UID JPEGSpectralSelectionNonHierarchicalProcess7and9 = new UID("1.2.840.10008.1.2.4.54", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Spectral Selection, Non-Hierarchical (Process 7 & 9) (Retired)", true);
			/// <summary>
			/// JPEG Full Progression, Non-Hierarchical (Process 10 &amp; 12) (Retired)
			/// </summary>
			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
			[Obsolete("Retired UID - should not be used in new implementions")]
			public static readonly UID JPEGFullProgressionNonHierarchicalProcess10and12 = new UID("1.2.840.10008.1.2.4.55", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Full Progression, Non-Hierarchical (Process 10 & 12) (Retired)", true);
			/// <summary>
			/// JPEG Full Progression, Non-Hierarchical (Process 11 &amp; 13) (Retired)
			/// </summary>
			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
			[Obsolete("Retired UID - should not be used in new implementions")]
			public static readonly UID JPEGFullProgressionNonHierarchicalProcess11and13 = new UID("1.2.840.10008.1.2.4.56", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Full Progression, Non-Hierarchical (Process 11 & 13) (Retired)", true);
			/// <summary>
			/// JPEG Lossless, Non-Hierarchical (Process 14)
			/// </summary>
			public static readonly UID JPEGLossless = new UID("1.2.840.10008.1.2.4.57", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Lossless, Non-Hierarchical (Process 14)", false);
			/// <summary>
			/// JPEG Lossless, Non-Hierarchical (Process 15) (Retired)
			/// </summary>
			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
			[Obsolete("Retired UID - should not be used in new implementions")]
			public static readonly UID JPEGLosslessNonHierarchicalProcess15 = new UID("1.2.840.10008.1.2.4.58", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Lossless, Non-Hierarchical (Process 15) (Retired)", true);
			/// <summary>
			/// JPEG Extended, Hierarchical (Process 16 &amp; 18) (Retired)
			/// </summary>
			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
			[Obsolete("Retired UID - should not be used in new implementions")]
			public static readonly UID JPEGExtendedHierarchicalProcess16and18 = new UID("1.2.840.10008.1.2.4.59", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Extended, Hierarchical (Process 16 & 18) (Retired)", true);
			/// <summary>
			/// JPEG Extended, Hierarchical (Process 17 &amp; 19) (Retired)
			/// </summary>
			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
			[Obsolete("Retired UID - should not be used in new implementions")]
			public static readonly UID JPEGExtendedHierarchicalProcess17and19 = new UID("1.2.840.10008.1.2.4.60", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Extended, Hierarchical (Process 17 & 19) (Retired)", true);
			/// <summary>
			/// JPEG Spectral Selection, Hierarchical (Process 20 &amp; 22) (Retired)
			/// </summary>
			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
			[Obsolete("Retired UID - should not be used in new implementions")]
			public static readonly UID JPEGSpectralSelectionHierarchicalProcess20and22 = new UID("1.2.840.10008.1.2.4.61", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Spectral Selection, Hierarchical (Process 20 & 22) (Retired)", true);
			/// <summary>
			/// JPEG Spectral Selection, Hierarchical (Process 21 &amp; 23) (Retired)
			/// </summary>
			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
			[Obsolete("Retired UID - should not be used in new implementions")]
			public static readonly UID JPEGSpectralSelectionHierarchicalProcess21and23 = new UID("1.2.840.10008.1.2.4.62", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Spectral Selection, Hierarchical (Process 21 & 23) (Retired)", true);
			/// <summary>
			/// JPEG Full Progression, Hierarchical (Process 24 &amp; 26) (Retired)
			/// </summary>
			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
			[Obsolete("Retired UID - should not be used in new implementions")]
			public static readonly UID JPEGFullProgressionHierarchicalProcess24and26 = new UID("1.2.840.10008.1.2.4.63", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Full Progression, Hierarchical (Process 24 & 26) (Retired)", true);
			/// <summary>
			/// JPEG Full Progression, Hierarchical (Process 25 &amp; 27) (Retired)
			/// </summary>
			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
			[Obsolete("Retired UID - should not be used in new implementions")]
			public static readonly UID JPEGFullProgressionHierarchicalProcess25and27 = new UID("1.2.840.10008.1.2.4.64", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Full Progression, Hierarchical (Process 25 & 27) (Retired)", true);
			/// <summary>
			/// JPEG Lossless, Hierarchical (Process 28) (Retired)
			/// </summary>
			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
			[Obsolete("Retired UID - should not be used in new implementions")]
			public static readonly UID JPEGLosslessHierarchicalProcess28 = new UID("1.2.840.10008.1.2.4.65", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Lossless, Hierarchical (Process 28) (Retired)", true);
			/// <summary>
			/// JPEG Lossless, Hierarchical (Process 29) (Retired)
			/// </summary>
			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
			[Obsolete("Retired UID - should not be used in new implementions")]
			public static readonly UID JPEGLosslessHierarchicalProcess29 = new UID("1.2.840.10008.1.2.4.66", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Lossless, Hierarchical (Process 29) (Retired)", true);
			/// <summary>
			/// JPEG Lossless, Non-Hierarchical, First-Order Prediction (Process 14 [Selection Value 1])
			/// </summary>
			public static readonly UID JPEGLosslessFirstOrder = new UID("1.2.840.10008.1.2.4.70", WelroVo.Enums.UIDType.TransferSyntax, "JPEG Lossless, Non-Hierarchical, First-Order Prediction (Process 14 [Selection Value 1])", false);
			/// <summary>
			/// JPEG-LS Lossless Image Compression
			/// </summary>
			public static readonly UID JPEGLSLossless = new UID("1.2.840.10008.1.2.4.80", WelroVo.Enums.UIDType.TransferSyntax, "JPEG-LS Lossless Image Compression", false);
			/// <summary>
			/// JPEG-LS Lossy (Near-Lossless) Image Compression
			/// </summary>
			public static readonly UID JPEGLSLossy = new UID("1.2.840.10008.1.2.4.81", WelroVo.Enums.UIDType.TransferSyntax, "JPEG-LS Lossy (Near-Lossless) Image Compression", false);
			/// <summary>
			/// JPEG 2000 Image Compression (Lossless Only)
			/// </summary>
			public static readonly UID JPEG2000Lossless = new UID("1.2.840.10008.1.2.4.90", WelroVo.Enums.UIDType.TransferSyntax, "JPEG 2000 Image Compression (Lossless Only)", false);
			/// <summary>
			/// JPEG 2000 Image Compression
			/// </summary>
			public static readonly UID JPEG2000Lossy = new UID("1.2.840.10008.1.2.4.91", WelroVo.Enums.UIDType.TransferSyntax, "JPEG 2000 Image Compression", false);
			/// <summary>
			/// JPEG 2000 Part 2 Multi-component Image Compression (Lossless Only)
			/// </summary>
			public static readonly UID JPEG2000Part2MulticomponentImageCompressionLosslessOnly = new UID("1.2.840.10008.1.2.4.92", WelroVo.Enums.UIDType.TransferSyntax, "JPEG 2000 Part 2 Multi-component Image Compression (Lossless Only)", false);
			/// <summary>
			/// JPEG 2000 Part 2 Multi-component Image Compression
			/// </summary>
			public static readonly UID JPEG2000Part2MulticomponentImageCompression = new UID("1.2.840.10008.1.2.4.93", WelroVo.Enums.UIDType.TransferSyntax, "JPEG 2000 Part 2 Multi-component Image Compression", false);
			/// <summary>
			/// JPIP Referenced
			/// </summary>
			public static readonly UID JPIPReferenced = new UID("1.2.840.10008.1.2.4.94", WelroVo.Enums.UIDType.TransferSyntax, "JPIP Referenced", false);
			/// <summary>
			/// JPIP Referenced Deflate
			/// </summary>
			public static readonly UID JPIPReferencedDeflate = new UID("1.2.840.10008.1.2.4.95", WelroVo.Enums.UIDType.TransferSyntax, "JPIP Referenced Deflate", false);
			/// <summary>
			/// MPEG2 Main Profile @ Main Level
			/// </summary>
			public static readonly UID MPEG2 = new UID("1.2.840.10008.1.2.4.100", WelroVo.Enums.UIDType.TransferSyntax, "MPEG2 Main Profile @ Main Level", false);
			/// <summary>
			/// MPEG2 Main Profile @ High Level
			/// </summary>
			public static readonly UID MPEG2_HL = new UID("1.2.840.10008.1.2.4.101", WelroVo.Enums.UIDType.TransferSyntax, "MPEG2 Main Profile @ High Level", false);
			/// <summary>
			/// MPEG-4 AVC/H.264 High Profile / Level 4.1
			/// </summary>
			public static readonly UID MPEG4 = new UID("1.2.840.10008.1.2.4.102", WelroVo.Enums.UIDType.TransferSyntax, "MPEG-4 AVC/H.264 High Profile / Level 4.1", false);
			/// <summary>
			/// MPEG-4 AVC/H.264 BD-compatible High Profile / Level 4.1
			/// </summary>
			public static readonly UID MPEG4_BD = new UID("1.2.840.10008.1.2.4.103", WelroVo.Enums.UIDType.TransferSyntax, "MPEG-4 AVC/H.264 BD-compatible High Profile / Level 4.1", false);
			/// <summary>
			/// RLE Lossless
			/// </summary>
			public static readonly UID RLELossless = new UID("1.2.840.10008.1.2.5", WelroVo.Enums.UIDType.TransferSyntax, "RLE Lossless", false);
			/// <summary>
			/// RFC 2557 MIME encapsulation
			/// </summary>
			public static readonly UID RFC2557MIMEencapsulation = new UID("1.2.840.10008.1.2.6.1", WelroVo.Enums.UIDType.TransferSyntax, "RFC 2557 MIME encapsulation", false);
			/// <summary>
			/// XML Encoding
			/// </summary>
			public static readonly UID XMLEncoding = new UID("1.2.840.10008.1.2.6.2", WelroVo.Enums.UIDType.TransferSyntax, "XML Encoding", false);
		}

		/// <summary>
		/// A DICOM UID
		/// </summary>
		public class UID
		{
			/// <summary>
			/// Parse searches these catalogues in this order and stops at the first match, so a
			/// value or field name that appears in more than one catalogue resolves to the earliest
			/// type listed here.
			/// </summary>
			private static readonly System.Type[] knownTypes = new System.Type[6]
			{
				typeof(ApplicationContexts),
				typeof(DicomUIDs.TransferSyntaxes),
				typeof(MetaSOPClasses),
				typeof(DicomUIDs.WellKnownInstances),
				typeof(SOPClasses),
				typeof(FramesOfReference),
			};

			/// <summary>
			/// All fields are readonly, so a UID never changes after construction and catalogue
			/// instances can be shared freely.
			/// </summary>
			private readonly WelroVo.Enums.UIDType uidType;
			private readonly string uidValue;
			private readonly bool retired;
			private readonly string description;

			/// <summary>
			/// This constructor is used for values outside the catalogues. It leaves the type at
			/// its default and the description null.
			/// </summary>
			internal UID(string Value, bool Retired)
			{
				uidValue = Value;
				retired = Retired;
			}

			/// <summary>
			/// Catalogue constructor. Retired is taken from the argument, and the earlier false
			/// assignment has no lasting effect.
			/// </summary>
			internal UID(string Value, WelroVo.Enums.UIDType UIDType, string Description, bool Retired)
			{
				uidValue = Value;
				retired = false;
				uidType = UIDType;
				retired = Retired;
				description = Description;
			}

			/// <summary>
			/// Typed UID without a description. Retired is always false here.
			/// </summary>
			internal UID(string Value, WelroVo.Enums.UIDType UIDType)
			{
				uidValue = Value;
				retired = false;
				uidType = UIDType;
			}

			/// <summary>
			/// The UID type
			/// </summary>
			public WelroVo.Enums.UIDType Type {
				get
				{
					return uidType;
				}
			}

			/// <summary>
			/// The value of this UID
			/// </summary>
			public string Value {
				get
				{
					return uidValue;
				}
			}

			/// <summary>
			/// Whether this UID has been retired
			/// </summary>
			public bool Retired {
				get
				{
					return retired;
				}
			}

			/// <summary>
			/// A text description for this UID
			/// </summary>
			public string Description {
				get
				{
					return description;
				}
			}

			/// <summary>
			/// The name of this UID if it is well-known
			/// </summary>
			public string Name {
				get
				{
					string Name;
					// Each read repeats the reflection scan, so this is not cheap in a loop. A UID
					// whose value is not catalogued yields an empty string.
					Parse(Value, out Name);
					return Name;
				}
			}

			/// <summary>
			/// Attempts to interpret the input string as a DICOM UID (by value or by well-known name) and if it is well-known returns the name
			/// </summary>
			public static UID Parse(string Value, out string Name)
			{
				int i = 0;
				while (i < knownTypes.Length)
				{
					// Only public static fields are examined. Reflection does not promise any
					// field order, so first-match-wins within one catalogue relies on values and
					// names being unique.
					var fields = knownTypes[i].GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
					var j = 0;
					while (j < fields.Length)
					{
						var field = fields[j];
						// Every public static field in the catalogues is expected to hold a UID.
						// Retired fields marked Obsolete are read like any other.
						var value = field.GetValue(null) as DicomUIDs.UID;
						// The input matches either the dotted value or the field name, using exact
						// case-sensitive string equality. For example, "1.2.840.10008.1.2" and
						// "ImplicitVRLittleEndian" both return
						// TransferSyntaxes.ImplicitVRLittleEndian with Name
						// "ImplicitVRLittleEndian".
						if (value.Value == Value || field.Name == Value)
						{
							Name = field.Name;
							return value;
						}
						j++;
					}
					i++;
				}
				// No match gives an empty Name and a null result. Callers test the result for null
				// rather than the name.
				Name = "";
				return null;
			}

			/// <summary>
			/// Conversion operator
			/// </summary>
			public static implicit operator UID(string value)
			{
				string name;
				// A catalogued string returns the shared catalogue instance, so its Type,
				// Description and Retired come from the catalogue.
				UID structure = Parse(value, out name);
				// An unrecognised string gets a fresh instance on every conversion, with default
				// Type, null Description and Retired false. Two conversions of the same unknown
				// string are therefore different objects.
				if (structure == null)
					structure = new UID(value, false);
				return structure;
			}

			/// <summary>
			/// Conversion operator
			/// </summary>
			public static implicit operator string(UID uid)
			{
				return uid.Value;
			}

			/// <summary>
			/// Returns the UID as a string
			/// </summary>
			public override string ToString()
			{
				// Returns the bare dotted value, not the name or description, so the string form
				// of a UID converts back to the same catalogue entry.
				return Value;
			}
		}
	}
}
namespace WelroVo {
	namespace DicomUIDs {
		
		/// <summary>
		/// DICOM Well-known Instance UIDs
		/// </summary>
		public static class WellKnownInstances
		{
			/// <summary>
			/// Hot Iron Color Palette SOP Instance
			/// </summary>
			public static readonly UID HotIronColorPaletteSOPInstance = new UID("1.2.840.10008.1.5.1", WelroVo.Enums.UIDType.WellKnownInstance, "Hot Iron Color Palette SOP Instance", false);
			/// <summary>
			/// PET Color Palette SOP Instance
			/// </summary>
			public static readonly UID PETColorPaletteSOPInstance = new UID("1.2.840.10008.1.5.2", WelroVo.Enums.UIDType.WellKnownInstance, "PET Color Palette SOP Instance", false);
			/// <summary>
			/// Hot Metal Blue Color Palette SOP Instance
			/// </summary>
			public static readonly UID HotMetalBlueColorPaletteSOPInstance = new UID("1.2.840.10008.1.5.3", WelroVo.Enums.UIDType.WellKnownInstance, "Hot Metal Blue Color Palette SOP Instance", false);
			/// <summary>
			/// PET 20 Step Color Palette SOP Instance
			/// </summary>
			public static readonly UID PET20StepColorPaletteSOPInstance = new UID("1.2.840.10008.1.5.4", WelroVo.Enums.UIDType.WellKnownInstance, "PET 20 Step Color Palette SOP Instance", false);
			/// <summary>
			/// Storage Commitment Push Model SOP Instance
			/// </summary>
			public static readonly UID StorageCommitmentPush = new UID("1.2.840.10008.1.20.1.1", WelroVo.Enums.UIDType.WellKnownInstance, "Storage Commitment Push Model SOP Instance", false);
			/// <summary>
			/// Storage Commitment Pull Model SOP Instance (Retired)
			/// </summary>
			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
			[Obsolete("Retired UID - should not be used in new implementions")]
			public static readonly UID StorageCommitmentPull = new UID("1.2.840.10008.1.20.2.1", WelroVo.Enums.UIDType.WellKnownInstance, "Storage Commitment Pull Model SOP Instance (Retired)", true);
			/// <summary>
			/// Procedural Event Logging SOP Instance
			/// </summary>
			public static readonly UID ProceduralEventLoggingSOPInstance = new UID("1.2.840.10008.1.40.1", WelroVo.Enums.UIDType.WellKnownInstance, "Procedural Event Logging SOP Instance", false);
			/// <summary>
			/// Substance Administration Logging SOP Instance
			/// </summary>
			public static readonly UID SubstanceAdministrationLoggingSOPInstance = new UID("1.2.840.10008.1.42.1", WelroVo.Enums.UIDType.WellKnownInstance, "Substance Administration Logging SOP Instance", false);
			/// <summary>
			/// Printer SOP Instance
			/// </summary>
			public static readonly UID Printer = new UID("1.2.840.10008.5.1.1.17", WelroVo.Enums.UIDType.WellKnownInstance, "Printer SOP Instance", false);
			/// <summary>
			/// Printer Configuration Retrieval SOP Instance
			/// </summary>
			public static readonly UID PrinterConfigurationRetrieval = new UID("1.2.840.10008.5.1.1.17.376", WelroVo.Enums.UIDType.WellKnownInstance, "Printer Configuration Retrieval SOP Instance", false);
			/// <summary>
			/// Print Queue SOP Instance (Retired)
			/// </summary>
			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
			[Obsolete("Retired UID - should not be used in new implementions")]
			public static readonly UID PrintQueue = new UID("1.2.840.10008.5.1.1.25", WelroVo.Enums.UIDType.WellKnownInstance, "Print Queue SOP Instance (Retired)", true);
			/// <summary>
			/// Unified Worklist and Procedure Step SOP Instance
			/// </summary>
			public static readonly UID UnifiedWorklistandProcedureStepSOPInstance = new UID("1.2.840.10008.5.1.4.34.5", WelroVo.Enums.UIDType.WellKnownInstance, "Unified Worklist and Procedure Step SOP Instance", false);
		}
	}
}
namespace WelroVo {
	namespace DicomCodecs {
		/// <summary>
		/// Arguments passed to the TransferSyntaxHandler prior to compression
		/// </summary>
		public class CompressionArguments : DicomCodecBaseArguments
		{
			/// <summary>
			/// The write behaviour, source, destination and target syntax are fixed at
			/// construction. Only Quality and Image can be changed afterwards.
			/// </summary>
			private readonly WriteBehaviours writeBehaviour;
			private readonly Array sourceArray;
			private readonly Stream destinationStream;
			/// <summary>
			/// The target syntax is held as a plain string. It can be compared with the catalogue
			/// through the UID conversion operators.
			/// </summary>
			private readonly string outputTransferSyntax;
			private object quality;
			/// <summary>
			/// Backs the Image property declared with new. Code that holds this object through a
			/// DicomCodecBaseArguments reference sees the base member, not this field.
			/// </summary>
			private DicomImage image;

			/// <summary>
			/// Image must not be null, because its DataSet is read to initialise the base before
			/// the body runs.
			/// </summary>
			internal CompressionArguments(DicomImage Image, Array SourceArray, Stream DestinationStream, string OutputTransferSyntax, object Quality, WriteBehaviours WriteBehaviour) : base(Image.DataSet)
			{
				destinationStream = DestinationStream;
				sourceArray = SourceArray;
				outputTransferSyntax = OutputTransferSyntax;
				// Quality is left untyped. The codec for the output transfer syntax decides how to
				// interpret it.
				this.Quality = Quality;
				writeBehaviour = WriteBehaviour;
				// Image is stored last, through the property that hides the base member.
				this.Image = Image;
			}

			/// <summary>
			/// Indicates how the output should be written
			/// </summary>
			public WriteBehaviours WriteBehaviour {
				get
				{
					return writeBehaviour;
				}
			}

			/// <summary>
			/// The source array - not usually necessary to access this directly
			/// </summary>
			public Array SourceArray {
				get
				{
					return sourceArray;
				}
			}

			/// <summary>
			/// The destination stream the codec should write to
			/// </summary>
			public Stream DestinationStream {
				get
				{
					return destinationStream;
				}
			}

			/// <summary>
			/// The target transfer syntax
			/// </summary>
			public string OutputTransferSyntax {
				get
				{
					return outputTransferSyntax;
				}
			}

			/// <summary>
			/// An object that specifies the quality multiplier to be used by the codec.
			/// </summary>
			public object Quality {
				get
				{
					return quality;
				}
				// Settable so that a handler can adjust the quality before compression starts.
				set
				{
					quality = value;
				}
			}

			/// <summary>
			/// The Image in the process of being compressed.
			/// </summary>
			new public DicomImage Image {
				get
				{
					return image;
				}
				// Replacing the image here does not change the data set already given to the base
				// class.
				set
				{
					image = value;
				}
			}
		}
	}
}
#pragma warning restore 1591
