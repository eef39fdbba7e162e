/*
 * Presents a DICOM data set's common attributes as properties and derives frame sizes and the
 * frame count from its image attributes. Most getters read through GetAttributeByKeyword and most
 * setters write through AddStringAttribute, so the properties share one attribute store.
 * SetPixelFile attaches pixel data from a file, and ReleasePixels clears whichever cache that
 * pixel source keeps. Send opens an association that proposes this data set's SOPClass and returns
 * the status the association last reported. FrameCount keeps its parsed value in CachedFrameCount,
 * and its setter updates that cache too.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using WelroVo.Internal;
using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomDataSet : System.Collections.Generic.IEnumerable<WelroVo.DicomAttribute>, System.Collections.IEnumerable, System.IDisposable
	{
		public void SetPixelFile(string FileName, string TransferSyntax, long InitialOffset, long FrameOffset)
		{
			DicomImage.FileOpener source = new DicomImage.FileOpener();
			source.FilePath = FileName;
			// For a non-native syntax, InitialOffset and FrameOffset go unused: the StreamCache
			// opens the file itself through the OpenFile delegate, and the stored transfer syntax
			// changes. The native branch passes the offsets to StreamPixelData and leaves the
			// stored syntax as it was.
			if (DicomHelpers.IsNonNativeSyntax(TransferSyntax))
			{
				StreamCache re = new StreamCache(TransferSyntax, new System.Func<int, System.IO.Stream>(source.OpenFile), CacheMode);
				DicomAttribute newAttribute = new DicomAttribute(this, re);
				Add(newAttribute);
				transferSyntax = TransferSyntax;
				return;
			}
			StreamPixelData streamPixels = new StreamPixelData();
			streamPixels.OpenFile(source.FilePath, InitialOffset, FrameOffset, TransferSyntax);
			Add(new DicomAttribute(this, streamPixels));
		}

		internal DicomDataSet GetSequenceItem(WelroVo.Enums.Keyword keyword, int index)
		{
			DicomAttribute dicomAttribute = GetAttributeByKeyword(keyword);
			if (!dicomAttribute.Exists)
			{
				return Empty;
			}
			DicomDataSetCollection dataSetCollection = dicomAttribute.ToDataSetCollection();
			// The index is 1-based. With 3 items, index 3 returns element [2], while index 0 or 4
			// returns Empty.
			if (index == 0 || dataSetCollection == null || index > dataSetCollection.Count)
			{
				return Empty;
			}
			return dataSetCollection[index - 1];
		}

		internal ushort Status => GetAttributeByKeyword(WelroVo.Enums.Keyword.Status).ReadUInt16();

		public string Name
		{
			get
			{
				return GetAttributeByKeyword(WelroVo.Enums.Keyword.PatientName).String;
			}
			set
			{
				AddStringAttribute(WelroVo.Enums.Keyword.PatientName, value);
			}
		}

		public string Modality
		{
			get
			{
				return GetAttributeByKeyword(WelroVo.Enums.Keyword.Modality).String;
			}
			set
			{
				AddStringAttribute(WelroVo.Enums.Keyword.Modality, value);
			}
		}

		public string PatientID
		{
			get
			{
				return GetAttributeByKeyword(WelroVo.Enums.Keyword.PatientID).String;
			}
			set
			{
				AddStringAttribute(WelroVo.Enums.Keyword.PatientID, value);
			}
		}

		public string AccessionNumber
		{
			get
			{
				return GetAttributeByKeyword(WelroVo.Enums.Keyword.AccessionNumber).String;
			}
			set
			{
				AddStringAttribute(WelroVo.Enums.Keyword.AccessionNumber, value);
			}
		}

		public string Sex
		{
			get
			{
				// The getter reads Value rather than String, so an absent value gives "" and any
				// other value must be a string.
				object value = this.GetAttributeByKeyword(WelroVo.Enums.Keyword.PatientSex).Value;
				if (value == null)
				{
					return "";
				}

				return (string)value;
			}
			set
			{
				AddStringAttribute(WelroVo.Enums.Keyword.PatientSex, value);
			}
		}

		public System.DateTime DateOfBirth
		{
			get
			{
				// An absent birth date reads as DateTime.MinValue.
				var value = this.GetAttributeByKeyword(WelroVo.Enums.Keyword.PatientBirthDate).Value;
				if (value == null)
				{
					return System.DateTime.MinValue;
				}

				return (DateTime)value;
			}
			set
			{
				Add(WelroVo.Enums.Keyword.PatientBirthDate, value);
			}
		}

		public string StudyUID
		{
			get
			{
				return GetAttributeByKeyword(WelroVo.Enums.Keyword.StudyInstanceUID).String;
			}
			set
			{
				AddStringAttribute(WelroVo.Enums.Keyword.StudyInstanceUID, value);
			}
		}

		public string SeriesUID
		{
			get
			{
				return GetAttributeByKeyword(WelroVo.Enums.Keyword.SeriesInstanceUID).String;
			}
			set
			{
				AddStringAttribute(WelroVo.Enums.Keyword.SeriesInstanceUID, value);
			}
		}

		internal void ReleasePixels()
		{
			if (Pixels != null)
			{
				// Only the stream dictionaries are cleared for the two cache types; any other
				// pixel source resets its own cache.
				if (Pixels is StreamCache)
				{
					Dictionary<int, Stream> dictionary_2 = ((StreamCache)Pixels).Streams2;
					if (dictionary_2 != null)
					{
						dictionary_2.Clear();
					}
				}
				else if (Pixels is CachedFrameStore)
				{
					Dictionary<int, Stream> dictionary = ((CachedFrameStore)Pixels).cachedStreams;
					if (dictionary != null)
					{
						dictionary.Clear();
					}
				}
				else
				{
					Pixels.ResetCache(this);
				}
			}
			// frameBlocks is cleared even when no pixels are attached.
			frameBlocks.Clear();
		}

		public string StudyDescription
		{
			get
			{
				return GetAttributeByKeyword(WelroVo.Enums.Keyword.StudyDescription).String;
			}
			set
			{
				AddStringAttribute(WelroVo.Enums.Keyword.StudyDescription, value);
			}
		}

		public string SeriesDescription
		{
			get
			{
				return GetAttributeByKeyword(WelroVo.Enums.Keyword.SeriesDescription).String;
			}
			set
			{
				AddStringAttribute(WelroVo.Enums.Keyword.SeriesDescription, value);
			}
		}

		public string InstanceUID
		{
			get
			{
				return GetAttributeByKeyword(WelroVo.Enums.Keyword.SOPInstanceUID).String;
			}
			set
			{
				AddStringAttribute(WelroVo.Enums.Keyword.SOPInstanceUID, value);
			}
		}

		public string SOPClass
		{
			get
			{
				// When the root directory record offset is present, SOPClass reports the Media
				// Storage Directory UID whatever SOPClassUID holds. The setter still writes
				// SOPClassUID.
				if (GetAttributeByKeyword(WelroVo.Enums.Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity).Exists)
				{
					return (string)WelroVo.DicomUIDs.SOPClasses.MediaStorageDirectory;
				}

				return GetAttributeByKeyword(WelroVo.Enums.Keyword.SOPClassUID).String;
			}
			set
			{
				AddStringAttribute(WelroVo.Enums.Keyword.SOPClassUID, value);
			}
		}

		public void Remove(int Group, int Element)
		{
			attributes.Remove(DicomAttribute.MakeTag((ushort)Group, (ushort)Element));
		}

		public void Remove(WelroVo.Enums.Keyword Keyword)
		{
			// The keyword value packs the group into its high 16 bits and the element into its low
			// 16. For 0x00100010, the right shift gives group 0x0010. The shift pair keeps element
			// 0x0010 with sign extension, and the ushort cast in the other overload restores the
			// original bits.
			Remove(((int)Keyword) >> 16, (((int)Keyword) << 16) >> 16);
		}

		public int Send(string Node, int Port, string CallingAE, string CalledAE)
		{
			return Send(Node, Port, CallingAE, CalledAE, null);
		}

		public int Send(string Node, int Port, string CallingAE, string CalledAE, IEnumerable<string> OfferedTS)
		{
			int result = default(int);
			using (DicomAssociation dicomAssociation = new DicomAssociation())
			{
				// An empty or null OfferedTS falls back to the single-argument Add, which uses
				// that overload's default syntaxes.
				if (OfferedTS != null && OfferedTS.Any())
				{
					dicomAssociation.RequestedContexts.Add(SOPClass, OfferedTS);
				}
				else
				{
					dicomAssociation.RequestedContexts.Add(SOPClass);
				}
				dicomAssociation.Open(Node, Port, CallingAE, CalledAE, "");
				dicomAssociation.SendInstances(this);
				// The status is read before the association is disposed at the end of the using
				// block.
				result = dicomAssociation.LastStatus;
			}
			return result;
		}

		internal bool DataSetPresent
		{
			get
			{
				// In DICOM, CommandDataSetType 0x0101 (257) means no data set follows. A missing
				// attribute defaults to 257, so it also reads as no data set.
				return !(257==GetIntOrDefault(WelroVo.Enums.Keyword.CommandDataSetType,257));
			}
		}

		/// <summary>
		/// Rounds the bit depth up to whole bytes: 12 bits give 2, and 8 bits give 1.
		/// </summary>
		internal int Bytes => (BitsAllocated + 7) / 8;

		internal bool ShouldBe422 => EffectivePhotometricInterpretation.Contains("422");

		/// <summary>
		/// The length is given in bits. For example, 512 x 512 pixels with 1 plane at 16 bits gives
		/// 4,194,304.
		/// </summary>
		internal uint BasicExpandedFrameLengthInBits => (uint)(GetAttributeByKeyword(WelroVo.Enums.Keyword.Columns).ReadInt16() * GetAttributeByKeyword(WelroVo.Enums.Keyword.Rows).ReadInt16() * Planes * BitsAllocated);

		internal uint GetRequestedFrameLength(WelroVo.Internal.PixelRequest request)
		{
			Size size = request.GetScaledSize(this);
			return (uint)(size.Width * size.Height * Planes * ((BitsAllocated + 7) / 8));
		}

		internal uint ExpandedFrameLength => (uint)(GetAttributeByKeyword(WelroVo.Enums.Keyword.Columns).ReadUInt16() * GetAttributeByKeyword(WelroVo.Enums.Keyword.Rows).ReadUInt16() * Planes * ((BitsAllocated + 7) / 8));

		internal uint NativeFrameLength
		{
			get
			{
				if (ShouldBe422)
				{
					// In 4:2:2, two pixels share their chroma samples, so the stored size is two
					// thirds of the expanded size. For 640 x 480 with 3 planes at 1 byte, 921,600
					// becomes 614,400. The multiplication comes before the division so that
					// nothing is truncated early.
					return ExpandedFrameLength * 2u / 3u;
				}

				return ExpandedFrameLength;
			}
		}

		internal int FrameCount
		{
			get
			{
				int result;
				try
				{
					if (CachedFrameCount > 0)
					{
						result = CachedFrameCount;
					}
					else
					{
						DicomAttribute dicomAttribute = GetAttributeByKeyword(WelroVo.Enums.Keyword.NumberOfFrames);
						// A stored "0" is raised to 1, and a missing or empty NumberOfFrames
						// counts as 1. A value that fails to parse returns 1 from the catch
						// without caching it, so it is parsed again on each read.
						CachedFrameCount = (dicomAttribute.ExistsWithValue ? Math.Max(1, int.Parse(dicomAttribute.String)) : 1);
						result = CachedFrameCount;
					}
				}
				catch
				{
					result = 1;
				}
				return result;
			}
			set
			{
				// NumberOfFrames is written only when the new or the current count exceeds 1. A
				// single-frame set therefore never gains the attribute, while going from several
				// frames to one writes "1". The cache is updated in every case.
				if (value > 1 || FrameCount > 1)
				{
					AddStringAttribute(WelroVo.Enums.Keyword.NumberOfFrames, value.ToString());
				}
				CachedFrameCount = value;
			}
		}
	}
}
