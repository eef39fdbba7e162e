using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using WelroVo.DicomUIDs;

namespace WelroVo
{
    /// <summary>
    ///  A dataset represents a collection of DICOM attributes.
    ///  </summary>

    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
	{
		/// <summary>
		/// Used by the inflated codec when a deflated syntax is processed.
		/// </summary>
		public Func<int, Stream> CompressedFrameStream;

		// VR code of "UN"
		private const ushort UnknownVR = 0x554E;

		/// <summary>
		/// Write the dataset to a DICOM file
		/// </summary>
		/// <param name="TransferSyntax">Required Transfer Syntax</param>
		/// <param name="FileName">Name of the file to be written to</param>
		/// Quality Desired image quality (used for JPEG files only)

		public void Write(string FileName, string TransferSyntax, object Quality, DicomDataSet MetaHeader)
		{
			// An empty string and a null behaviour are passed for the last two arguments.
			WriteToFile(FileName, true, TransferSyntax, Quality, MetaHeader, "",null);
		}

		/// <summary>
		/// Write the dataset to a DICOM file with selected behaviour
		/// </summary>
		/// <param name="FileName">Name of the file to be written to</param>
		/// Quality Desired image quality (used for JPEG files only)
		/// <param name="TransferSyntax">The Transfer Syntax</param>
		/// <param name="Behaviour">The selected write behaviour</param>

		public void Write(string FileName, string TransferSyntax, object Quality, DicomDataSet MetaHeader, WriteBehaviours Behaviour)
		{
			WriteToFile(FileName, true, TransferSyntax, Quality, MetaHeader, "", Behaviour);
		}

		/// <summary>
		/// Write the dataset to a Stream with selected behaviour, including a part10 file header.
		/// </summary>
		/// <param name="Stream">Stream to be written to</param>
		/// <param name="TransferSyntax">The Transfer Syntax</param>
		/// <param name="Quality">Desired image quality (used for JPEG files only)</param>
		/// <param name="MetaHeader">Meta header dataset</param>
		/// <param name="Behaviour">The selected write behaviour</param>

		public void Write(Stream Stream, string TransferSyntax, object Quality, DicomDataSet MetaHeader, WriteBehaviours Behaviour)
		{
			WriteToStream(Stream, true, TransferSyntax, Quality, MetaHeader, Behaviour);
		}

		/// <summary>
		/// Write the dataset to a DICOM file
		/// </summary>
		/// <param name="FileName">The required dicom file name</param>
		/// <param name="isPart10">Flag that determines if a PS 3.10 file header will be written</param>

		public void Write(string FileName, bool isPart10)
		{
			// Without a stated syntax, every overload writes Explicit VR Little Endian.
			WriteToFile(FileName, isPart10, TransferSyntaxes.ExplicitVRLittleEndian, null, null, "",null);
		}

		/// <summary>
		/// Write the dataset to a DICOM file
		/// </summary>
		/// <param name="FileName">The required dicom file name</param>
		/// <param name="TransferSyntax">The required Transfer Syntax</param>
		/// <param name="MetaHeader">Optional meta header dataset to be written</param>

		public void Write(string FileName, string TransferSyntax, DicomDataSet MetaHeader)
		{
			WriteToFile(FileName, true, TransferSyntax, null, MetaHeader, "",null);
		}

		/// <summary>
		/// Write the dataset to a DICOM file
		/// </summary>
		/// <param name="FileName">The required dicom file name</param>
		/// <param name="TransferSyntax">The required Transfer Syntax</param>

		public void Write(string FileName, string TransferSyntax)
		{
			WriteToFile(FileName, true, TransferSyntax, null, null, "",null);
		}

		/// <summary>
		/// Write the dataset to a DICOM file
		/// </summary>
		/// <param name="FileName">The required dicom file name</param>

		public void Write(string FileName)
		{
			WriteToFile(FileName, true, TransferSyntaxes.ExplicitVRLittleEndian, null, null, "",null);
		}

		/// <summary>
		/// Write the dataset to a DICOM file
		/// </summary>
		/// <param name="FileName">The required dicom file name</param>
		/// <param name="MetaHeader">Optional meta header dataset to be written</param>

		public void Write(string FileName, DicomDataSet MetaHeader)
		{
			WriteToFile(FileName, true, TransferSyntaxes.ExplicitVRLittleEndian, null, MetaHeader, "",null);
		}

		/// <summary>
		/// Write the dataset to a Stream
		/// </summary>
		/// <param name="Stream">Stream to be written to</param>
		/// <param name="TransferSyntax">Required Transfer Syntax</param>
		/// <param name="Quality">Desired image quality (used for JPEG files only)</param>

		public void Write(Stream Stream, string TransferSyntax, object Quality)
		{
			// Stream and buffer overloads write a Part 10 header unless isPart10 is passed as
			// false.
			WriteToStream(Stream, true, TransferSyntax, Quality, null,null);
		}

		/// <summary>
		/// Write the dataset to a Stream
		/// </summary>
		/// <param name="Stream">Stream to be written to</param>
		/// <param name="isPart10">Flag that determines if a Part 10 file header is to be written</param>

		public void Write(Stream Stream, bool isPart10)
		{
			WriteToStream(Stream, isPart10, TransferSyntaxes.ExplicitVRLittleEndian, null, null,null);
		}

		/// <summary>
		/// Write the dataset to a Stream
		/// </summary>
		/// <param name="Stream">Stream to be written to</param>
		/// <param name="TransferSyntax">The required transfer syntax</param>

		public void Write(Stream Stream, string TransferSyntax)
		{
			WriteToStream(Stream, true, TransferSyntax, null, null,null);
		}

		/// <summary>
		/// Write the dataset to a Stream
		/// </summary>
		/// <param name="Stream">Stream to be written to</param>
		/// <param name="TransferSyntax">The required transfer syntax</param>

		public void Write(Stream Stream, string TransferSyntax, DicomDataSet MetaHeader)
		{
			WriteToStream(Stream, true, TransferSyntax, null, MetaHeader,null);
		}

		/// <summary>
		/// Write the dataset to a Stream
		/// </summary>
		/// <param name="Stream">Stream to be written to</param>

		public void Write(Stream Stream)
		{
			WriteToStream(Stream, true, TransferSyntaxes.ExplicitVRLittleEndian, null, null,null);
		}

		/// <summary>
		/// Write the dataset to a byte array
		/// </summary>
		/// <param name="Array">Destination array</param>
		/// <param name="TransferSyntax">Required transfer syntax</param>
		/// <param name="Quality">Desired image quality (used for JPEG files only)</param>

		public void Write(out byte[] Array, string TransferSyntax, object Quality)
		{
			WriteToBuffer(out Array, true, TransferSyntax, Quality, null,null);
		}

		/// <summary>
		/// Write the dataset to a byte array
		/// </summary>
		/// <param name="Array">Destination array</param>
		/// <param name="isPart10">Flag that determines if a Part 10 file is to be written</param>

		public void Write(out byte[] Array, bool isPart10)
		{
			WriteToBuffer(out Array, isPart10, TransferSyntaxes.ExplicitVRLittleEndian, null, null,null);
		}

		/// <summary>
		/// Write the dataset to a byte array
		/// </summary>
		/// <param name="Array">Destination array</param>
		/// <param name="TransferSyntax">Required transfer syntax</param>

		public void Write(out byte[] Array, string TransferSyntax)
		{
			WriteToBuffer(out Array, true, TransferSyntax, null, null,null);
		}

		/// <summary>
		/// Write the dataset to a byte array enumeration
		/// </summary>
		/// <param name="arrays">Destination arrays</param>
		/// <param name="TransferSyntax">Required transfer syntax</param>
		/// <param name="pagedBufferSize">Minimum size of each array in the enumeration.</param>

		public void Write(out IEnumerable<byte[]> arrays, string TransferSyntax, int pagedBufferSize = 65535)
		{
			// Output is split into arrays of at least pagedBufferSize bytes, 65535 by default.
			WriteFrameChunks(out arrays, pagedBufferSize, true, TransferSyntax, null, null,null);
		}

		/// <summary>
		/// Write the dataset to a byte array
		/// </summary>
		/// <param name="Array">Destination array</param>

		public void Write(out byte[] Array)
		{
			WriteToBuffer(out Array, true, TransferSyntaxes.ExplicitVRLittleEndian, null, null,null);
		}

		/// <summary>
		/// Reads into this dataset in Default mode, otherwise writes it. Returns the total encoded
		/// length in bytes.
		/// </summary>
		internal uint WriteDataSet(DataElementCodec Codec, ScanMode Mode, FileLogger Logger)
		{
			uint Length;

			Codec.isLoaded = true;

			//	Deflated syntaxes are processed through a compressing or decompressing stream

			if (Codec.isDeflatedSyntax)
			{
				AssociationStream associationStream = new AssociationStream(Codec, Mode);
				DeflateStream deflateStream;
				// Any mode other than Default writes, so it compresses into the association
				// stream. Default reads, so it decompresses.
				if (Mode != ScanMode.Default)
					deflateStream = new DeflateStream(associationStream, CompressionMode.Compress);
				else
					deflateStream = new DeflateStream(associationStream, CompressionMode.Decompress);

				long totalLength = 0;
				// A total length is known only when the codec is a reader. Otherwise it stays 0.
				DicomReaderBase reader = Codec as DicomReaderBase;
				if (reader != null)
					totalLength = reader.GetTotalLength();

				// The inner codec works on the inflated data under the matching non-deflated
				// syntax. The returned length therefore counts inflated bytes, not bytes on the
				// wire.
				StreamSourceEntry inflatedCodec = new StreamSourceEntry(deflateStream, false, Mode, false, CompressedFrameStream, totalLength);
				inflatedCodec.SetTransferSyntax(DicomHelpers.InflatedSyntaxOf(Codec.transferSyntaxUid));

				uint inflatedLength = WriteDataSet(inflatedCodec, Mode, Logger);
				// Only Small mode finishes the compressed output. The inner codec is flushed
				// first, then the deflate stream, then the outer codec. Done in another order,
				// compressed bytes still buffered could be lost.
				if (Mode == ScanMode.Small)
				{
					inflatedCodec.WriteValue(TagKind.Default2, Mode, false);
					deflateStream.Flush();
					deflateStream.Close();
					Codec.WriteValue(TagKind.Default2, Mode, false);
				}
				return inflatedLength;
			}

			// A read rebuilds the dataset from scratch. The syntax is taken from the codec, and
			// any existing attributes are removed, so a repeated read does not merge with earlier
			// content.
			if (Mode == ScanMode.Default)
			{
				SetTransferSyntax(Codec.transferSyntaxUid);
				attributes.Clear();
			}

			Length = 0;

			// A write encodes pixels first. It then writes the dataset returned by
			// CompressPixelData, which may differ from this one, and sums the length of each
			// attribute.
			if (Mode != ScanMode.Default)
			{
				Codec.writer.Configure(Pixels, Codec, this);
				DicomDataSet target = CompressPixelData(Codec.writer);
				foreach (DicomAttribute current in target)
					Length += current.HasVrOverride(Codec, Mode, target, Logger);
				return Length;
			}

			try
			{
				while (Codec.HasMoreData())
				{
					DicomAttribute current = new DicomAttribute(this);
					Length += current.HasVrOverride(Codec, Mode, this, Logger);
					// Reset after each attribute, so only the first attribute of a read sees the
					// loaded flag set above.
					Codec.isLoaded = false;

					// These attributes are read to keep the stream position but never added:
					// element 0, element 1 of groups 0 and 8, element 65532, the fixed tag in
					// group 65534, attributes outside the core encoding, and every attribute when
					// the codec cannot continue on error.
					bool isSkipped = current._Element == 0 ||
						((current._Group == 0 || current._Group == 8) && current._Element == 1) ||
						(current._Group == 65534 && current._Element == 57565) ||
						current._Element == 65532 ||
						!current.CoreEncoding ||
						!Codec.canContinueOnError;

					if (!isSkipped)
					{
						// When the dictionary knows the tag, and its VR differs from the VR read,
						// the pair is checked. Unknown ("UN") dictionary entries are left alone.
						if (Codec.GetReadBehaviours().TryConvertInvalidTags)
						{
							CVRType dictionaryVR = CDataDict.FindVR(current._Group, current._Element, this);
							if (dictionaryVR != UnknownVR)
							{
								CVRType attributeVR = current.VRType;
								if (attributeVR != (ushort)dictionaryVR)
									current.ValidateVRPair(dictionaryVR, attributeVR);
							}
						}

						bool isPrivate = current.Group % 2 > 0;
						// Even-group attributes are always kept. An odd-group (private) attribute
						// is kept when private attributes are neither ignored nor
						// read-and-discarded, or when its tag is listed explicitly. The key packs
						// group and element into one value: group 0x0029 with element 0x1010 gives
						// 0x00291010.
						if (!isPrivate ||
							(!Codec.GetReadBehaviours().IgnoreAllPrivateAttributes && !Codec.GetReadBehaviours().ReadAndDiscardPrivateAttributes) ||
							Codec.GetReadBehaviours().PrivateAttributesToRead.Contains((ulong)((current.Group & 65535) << 16 | current.Element & 65535)))
						{
							Add(current);
						}
					}

					// Zero turns this cutoff off. The matching attribute has already been added,
					// so it is included, and reading stops after it.
					if (Codec.GetReadBehaviours().IgnoreAfterTag != 0u &&
						Codec.GetReadBehaviours().IgnoreAfterTag == current.GetTag())
					{
						Codec.MarkComplete();
					}
				}
			}
			catch (Exception e)
			{
				// Only exceptions the codec is allowed to ignore are swallowed. Reading then ends,
				// and the attributes added so far and their summed length are kept.
				if (!ShouldIgnoreException(Codec, e))
					throw;
				Codec.MarkComplete();
			}

			return Length;
		}

        /// <summary>
        /// Returns true only when BitsAllocated is not 8, 16 or 32.
        /// </summary>
        internal bool HasValidBitsAllocated()
		{
			switch (this.BitsAllocated)
			{
				case 8:
				case 16:
					return false;
			}
			return BitsAllocated != 32;
		}
	}
}
