/*
 * Gives a DICOM data set recursive attribute traversal with one shared path object, XML and JSON
 * export, re-encoding of text values under a new character set, a per-frame render cache, and
 * in-place decompression. Export and decompression both build a CodecState aimed at explicit VR
 * little endian, pass it to CompressPixelData and work on the data set it returns. Traversal and
 * character-set changes reach sequence items by recursing into each child data set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomDataSet : IEnumerable<DicomAttribute>, IEnumerable, IDisposable
	{
		/// <summary>
		/// Per-frame cache indexed by frame number minus one, sized to FrameCount on the first
		/// SetFrame and released by DisposeFrames.
		/// </summary>
		internal RenderItemList[] DataBlocks;
		internal static readonly DicomDataSet Empty;
		internal string filePath;
		private object tagValue;
		internal DicomDataSet IdentifierDataSet;
		internal DicomDataSetCollection ChildSets;
		internal DicomDataSet CommandSet;
		internal Stream DataStream;
		internal StreamSourceEntry elementSource;
		private static int instanceCounter;
		private DicomDataSet owner;
		private static readonly Regex ValuePattern;
		private string overrideTransferSyntax;
		private static ValidationTypes defaultValidationTypes;
		private static ValidationOptions defaultValidationOptions;
		internal int CachedFrameCount;

		internal IDecompressor[] Decompressors;

		private PixelDataProvider pixelProvider;
		private FileStream fileStream;
		private bool isCompressed;
		private long cachedValue;
		private long cachedSource;
		private CompletionHandler snapshot;

		public void ForEachAttribute(Action<SequencePath> action)
		{
			VisitAttributes(new SequencePath(this), action);
		}

		internal void DisposeFrames()
		{
			if (DataBlocks != null)
			{
				foreach (RenderItemList item in DataBlocks)
				{
					item?.Dispose();
				}
			}
			// Nulling the array makes the next SetFrame allocate it again from the current
			// FrameCount.
			DataBlocks = null;
		}

		internal void SetFrame(RenderItemList item, int frame)
		{
			if (DataBlocks == null)
			{
				// Frames are 1-based and must lie between 1 and FrameCount, so with FrameCount 4,
				// frame 1 fills slot 0 and frame 4 fills slot 3.
				DataBlocks = new RenderItemList[FrameCount];
			}
			// Only the first item stored for a frame is kept, and it is stored as a clone; later
			// calls for that frame do nothing.
			if (DataBlocks[frame - 1] == null)
			{
				DataBlocks[frame - 1] = item.Clone();
			}
		}

		internal void VisitAttributes(SequencePath sequencePath, Action<SequencePath> action)
		{
			foreach (DicomAttribute item in this)
			{
				// Each push here is undone at the end of the loop body, so the path returns to its
				// entry state. The action always receives this same mutable instance and must copy
				// it to keep it.
				sequencePath.AddParentAttribute(item);
				// A sequence with a value is descended into instead of being reported. A sequence
				// whose value is null reaches the action as a leaf.
				if (item.VR == "SQ" && item.Value != null)
				{
					DicomDataSetCollection items = item.Value as DicomDataSetCollection;
					for (int i = 0; i < items.Count; i++)
					{
						// Item numbers in the path are 1-based, so the first item of a sequence is
						// pushed as 1.
						sequencePath.AddParentSequenceItem(i + 1);
						items[i].VisitAttributes(sequencePath, action);
						sequencePath.RemoveLastParentSequenceItem();
					}
				}
				else
				{
					action(sequencePath);
				}
				sequencePath.RemoveLastParentAttribute();
			}
		}

		public void WriteXml(Stream Stream, ParseOptions Options = ParseOptions.ParseThrow)
		{
			CodecState codecState = new CodecState();
			codecState.Reconfigure(Pixels, DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
			DicomXmlConverter.WriteXml(Stream, CompressPixelData(codecState), Options);
		}

		public void WriteJson(Stream Stream, ParseOptions Options = ParseOptions.ParseThrow)
		{
			CodecState codecState = new CodecState();
			codecState.Reconfigure(Pixels, DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
			DicomDataSet converted = CompressPixelData(codecState);
			// The setting defaults to 0, which selects the plain writer; any positive value
			// selects the bulk-data writer.
			if (DicomGlobal.GetRegWord("WriteJsonInlineBinaryManually", 0) > 0)
			{
				DicomJsonSerializer.WriteJsonWithBulkData(Stream, converted, Options);
			}
			else
			{
				DicomJsonSerializer.WriteJson(Stream, converted, Options);
			}
		}

		public void ChangeCharacterSet(string NewCharacterSet)
		{
			// A null or empty name changes neither the stored values nor SpecificCharacterSet.
			if (string.IsNullOrEmpty(NewCharacterSet))
			{
				return;
			}
			ApplyCharacterSet(NewCharacterSet);
			// This runs only after every value has been re-encoded, so a failure above leaves the
			// old character set attribute in place.
			Add(Keyword.SpecificCharacterSet, NewCharacterSet);
		}

		internal void ApplyCharacterSet(string characterSet)
		{
			foreach (DicomAttribute item in this)
			{
				// Only these six text VRs are re-encoded; values of any other VR keep their bytes.
				if (item.ExistsWithValue && (item.VR == "LO" || item.VR == "PN" || item.VR == "SH" || item.VR == "LT" || item.VR == "ST" || item.VR == "UT"))
				{
					try
					{
						string value = item.GetString(this);
						DicomCharacterSets.CharacterSet2 found = DicomCharacterSets.FindCharacterSet(characterSet, item.VRType, null);
						if (found == null)
						{
							// An unrecognized name fails on the first matching text attribute; a
							// data set without such attributes never checks the name.
							throw new DicomException(537);
						}
						item.SetBytes(DicomCharacterSets.GetEncoding(found.PrimaryCodePage).GetBytes(value), false);
					}
					catch (Exception ex)
					{
						// The exception is logged and rethrown, and attributes already re-encoded
						// keep their new bytes.
						DicomGlobal.Log(ex.Message);
						throw;
					}
				}
				else if (item.ExistsWithValue && item.VR == "SQ")
				{
					foreach (DicomDataSet childSet in (DicomDataSetCollection)item.Value)
					{
						childSet.ApplyCharacterSet(characterSet);
					}
				}
			}
		}

		public void ReadXml(Stream Stream, string TransferSyntax = null)
		{
			DicomXmlConverter.ReadXml(Stream, this);
			if (TransferSyntax == null)
			{
				return;
			}
			transferSyntax = TransferSyntax;
		}

		public void ReadJson(Stream Stream)
		{
			DicomJsonSerializer.ReadDataSetJson(Stream, this);
		}

		public object Tag
		{
			get
			{
				return tagValue;
			}
			set
			{
				tagValue = value;
			}
		}

		public string OverrideTS
		{
			get
			{
				return overrideTransferSyntax;
			}
			set
			{
				overrideTransferSyntax = value;
			}
		}

		public int PixelsPerFrame
		{
			get
			{
				var size = Size;
				// For example, a 512 by 512 frame gives 262144 pixels, and three planes give
				// 786432 samples.
				return size.Width * size.Height;
			}
		}

		public int SamplesPerFrame
		{
			get
			{
				return PixelsPerFrame * Planes;
			}
		}

		public void ChangeToDecompressed()
		{
			DecompressPixels(false);
		}

		private void DecompressPixels(bool force)
		{
			using (WriterLockScope writerLockScope = new WriterLockScope(this))
			{
				// Returns without work when there is no pixel data, or unless forced when the
				// original syntax is already native.
				if (Pixels == null || (!force && !DicomHelpers.IsNonNativeSyntax(OriginalTS)))
				{
					return;
				}
				CodecState codecState = new CodecState();
				codecState.Reconfigure(Pixels, DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
				codecState.NeedsRecompression = true;
				DicomDataSet converted = CompressPixelData(codecState);
				// Frames are taken from the converted set before Clear empties this one.
				Array frameArrays = converted.Pixels.GetFrameArrays(converted);
				Clear();
				SetTransferSyntax(DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
				foreach (DicomAttribute item in converted)
				{
					// Group 0x7FE0, element 0x0010 is Pixel Data. It is skipped here and restored
					// from the captured frames through RawPixels.
					if (item._Group != 0x7FE0 || item._Element != 16)
					{
						Add(item);
					}
				}
				RawPixels = frameArrays;
			}
		}
	}
}
