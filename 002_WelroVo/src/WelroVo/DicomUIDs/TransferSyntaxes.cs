/*
 * Exposes each DICOM transfer syntax as a shared, read-only UID instance built once when the class
 * is first initialized, so callers can name a syntax by field instead of retyping its dotted
 * string. Every field passes the same four arguments to the UID constructor: the dotted UID value,
 * UIDType.TransferSyntax, descriptive text, and a flag. The flag is true on exactly the entries
 * that are also marked Obsolete and described as Retired. The class holds no other state and has
 * no methods, and being readonly, the field references cannot be reassigned after initialization.
 */
using System;
using System.ComponentModel;
using WelroVo;
using WelroVo.Enums;

namespace WelroVo.DicomUIDs
{
	using System;
	
	/// <summary>
	/// Predefined UIDs for the standard transfer syntaxes.
	/// </summary>
	public static class TransferSyntaxes
	{

		/// <summary>
		/// Implicit VR Little Endian is, per its description, the DICOM default syntax.
		/// EditorBrowsableState.Advanced, applied to every field here, keeps these members out of
		/// editor completion lists unless advanced members are shown, without limiting whether code
		/// can use them.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID ImplicitVRLittleEndian = new UID ("1.2.840.10008.1.2", UIDType.TransferSyntax, "Implicit VR Little Endian: Default Transfer Syntax for DICOM", false);

		/// <summary>
		/// This value differs from the implicit entry above only by a trailing .1 component. The
		/// explicit VR little endian branch continues at .1.98 and .1.99 below, so code that
		/// branches on these values must compare whole values or components, not leading text.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID ExplicitVRLittleEndian = new UID ("1.2.840.10008.1.2.1", UIDType.TransferSyntax, "Explicit VR Little Endian", false);

		/// <summary>
		/// Per its description, this entry keeps the explicit VR little endian encoding but stores
		/// uncompressed data in encapsulated form, under .1.2.1.98.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID EncapsulatedUncompressedExplicitVRLittleEndian = new UID ("1.2.840.10008.1.2.1.98", UIDType.TransferSyntax, "Encapsulated Uncompressed Explicit VR Little Endian", false);

		/// <summary>
		/// Under the DICOM standard, the data set encoded with this syntax is deflate-compressed,
		/// so a reader has to inflate it before it can parse elements.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID DeflatedExplicitVRLittleEndian = new UID ("1.2.840.10008.1.2.1.99", UIDType.TransferSyntax, "Deflated Explicit VR Little Endian", false);

		/// <summary>
		/// The Obsolete attribute and a true final argument travel together on every retired entry
		/// in this class, and referencing this field produces an obsolete warning. It is the only
		/// big-endian syntax listed here.
		/// </summary>
		[Obsolete("Retired UID should not be used in new implementations.")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID ExplicitVRBigEndian = new UID ("1.2.840.10008.1.2.2", UIDType.TransferSyntax, "Explicit VR Big Endian (Retired)", true);

		/// <summary>
		/// JPEG Baseline is described as the default lossy syntax for 8-bit images, and
		/// JPEGExtended below as the default for 12-bit. The .4.50 to .4.66 values rise in the same
		/// order as the JPEG process numbers in their descriptions.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEGBaseline = new UID ("1.2.840.10008.1.2.4.50", UIDType.TransferSyntax, "JPEG Baseline (Process 1): Default Transfer Syntax for Lossy JPEG 8 Bit Image Compression", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEGExtended = new UID ("1.2.840.10008.1.2.4.51", UIDType.TransferSyntax, "JPEG Extended (Process 2 and 4): Default Transfer Syntax for Lossy JPEG 12 Bit Image Compression (Process 4 only)", false);

		/// <summary>
		/// From .4.52 through .4.66, every entry except JPEGLossless at .4.57 is retired, so only
		/// .50, .51 and .57 remain active in that range.
		/// </summary>
		[Obsolete("Retired UID should not be used in new implementations.")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEGExtended35 = new UID ("1.2.840.10008.1.2.4.52", UIDType.TransferSyntax, "JPEG Extended (Process 3 and 5) (Retired)", true);

		[Obsolete("Retired UID should not be used in new implementations.")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEGSpectralSelectionNonHierarchical68 = new UID ("1.2.840.10008.1.2.4.53", UIDType.TransferSyntax, "JPEG Spectral Selection, Non-Hierarchical (Process 6 and 8) (Retired)", true);

		[Obsolete("Retired UID should not be used in new implementations.")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEGSpectralSelectionNonHierarchical79 = new UID ("1.2.840.10008.1.2.4.54", UIDType.TransferSyntax, "JPEG Spectral Selection, Non-Hierarchical (Process 7 and 9) (Retired)", true);

		[Obsolete("Retired UID should not be used in new implementations.")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEGFullProgressionNonHierarchical1012 = new UID ("1.2.840.10008.1.2.4.55", UIDType.TransferSyntax, "JPEG Full Progression, Non-Hierarchical (Process 10 and 12) (Retired)", true);

		[Obsolete("Retired UID should not be used in new implementations.")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEGFullProgressionNonHierarchical1113 = new UID ("1.2.840.10008.1.2.4.56", UIDType.TransferSyntax, "JPEG Full Progression, Non-Hierarchical (Process 11 and 13) (Retired)", true);

		/// <summary>
		/// Process 14 appears twice: here at .4.57, and as JPEGLosslessFirstOrder at .4.70. The
		/// .4.70 description narrows it to selection value 1 and names it the default for lossless
		/// JPEG image compression.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEGLossless = new UID ("1.2.840.10008.1.2.4.57", UIDType.TransferSyntax, "JPEG Lossless, Non-Hierarchical (Process 14)", false);

		[Obsolete("Retired UID should not be used in new implementations.")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEGLosslessNonHierarchical15 = new UID ("1.2.840.10008.1.2.4.58", UIDType.TransferSyntax, "JPEG Lossless, Non-Hierarchical (Process 15) (Retired)", true);

		[Obsolete("Retired UID should not be used in new implementations.")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEGExtendedHierarchical1618 = new UID ("1.2.840.10008.1.2.4.59", UIDType.TransferSyntax, "JPEG Extended, Hierarchical (Process 16 and 18) (Retired)", true);

		[Obsolete("Retired UID should not be used in new implementations.")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEGExtendedHierarchical1719 = new UID ("1.2.840.10008.1.2.4.60", UIDType.TransferSyntax, "JPEG Extended, Hierarchical (Process 17 and 19) (Retired)", true);

		[Obsolete("Retired UID should not be used in new implementations.")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEGSpectralSelectionHierarchical2022 = new UID ("1.2.840.10008.1.2.4.61", UIDType.TransferSyntax, "JPEG Spectral Selection, Hierarchical (Process 20 and 22) (Retired)", true);

		[Obsolete("Retired UID should not be used in new implementations.")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEGSpectralSelectionHierarchical2123 = new UID ("1.2.840.10008.1.2.4.62", UIDType.TransferSyntax, "JPEG Spectral Selection, Hierarchical (Process 21 and 23) (Retired)", true);

		[Obsolete("Retired UID should not be used in new implementations.")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEGFullProgressionHierarchical2426 = new UID ("1.2.840.10008.1.2.4.63", UIDType.TransferSyntax, "JPEG Full Progression, Hierarchical (Process 24 and 26) (Retired)", true);

		[Obsolete("Retired UID should not be used in new implementations.")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEGFullProgressionHierarchical2527 = new UID ("1.2.840.10008.1.2.4.64", UIDType.TransferSyntax, "JPEG Full Progression, Hierarchical (Process 25 and 27) (Retired)", true);

		[Obsolete("Retired UID should not be used in new implementations.")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEGLosslessHierarchical28 = new UID ("1.2.840.10008.1.2.4.65", UIDType.TransferSyntax, "JPEG Lossless, Hierarchical (Process 28) (Retired)", true);

		[Obsolete("Retired UID should not be used in new implementations.")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEGLosslessHierarchical29 = new UID ("1.2.840.10008.1.2.4.66", UIDType.TransferSyntax, "JPEG Lossless, Hierarchical (Process 29) (Retired)", true);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEGLosslessFirstOrder = new UID ("1.2.840.10008.1.2.4.70", UIDType.TransferSyntax, "JPEG Lossless, Non-Hierarchical, First-Order Prediction (Process 14 [Selection Value 1]): Default Transfer Syntax for Lossless JPEG Image Compression", false);

		/// <summary>
		/// The values .80 and .81 split JPEG-LS into a lossless form and a form described as lossy
		/// or near-lossless, so only .80 promises bit-exact pixel data.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEGLSLossless = new UID ("1.2.840.10008.1.2.4.80", UIDType.TransferSyntax, "JPEG-LS Lossless Image Compression", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEGLSLossy = new UID ("1.2.840.10008.1.2.4.81", UIDType.TransferSyntax, "JPEG-LS Lossy (Near-Lossless) Image Compression", false);

		/// <summary>
		/// JPEG 2000 comes as .90 lossless-only and .91 general, and the Part 2 multi-component
		/// pair repeats that split at .92 and .93. The .91 and .93 descriptions carry no
		/// lossless-only restriction.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEG2000Lossless = new UID ("1.2.840.10008.1.2.4.90", UIDType.TransferSyntax, "JPEG 2000 Image Compression (Lossless Only)", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEG2000Lossy = new UID ("1.2.840.10008.1.2.4.91", UIDType.TransferSyntax, "JPEG 2000 Image Compression", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEG2000Part2MulticomponentImageCompressionLosslessOnly = new UID ("1.2.840.10008.1.2.4.92", UIDType.TransferSyntax, "JPEG 2000 Part 2 Multi-component Image Compression (Lossless Only)", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEG2000MC = new UID ("1.2.840.10008.1.2.4.93", UIDType.TransferSyntax, "JPEG 2000 Part 2 Multi-component Image Compression", false);

		/// <summary>
		/// The JPIP entries come in pairs of a plain and a Deflate form of the same referenced
		/// kind: .94 and .95 here, and .204 and .205 for HTJ2K further down.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPIPReferenced = new UID ("1.2.840.10008.1.2.4.94", UIDType.TransferSyntax, "JPIP Referenced", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPIPReferencedDeflate = new UID ("1.2.840.10008.1.2.4.95", UIDType.TransferSyntax, "JPIP Referenced Deflate", false);

		/// <summary>
		/// Each fragmentable UID appends .1 to its base value. For example, .4.100 becomes
		/// .4.100.1, so a StartsWith test against the MPEG2 value also matches MPEG2MPMLF. Tell
		/// these two apart by comparing exact values.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID MPEG2 = new UID ("1.2.840.10008.1.2.4.100", UIDType.TransferSyntax, "MPEG2 Main Profile / Main Level", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID MPEG2MPMLF = new UID ("1.2.840.10008.1.2.4.100.1", UIDType.TransferSyntax, "Fragmentable MPEG2 Main Profile / Main Level", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID MPEG2_HL = new UID ("1.2.840.10008.1.2.4.101", UIDType.TransferSyntax, "MPEG2 Main Profile / High Level", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID MPEG2MPHLF = new UID ("1.2.840.10008.1.2.4.101.1", UIDType.TransferSyntax, "Fragmentable MPEG2 Main Profile / High Level", false);

		/// <summary>
		/// From .4.100 through .4.106, every syntax has a fragmentable twin on the next field. The
		/// HEVC entries at .107 and .108 have no such twin in this class.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID MPEG4 = new UID ("1.2.840.10008.1.2.4.102", UIDType.TransferSyntax, "MPEG-4 AVC/H.264 High Profile / Level 4.1", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID MPEG4HP41F = new UID ("1.2.840.10008.1.2.4.102.1", UIDType.TransferSyntax, "Fragmentable MPEG-4 AVC/H.264 High Profile / Level 4.1", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID MPEG4_BD = new UID ("1.2.840.10008.1.2.4.103", UIDType.TransferSyntax, "MPEG-4 AVC/H.264 BD-compatible High Profile / Level 4.1", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID MPEG4HP41BDF = new UID ("1.2.840.10008.1.2.4.103.1", UIDType.TransferSyntax, "Fragmentable MPEG-4 AVC/H.264 BD-compatible High Profile / Level 4.1", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID MPEG4HP422D = new UID ("1.2.840.10008.1.2.4.104", UIDType.TransferSyntax, "MPEG-4 AVC/H.264 High Profile / Level 4.2 For 2D Video", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID MPEG4HP422DF = new UID ("1.2.840.10008.1.2.4.104.1", UIDType.TransferSyntax, "Fragmentable MPEG-4 AVC/H.264 High Profile / Level 4.2 For 2D Video", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID MPEG4HP423D = new UID ("1.2.840.10008.1.2.4.105", UIDType.TransferSyntax, "MPEG-4 AVC/H.264 High Profile / Level 4.2 For 3D Video", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID MPEG4HP423DF = new UID ("1.2.840.10008.1.2.4.105.1", UIDType.TransferSyntax, "Fragmentable MPEG-4 AVC/H.264 High Profile / Level 4.2 For 3D Video", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID MPEG4HP42STEREO = new UID ("1.2.840.10008.1.2.4.106", UIDType.TransferSyntax, "MPEG-4 AVC/H.264 Stereo High Profile / Level 4.2", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID MPEG4HP42STEREOF = new UID ("1.2.840.10008.1.2.4.106.1", UIDType.TransferSyntax, "Fragmentable MPEG-4 AVC/H.264 Stereo High Profile / Level 4.2", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID HEVCMP51 = new UID ("1.2.840.10008.1.2.4.107", UIDType.TransferSyntax, "HEVC/H.265 Main Profile / Level 5.1", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID HEVCM10P51 = new UID ("1.2.840.10008.1.2.4.108", UIDType.TransferSyntax, "HEVC/H.265 Main 10 Profile / Level 5.1", false);

		/// <summary>
		/// JPEG XL takes .110 to .112 in lossless, JPEG recompression and general forms. The
		/// high-throughput JPEG 2000 family then starts at .201, so no value between .112 and .201
		/// appears in this class.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEGXLLossless = new UID ("1.2.840.10008.1.2.4.110", UIDType.TransferSyntax, "JPEG XL Lossless", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEGXLJPEGRecompression = new UID ("1.2.840.10008.1.2.4.111", UIDType.TransferSyntax, "JPEG XL JPEG Recompression", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPEGXL = new UID ("1.2.840.10008.1.2.4.112", UIDType.TransferSyntax, "JPEG XL", false);

		/// <summary>
		/// The HTJ2K entries mirror the JPEG 2000 split: .201 is lossless only, .202 is lossless
		/// only with RPCL options, and .203 is general.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID HTJ2KLossless = new UID ("1.2.840.10008.1.2.4.201", UIDType.TransferSyntax, "High-Throughput JPEG 2000 Image Compression (Lossless Only)", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID HTJ2KLosslessRPCL = new UID ("1.2.840.10008.1.2.4.202", UIDType.TransferSyntax, "High-Throughput JPEG 2000 with RPCL Options Image Compression (Lossless Only)", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID HTJ2K = new UID ("1.2.840.10008.1.2.4.203", UIDType.TransferSyntax, "High-Throughput JPEG 2000 Image Compression", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPIPHTJ2KReferenced = new UID ("1.2.840.10008.1.2.4.204", UIDType.TransferSyntax, "JPIP HTJ2K Referenced", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID JPIPHTJ2KReferencedDeflate = new UID ("1.2.840.10008.1.2.4.205", UIDType.TransferSyntax, "JPIP HTJ2K Referenced Deflate", false);

		/// <summary>
		/// RLE Lossless at .1.2.5 sits outside the .1.2.4 branch, which holds every entry from
		/// JPEGBaseline through JPIPHTJ2KReferencedDeflate.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID RLELossless = new UID ("1.2.840.10008.1.2.5", UIDType.TransferSyntax, "RLE Lossless", false);

		/// <summary>
		/// Both .1.2.6 entries are retired and flagged true, so that branch offers no active syntax
		/// here.
		/// </summary>
		[Obsolete("Retired UID should not be used in new implementations.")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID RFC2557MIMEEncapsulation = new UID ("1.2.840.10008.1.2.6.1", UIDType.TransferSyntax, "RFC 2557 MIME encapsulation (Retired)", true);

		[Obsolete("Retired UID should not be used in new implementations.")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID XMLEncoding = new UID ("1.2.840.10008.1.2.6.2", UIDType.TransferSyntax, "XML Encoding (Retired)", true);

		/// <summary>
		/// The .1.2.7 branch holds the SMPTE ST 2110 entries, none of them retired. Two describe
		/// uncompressed active video, progressive or interlaced, and .7.3 describes PCM digital
		/// audio rather than image data.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID SMPTEST211020UncompressedProgressiveActiveVideo = new UID ("1.2.840.10008.1.2.7.1", UIDType.TransferSyntax, "SMPTE ST 2110-20 Uncompressed Progressive Active Video", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID SMPTEST211020UncompressedInterlacedActiveVideo = new UID ("1.2.840.10008.1.2.7.2", UIDType.TransferSyntax, "SMPTE ST 2110-20 Uncompressed Interlaced Active Video", false);

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID SMPTEST211030PCMDigitalAudio = new UID ("1.2.840.10008.1.2.7.3", UIDType.TransferSyntax, "SMPTE ST 2110-30 PCM Digital Audio", false);

		/// <summary>
		/// Deflated Image Frame Compression at .1.2.8.1 is a separate value from
		/// DeflatedExplicitVRLittleEndian at .1.2.1.99. One description ties deflate to image
		/// frames, the other to the whole explicit VR little endian encoding.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID DeflatedImageFrameCompression = new UID ("1.2.840.10008.1.2.8.1", UIDType.TransferSyntax, "Deflated Image Frame Compression", false);

		/// <summary>
		/// Worked example: this value is 1.2.840.10008.1.20, whose text begins with
		/// 1.2.840.10008.1.2, the leading text shared by every other field. A plain StartsWith test
		/// would place it in that branch, while splitting on dots yields a final component of 20,
		/// not 2.
		/// </summary>
		[Obsolete("Retired UID should not be used in new implementations.")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public readonly static UID Papyrus3ImplicitVRLittleEndian = new UID ("1.2.840.10008.1.20", UIDType.TransferSyntax, "Papyrus 3 Implicit VR Little Endian (Retired)", true);
	}
}
