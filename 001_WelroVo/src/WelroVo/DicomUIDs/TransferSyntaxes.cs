/*
 * Defines one shared UID object for each DICOM transfer syntax, 37 in all. Each gets its dotted
 * identifier, the TransferSyntax category, a display name and a flag. The flag is true on exactly
 * the 14 entries that also carry Obsolete and whose name ends in "(Retired)", and false on the
 * other 23. The type initializer builds these static readonly fields once, in declaration order,
 * before first use, so code can pass the same instances around. Entries follow the numeric order
 * of the identifier components.
 */
using System;
using System.ComponentModel; 


using WelroVo.Enums;


namespace WelroVo.DicomUIDs
{
	/// <summary>
	/// The class holds no methods or state beyond the fields. To add a syntax, add one field with a
	/// new identifier and set the category, name and flag to fit the pattern used here.
	/// </summary>
	public static class TransferSyntaxes
	{
		/// <summary>
		/// The three uncompressed syntaxes share the 1.2.840.10008.1.2 root. The bare root is the
		/// implicit little endian form, suffix .1 is explicit little endian and suffix .2 is
		/// explicit big endian.
		/// </summary>
		public static readonly UID ImplicitVRLittleEndian = new UID("1.2.840.10008.1.2", UIDType.TransferSyntax, "Implicit VR Little Endian", false);
		public static readonly UID ExplicitVRLittleEndian = new UID("1.2.840.10008.1.2.1", UIDType.TransferSyntax, "Explicit VR Little Endian", false);
		/// <summary>
		/// This identifier extends the explicit little endian one with .99. Compared component by
		/// component it falls between .1 and .2, so it is declared here.
		/// </summary>
		public static readonly UID DeflatedExplicitVRLittleEndian = new UID("1.2.840.10008.1.2.1.99", UIDType.TransferSyntax, "Deflated Explicit VR Little Endian", false);
		public static readonly UID ExplicitVRBigEndian = new UID("1.2.840.10008.1.2.2", UIDType.TransferSyntax, "Explicit VR Big Endian", false);
		/// <summary>
		/// JPEG processes use suffixes .4.50 to .4.66, seventeen values. Only .50, .51 and .57 are
		/// current; the other fourteen are retired.
		/// </summary>
		public static readonly UID JPEGBaseline = new UID("1.2.840.10008.1.2.4.50", UIDType.TransferSyntax, "JPEG Baseline (Process 1)", false);
		public static readonly UID JPEGExtended = new UID("1.2.840.10008.1.2.4.51", UIDType.TransferSyntax, "JPEG Extended (Process 2 & 4)", false);
		/// <summary>
		/// This is the first retired entry. Each retired field carries both Obsolete and
		/// EditorBrowsable Advanced, so uses compile with a warning and editors may hide the name,
		/// but the object still exists like any other.
		/// </summary>
		[Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
		public static readonly UID JPEGExtendedProcess3and5 = new UID("1.2.840.10008.1.2.4.52", UIDType.TransferSyntax, "JPEG Extended (Process 3 & 5) (Retired)", true);
		/// <summary>
		/// Attributes in one list may appear in any order. This line differs from its neighbours
		/// only in layout, not in effect.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced), Obsolete("Retired UID - should not be used in new implementions")]
		public static readonly UID JPEGSpectralSelectionNonHierarchicalProcess6and8 = new UID("1.2.840.10008.1.2.4.53", UIDType.TransferSyntax, "JPEG Spectral Selection, Non-Hierarchical (Process 6 & 8) (Retired)", true);
		[Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
		public static readonly UID JPEGSpectralSelectionNonHierarchicalProcess7and9 = new UID("1.2.840.10008.1.2.4.54", UIDType.TransferSyntax, "JPEG Spectral Selection, Non-Hierarchical (Process 7 & 9) (Retired)", true);
		[Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
		public static readonly UID JPEGFullProgressionNonHierarchicalProcess10and12 = new UID("1.2.840.10008.1.2.4.55", UIDType.TransferSyntax, "JPEG Full Progression, Non-Hierarchical (Process 10 & 12) (Retired)", true);
		[Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
		public static readonly UID JPEGFullProgressionNonHierarchicalProcess11and13 = new UID("1.2.840.10008.1.2.4.56", UIDType.TransferSyntax, "JPEG Full Progression, Non-Hierarchical (Process 11 & 13) (Retired)", true);
		/// <summary>
		/// Process 14 is current here, while its hierarchical counterparts at .4.65 and .4.66 below
		/// are retired. Suffix .4.70 adds the first-order prediction variant of the same process.
		/// </summary>
		public static readonly UID JPEGLossless = new UID("1.2.840.10008.1.2.4.57", UIDType.TransferSyntax, "JPEG Lossless, Non-Hierarchical (Process 14)", false);
		[EditorBrowsable(EditorBrowsableState.Advanced), Obsolete("Retired UID - should not be used in new implementions")]
		public static readonly UID JPEGLosslessNonHierarchicalProcess15 = new UID("1.2.840.10008.1.2.4.58", UIDType.TransferSyntax, "JPEG Lossless, Non-Hierarchical (Process 15) (Retired)", true);
		[Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
		public static readonly UID JPEGExtendedHierarchicalProcess16and18 = new UID("1.2.840.10008.1.2.4.59", UIDType.TransferSyntax, "JPEG Extended, Hierarchical (Process 16 & 18) (Retired)", true);
		[Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
		public static readonly UID JPEGExtendedHierarchicalProcess17and19 = new UID("1.2.840.10008.1.2.4.60", UIDType.TransferSyntax, "JPEG Extended, Hierarchical (Process 17 & 19) (Retired)", true);
		[Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
		public static readonly UID JPEGSpectralSelectionHierarchicalProcess20and22 = new UID("1.2.840.10008.1.2.4.61", UIDType.TransferSyntax, "JPEG Spectral Selection, Hierarchical (Process 20 & 22) (Retired)", true);
		[Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
		public static readonly UID JPEGSpectralSelectionHierarchicalProcess21and23 = new UID("1.2.840.10008.1.2.4.62", UIDType.TransferSyntax, "JPEG Spectral Selection, Hierarchical (Process 21 & 23) (Retired)", true);
		[Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
		public static readonly UID JPEGFullProgressionHierarchicalProcess24and26 = new UID("1.2.840.10008.1.2.4.63", UIDType.TransferSyntax, "JPEG Full Progression, Hierarchical (Process 24 & 26) (Retired)", true);
		[EditorBrowsable(EditorBrowsableState.Advanced), Obsolete("Retired UID - should not be used in new implementions")]
		public static readonly UID JPEGFullProgressionHierarchicalProcess25and27 = new UID("1.2.840.10008.1.2.4.64", UIDType.TransferSyntax, "JPEG Full Progression, Hierarchical (Process 25 & 27) (Retired)", true);
		[Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
		public static readonly UID JPEGLosslessHierarchicalProcess28 = new UID("1.2.840.10008.1.2.4.65", UIDType.TransferSyntax, "JPEG Lossless, Hierarchical (Process 28) (Retired)", true);
		[Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
		public static readonly UID JPEGLosslessHierarchicalProcess29 = new UID("1.2.840.10008.1.2.4.66", UIDType.TransferSyntax, "JPEG Lossless, Hierarchical (Process 29) (Retired)", true);
		/// <summary>
		/// Numbering jumps from .4.66 to .4.70 and then groups by codec in tens: .4.8x for JPEG-LS,
		/// .4.9x for JPEG 2000 and JPIP, and .4.10x for MPEG.
		/// </summary>
		public static readonly UID JPEGLosslessFirstOrder = new UID("1.2.840.10008.1.2.4.70", UIDType.TransferSyntax, "JPEG Lossless, Non-Hierarchical, First-Order Prediction (Process 14 [Selection Value 1])", false);
		public static readonly UID JPEGLSLossless = new UID("1.2.840.10008.1.2.4.80", UIDType.TransferSyntax, "JPEG-LS Lossless Image Compression", false);
		public static readonly UID JPEGLSLossy = new UID("1.2.840.10008.1.2.4.81", UIDType.TransferSyntax, "JPEG-LS Lossy (Near-Lossless) Image Compression", false);
		public static readonly UID JPEG2000Lossless = new UID("1.2.840.10008.1.2.4.90", UIDType.TransferSyntax, "JPEG 2000 Image Compression (Lossless Only)", false);
		public static readonly UID JPEG2000Lossy = new UID("1.2.840.10008.1.2.4.91", UIDType.TransferSyntax, "JPEG 2000 Image Compression", false);
		public static readonly UID JPEG2000Part2MulticomponentImageCompressionLosslessOnly = new UID("1.2.840.10008.1.2.4.92", UIDType.TransferSyntax, "JPEG 2000 Part 2 Multi-component Image Compression (Lossless Only)", false);
		public static readonly UID JPEG2000Part2MulticomponentImageCompression = new UID("1.2.840.10008.1.2.4.93", UIDType.TransferSyntax, "JPEG 2000 Part 2 Multi-component Image Compression", false);
		public static readonly UID JPIPReferenced = new UID("1.2.840.10008.1.2.4.94", UIDType.TransferSyntax, "JPIP Referenced", false);
		public static readonly UID JPIPReferencedDeflate = new UID("1.2.840.10008.1.2.4.95", UIDType.TransferSyntax, "JPIP Referenced Deflate", false);
		/// <summary>
		/// The order is by numeric component, so .4.100 comes after .4.95. A plain string sort of
		/// the identifiers would put .4.100 before .4.50.
		/// </summary>
		public static readonly UID MPEG2 = new UID("1.2.840.10008.1.2.4.100", UIDType.TransferSyntax, "MPEG2 Main Profile @ Main Level", false);
		public static readonly UID MPEG2_HL = new UID("1.2.840.10008.1.2.4.101", UIDType.TransferSyntax, "MPEG2 Main Profile @ High Level", false);
		public static readonly UID MPEG4 = new UID("1.2.840.10008.1.2.4.102", UIDType.TransferSyntax, "MPEG-4 AVC/H.264 High Profile / Level 4.1", false);
		public static readonly UID MPEG4_BD = new UID("1.2.840.10008.1.2.4.103", UIDType.TransferSyntax, "MPEG-4 AVC/H.264 BD-compatible High Profile / Level 4.1", false);
		/// <summary>
		/// Short suffixes under the root resume here: .5 for RLE and .6.x for the two encapsulation
		/// forms, all current.
		/// </summary>
		public static readonly UID RLELossless = new UID("1.2.840.10008.1.2.5", UIDType.TransferSyntax, "RLE Lossless", false);
		public static readonly UID RFC2557MIMEencapsulation = new UID("1.2.840.10008.1.2.6.1", UIDType.TransferSyntax, "RFC 2557 MIME encapsulation", false);
		public static readonly UID XMLEncoding = new UID("1.2.840.10008.1.2.6.2", UIDType.TransferSyntax, "XML Encoding", false);
	}
}
