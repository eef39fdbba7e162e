/*
 * Validates a data set, extracts a frame's pixel data, binds the set to a file or stream for
 * saving, merges bulk data and converts to and from image formats. Both validators walk the
 * attributes with a value and descend into sequence items, keeping a stack of item locations so
 * each finding records where it sits in the nesting. The first records errors; the second records
 * warnings and skips keywords on the options' ignore list. SaveToFile and SaveToStream set
 * DataStream and elementSource, which WriteFiltered later writes private attributes through. Image
 * import and export go through DicomImage.
 */
using WelroVo.Enums;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System;
using System.Linq;
using System.Net.Http;

namespace WelroVo;

public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
{
	/// <summary>
	/// The private-sequence and private-attribute checks read the data set's own ValidationTypes,
	/// while the query check reads the context's Types.
	/// </summary>
	internal void ValidateRecursive(ValidationContext context, Stack<ItemLocation> locations)
	{
		ItemLocation itemLocation = default(ItemLocation);
		foreach (DicomAttribute item in this)
		{
			if (!item.ExistsWithValue)
			{
				continue;
			}
			if (item.VR == "SQ")
			{
				if ((ValidationTypes & ValidationTypes.IgnorePrivateSequences) != 0 && item.IsPrivate)
				{
					continue;
				}
				DicomDataSetCollection dicomDataSetCollection = (DicomDataSetCollection)item.Value;
				// For query validation, a sequence with more than one item gets error 600, located
				// at the stack before the sequence itself is pushed.
				if (context.Types == ValidationTypes.ForQuery && dicomDataSetCollection.Count > 1)
				{
					context.AddError(new DicomValidationException(600, item, locations, 0));
				}
				itemLocation = new ItemLocation(item, 0);
				locations.Push(itemLocation);
				for (int i = 0; i < dicomDataSetCollection.Count; i++)
				{
					// Items are numbered from 1, so the first item (i = 0) gets index 1.
					itemLocation.Index = i + 1;
					dicomDataSetCollection[i].ValidateRecursive(context, locations);
				}
				// Popping after all items restores the parent level, so later siblings are not
				// located inside this sequence.
				locations.Pop();
				continue;
			}
			if ((ValidationTypes & ValidationTypes.IgnorePrivateAttributes) != 0 && item.IsPrivate)
			{
				continue;
			}
			// Only string VR types pass their text; all others pass null.
			string text = (item.VRType.IsString ? item.String : null);
			item.ValidateValues2(context, text, locations);
		}
	}

	/// <summary>
	/// Returns the warnings list, which ValidateRecursiveWithIgnores fills.
	/// </summary>
	public List<DicomValidationException> ValidateAll(ValidationOptions validationOptions)
	{
		ValidationContext context = new ValidationContext(false, validationOptions);
		ValidateRecursiveWithIgnores(context, new Stack<ItemLocation>());
		return context.Warnings;
	}

	internal void ValidateRecursiveWithIgnores(ValidationContext context, Stack<ItemLocation> locations)
	{
		ItemLocation itemLocation = default(ItemLocation);
		foreach (DicomAttribute item in this)
		{
			// Ignored keywords are checked first, so an ignored sequence is skipped together with
			// all its nested items.
			if (context.Options.IgnoredAttributes.Contains(item.KeywordCode))
			{
				continue;
			}
			if (!item.ExistsWithValue)
			{
				continue;
			}
			if (item.VR == "SQ")
			{
				if (item.IsPrivate && (context.Types & ValidationTypes.IgnorePrivateSequences) != 0)
				{
					continue;
				}
				DicomDataSetCollection dicomDataSetCollection = (DicomDataSetCollection)item.Value;
				// For query validation, a multi-item sequence is reported as warning 600 rather
				// than as an error.
				if (context.Types == ValidationTypes.ForQuery && dicomDataSetCollection.Count > 1)
				{
					context.AddWarning(new DicomValidationException(600, item, locations, 0));
				}
				itemLocation = new ItemLocation(item, 0);
				locations.Push(itemLocation);
				for (int i = 0; i < dicomDataSetCollection.Count; i++)
				{
					itemLocation.Index = i + 1;
					dicomDataSetCollection[i].ValidateRecursiveWithIgnores(context, locations);
				}
				locations.Pop();
				continue;
			}
			string text = (item.VRType.IsString ? item.String : null);
			item.ValidateValues(context, text, locations);
		}
	}

	/// <summary>
	/// With no pixel provider, returns an empty byte array and an empty transfer syntax.
	/// </summary>
	public Array OriginalPixelData(int Frame, out string TransferSyntax)
	{
		PixelDataProvider pixels = Pixels;
		if (pixels == null)
		{
			TransferSyntax = "";
			return Array.Empty<byte>();
		}
		// Fragmented frames return the stored bytes of that frame under the provider's transfer
		// syntax, without decoding.
		if (pixels is FragmentedFrames fragmentedFrames)
		{
			TransferSyntax = pixels.GetTransferSyntax();
			MemoryStream memoryStream = new MemoryStream();
			fragmentedFrames.OpenFrameStream(Frame, this).CopyTo(memoryStream);
			return memoryStream.ToArray();
		}
		TransferSyntax = OriginalTS;
		// Element width follows BitsAllocated: 8 gives bytes, 12 or 16 gives ushorts, 32 gives
		// uints.
		int bitsAllocated = BitsAllocated;
		if (bitsAllocated <= 8)
		{
			return pixels.DecodeFrame(Frame, this, null, true).Bytes;
		}
		if (bitsAllocated <= 16)
		{
			return pixels.DecodeFrame(Frame, this, null, true).UShorts;
		}
		return pixels.DecodeFrame(Frame, this, null, true).UInts;
	}

	internal void SaveToFile(string path)
	{
		filePath = path;
		// FileMode.Create overwrites an existing file; FileShare.Read still lets other readers
		// open it.
		DataStream = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
		elementSource = new StreamSourceEntry(DataStream, true, ScanMode.Small, true, CompressedFrameStream, 0L);
		elementSource.BeginStore(ScanMode.Small, this, true, OriginalTS, null, null);
	}

	internal void SaveToStream(Stream stream)
	{
		filePath = string.Empty;
		DataStream = stream;
		elementSource = new StreamSourceEntry(DataStream, true, ScanMode.Small, true, CompressedFrameStream, 0L);
		elementSource.BeginStore(ScanMode.Small, this, true, OriginalTS, null, null);
	}

	/// <summary>
	/// Does nothing without pixel data; when a store target exists, private attributes are written
	/// as a separate data set, followed by a TagKind.Default2 value.
	/// </summary>
	internal void WriteFiltered(FileLogger logger)
	{
		PixelDataProvider pixels = Pixels;
		if (pixels == null)
		{
			return;
		}
		if (elementSource != null)
		{
			IEnumerable<DicomAttribute> enumerable = this.Where((DicomAttribute attribute) => attribute.IsPrivate);
			if (enumerable.Any())
			{
				new DicomDataSet(enumerable).WriteDataSet(elementSource, ScanMode.Small, logger);
				elementSource.WriteValue(TagKind.Default2, ScanMode.Small, false);
			}
		}
		// Resets the pixel provider whether or not anything was written.
		pixels.Reset();
	}

	internal Uri BuildFrameUri(int frameCount, int frame)
	{
		string text = this[Keyword.PixelData].BulkDataUri;
		// A single frame uses the pixel data URI as is; otherwise frame 3 of a base ".../bulk"
		// becomes ".../bulk/frames/3".
		return new Uri((frameCount == 1) ? text : $"{text}/frames/{frame}");
	}

	public void MergeBulkData(Func<Uri, string, HttpContent> GetData, bool RequireBulkData)
	{
		BulkDataImporter bulkDataImporter = new BulkDataImporter();
		bulkDataImporter.Owner = this;
		bulkDataImporter.BulkUriFetcher = GetData;
		bulkDataImporter.NeedsImport = RequireBulkData;
		// The importer is applied to each attribute, fetching its content through GetData.
		ForEachAttribute(bulkDataImporter.ImportBulkData);
		// Image size fields are filled only when no size is known yet and the pixel data is
		// fragmented; frame 1 is then decoded as JPG and only attributes it actually supplies are
		// copied.
		if (Size != Size.Empty || !(Pixels is FragmentedFrames))
		{
			return;
		}
		DicomImage dicomImage = new DicomImage();
		dicomImage.Import(((FragmentedFrames)Pixels).OpenFrameStream(1, this), "JPG");
		using (List<Keyword>.Enumerator enumerator = new List<Keyword>
		{
			Keyword.Rows,
			Keyword.Columns,
			Keyword.PhotometricInterpretation,
			Keyword.SamplesPerPixel,
			Keyword.BitsAllocated,
			Keyword.BitsStored,
			Keyword.HighBit,
			Keyword.PixelRepresentation
		}.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				Keyword current = enumerator.Current;
				if (!dicomImage[current].ExistsWithValue)
				{
					continue;
				}
				Add(current, dicomImage[current]);
			}
		}
	}

	public void Import(string FileName)
	{
		using DicomImage dicomImage = new DicomImage();
		dicomImage.Import(FileName);
		CopyAttributes(dicomImage.DataSet, this, true, true);
	}

	/// <summary>
	/// The result is copied out of the memory stream before either object is disposed.
	/// </summary>
	public byte[] Export(string Format, object Quality)
	{
		byte[] result = null;
		using (MemoryStream memoryStream = new MemoryStream())
		{
			using (DicomImage dicomImage = new DicomImage(this))
			{
				dicomImage.Export(memoryStream, Format, Quality);
				result = memoryStream.ToArray();
			}
		}
		return result;
	}

	/// <summary>
	/// Writes straight into the caller's stream instead of buffering in memory.
	/// </summary>
	public void Export(Stream Stream, string Format, object Quality)
	{
		using DicomImage dicomImage = new DicomImage(this);
		dicomImage.Export(Stream, Format, Quality);
	}
}
