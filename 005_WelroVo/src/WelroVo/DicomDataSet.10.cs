/*
 * Extends the data set with pixel-data access, recursive validation, bulk-data resolution,
 * thread-safe change notification and setup of image attributes for new pixel data. Validate and
 * ValidateAll differ only in the flag they pass to ValidationContext, and only ValidateAll returns
 * the collected exceptions. Validation walks sequences depth-first and keeps a stack of
 * ItemLocation entries, so a nested item's problems carry their path. MergeBulkData hands each
 * attribute to a BulkDataLoader through ForEachAttribute, while ResolveBulkData stores fetched
 * bytes and clears the attribute's URI. Pixel methods delegate to the Pixels source, or attach a
 * new PixelData attribute that wraps a fragment reader or a non-DICOM frame source.
 */
using WelroVo.DicomCodecs;
using WelroVo.DicomUIDs;
using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;

namespace WelroVo
{
	public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
	{
		/// <summary>
		/// Only ContentSequence items that pass the HasConceptModifier filter are copied. If the
		/// source has no valued ContentSequence, or no item passes, the target is left untouched.
		/// </summary>
		private static void CopyMatchingSequences(DicomDataSet source, DicomDataSet target)
		{
			if (!source.GetAttribute(Keyword.ContentSequence).ExistsWithValue)
				return;

			// Where is lazy, so the filter runs once for Any and again when the collection
			// initializer enumerates the items.
			IEnumerable<DicomDataSet> items = source.GetAttribute(Keyword.ContentSequence).sequence.Where(DelegateCache.Instance.HasConceptModifier);
			if (!items.Any())
				return;

			target.AddSequence(Keyword.ContentSequence, new DicomDataSetCollection { items });
		}

		/// <summary>
		/// Returns the first child whose attribute under keyword has a String equal to value.
		/// Otherwise it appends a new empty child and returns that, and created tells the caller
		/// which case happened.
		/// </summary>
		private DicomDataSet FindOrAddItem(string value, Keyword keyword, out bool created)
		{
			// A null Children list has nothing to search, so it is created and control falls
			// through to adding a new item.
			if (Children == null)
				Children = new DicomDataSetCollection();
			else
				using (IEnumerator<DicomDataSet> enumerator = Children.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						DicomDataSet item = enumerator.Current;
						if (item.GetAttribute(keyword).String == value)
						{
							created = false;
							return item;
						}
					}
				}

			created = true;
			DicomDataSet result = new DicomDataSet();
			Children.Add(result);
			// The new item inherits the parent's ValidationTypes, so a later validation applies
			// the same flags inside it.
			result.ValidationTypes = ValidationTypes;

			return result;
		}

		internal void SetFrameTiming(float frameRate)
		{
			Add(Keyword.FrameIncrementPointer, BitConverter.GetBytes(0x10630018));
			// FrameTime is milliseconds per frame: 25 frames per second gives 40. The division is
			// float, so a frameRate of 0 yields infinity rather than an exception.
			Add(Keyword.FrameTime, 1000/frameRate);
		}

		internal void FlushPixels()
		{
			Pixels.DetachDataSet(this);
		}

		/// <summary>
		/// Lock-free subscription: CompareExchange stores the combined or reduced delegate only if
		/// ChangedHandlers is unchanged since it was read. Otherwise the loop retries, so
		/// concurrent add or remove calls don't overwrite each other.
		/// </summary>
		internal event AttributeEnumerator OnUpdate
		{
			add
			{
				AttributeEnumerator current = ChangedHandlers;
				AttributeEnumerator previous;
				do
				{
					previous = current;
					AttributeEnumerator combined = (AttributeEnumerator)Delegate.Combine(previous, value);
					current = Interlocked.CompareExchange(ref ChangedHandlers, combined, previous);
				}
				while (current != previous);
			}
			remove
			{
				AttributeEnumerator current = ChangedHandlers;
				AttributeEnumerator previous;
				do
				{
					previous = current;
					AttributeEnumerator reduced = (AttributeEnumerator)Delegate.Remove(previous, value);
					current = Interlocked.CompareExchange(ref ChangedHandlers, reduced, previous);
				}
				while (current != previous);
			}
		}

		internal void RaiseChanged()
		{
			// With no subscribers the field is null and nothing is raised.
			ChangedHandlers?.Invoke();
		}

		public void DecompressAll()
		{
			if (Pixels != null)
				Pixels.Decompress(this);
		}

		public void Validate()
		{
			ValidationContext context = new ValidationContext(true, ValidationTypes);
			ValidateItems(context, new Stack<ItemLocation>());
		}
		public List<DicomValidationException> ValidateAll()
		{
			ValidationContext context = new ValidationContext(false, ValidationTypes);
			ValidateItems(context, new Stack<ItemLocation>());
			return context.Exceptions;
		}

		internal void ValidateItems(ValidationContext context, Stack<ItemLocation> location)
		{
			foreach (DicomAttribute attribute in this)
			{
				if (!attribute.ExistsWithValue)
					continue;

				// Sequences are checked only for their item count, and then each item is validated
				// recursively.
				if (attribute.VR == "SQ")
				{
					if ((ValidationTypes & ValidationTypes.IgnorePrivateSequences) != 0 && attribute.IsPrivate)
						continue;

					DicomDataSetCollection items = (DicomDataSetCollection)attribute.Value;

					// The exact-equality test means code 600 is raised only when the types are
					// exactly ForQuery, not when ForQuery is combined with other flags.
					if (context.Types == ValidationTypes.ForQuery && items.Count > 1)
						context.AddException(new DicomValidationException(600, attribute, location, 0));

					var itemLocation = new ItemLocation(attribute, 0);
					location.Push(itemLocation);

					for (int index = 0; index < items.Count; index++)
					{
						DicomDataSet item = items[index];

						// The item number is 1-based: the third item is reported with Index 3.
						itemLocation.Index = index + 1;
						item.ValidateItems(context, location);
					}

					// Popping after the loop makes the location stack match the nesting again
					// before the next sibling attribute.
					location.Pop();
				}
				else
				{
					if ((ValidationTypes & ValidationTypes.IgnorePrivateAttributes) != 0 && attribute.IsPrivate)
						continue;

					string value;
					// Only string value representations pass their text, and every other VR
					// validates with a null value.
					if (attribute.ValueRepresentation.isString)
						value = attribute.String;
					else
						value = null;

					attribute.ValidateValue(context, value, location);
				}
			}
		}

		/// <summary>
		/// No pixel data yields null and an empty transfer syntax. Encapsulated sources return the
		/// stored frame bytes with the source's syntax, and others return the frame's pixels with
		/// OriginalTS.
		/// </summary>
		public Array OriginalPixelData(int Frame, out string TransferSyntax)
		{
			PixelDataSource source = Pixels;
			if (source == null)
			{
				TransferSyntax = "";
				return null;
			}

			if (source is EncapsulatedFrameSource)
			{
				TransferSyntax = source.GetTransferSyntax();
				MemoryStream ms = new MemoryStream();
				(source as EncapsulatedFrameSource).OpenFrameStream(Frame, this).CopyTo(ms);
				return ms.ToArray();
			}
			else
			{
				TransferSyntax = OriginalTS;
				return source.GetFrameData(Frame, this, (PixelRequest)null, true).GetPixels();
			}
		}

		internal void SaveToFile(string path)
		{
			FilePath = path;
			// The stream stays open in the FileStream and Reader fields. FileShare.Read lets
			// others read the file while it is held.
			FileStream = new System.IO.FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
			Reader = new StreamSource(FileStream, true, Alignment2.Center, true);

			Reader.StoreMessage(Alignment2.Center, this, true, OriginalTS, null, null);
		}

		/// <summary>
		/// Does nothing without pixel data. When a Reader is open, private-tag attributes are
		/// written as a separate data set before the pixel source releases its resources.
		/// </summary>
		internal void WriteAllAttributes()
		{
			PixelDataSource source = Pixels;
			if (source == null)
				return;

			if (Reader != null)
			{
				IEnumerable<DicomAttribute> attributes = this.Where(DelegateCache.Instance.IsPrivateTag);
				if (attributes.Any())
				{
					new DicomDataSet(attributes).WriteElements(Reader, Alignment2.Center);
					Reader.WriteElementValue(ByteOrder.LittleEndian, Alignment2.Center, false);
				}
			}

			source.ReleaseResources();
		}

		public void MergeBulkData(Func<Uri, byte[]> GetData, bool RequireBulkData)
		{
			BulkDataLoader loader = new BulkDataLoader()
			{
				Owner = this,
				Loader = GetData,
				Replace = RequireBulkData
			};

			ForEachAttribute(loader.LoadBulkData);
		}

		private byte[] DownloadBulkData(Uri uri)
		{
			byte[] data = null;
			using (System.Net.WebClient wc = new System.Net.WebClient())
			{
				data = wc.DownloadData(uri);
			}
			return data;
		}

		/// <summary>
		/// On success the URI is cleared so the value isn't fetched again. On failure a required
		/// value throws 714 with group and element as four hex digits, such as 7FE0. Otherwise a
		/// warning is logged and the URI is kept.
		/// </summary>
		private void ResolveBulkData(DicomAttribute attribute, Func<Uri, byte[]> getData, bool required)
		{
			byte[] data = getData(new Uri(attribute.BulkDataUri));
			if (data != null)
			{
				attribute.SetBytes(data, false);

				attribute.BulkDataUri = null;
				return;
			}
			else
			{
				if (required)
					throw new DicomException(714, attribute.BulkDataUri, attribute.group.ToString("X4"), attribute.Element2.ToString("X4"));

				string message = string.Format("No BulkData obtained from {0} for attribute ({1},{2})", attribute.BulkDataUri, attribute.group.ToString("X4"), attribute.Element2.ToString("X4"));
				LogWriter.LogMessage(null, LogLevel.L_WARN, message);
			}
		}

		public void GetAllBulkData()
		{
			ForEachAttribute(ResolveDelayedData);
		}

		public void GetAllURIBulkData()
		{
			// Downloads each URI over the web with RequireBulkData set to true.
			MergeBulkData(DownloadBulkData, true);
		}

		public void SetDicomCodec(UID TS, IDecompressor dec, Stream Stream)
		{
			SetTransferSyntax((string)TS);

			// The array is sized to FrameCount only when it doesn't exist yet, and only slot 0
			// receives the given decompressor.
			if (Decompressors == null)
				Decompressors = new IDecompressor[FrameCount];

			Decompressors[0] = dec;

			FragmentReader reader = new FragmentReader((string)TS);
			// The whole stream is added as one fragment of the reader that becomes the PixelData
			// source.
			reader.AddStreamFragment(Stream);

			PixelDataSource source = reader;

			DicomAttribute attribute = new DicomAttribute(Keyword.PixelData, this);
			attribute.pixels = source;

			Add(attribute);
		}

		public void SetNonDicomCodec(IFrameSource source)
		{
			SetTransferSyntax("NON-DICOM");

			PixelDataSource pixelSource = new FrameSourceCodec(source);

			DicomAttribute attribute = new DicomAttribute(Keyword.PixelData, this);
			attribute.pixels = pixelSource;

			Add(attribute);
		}

		internal void SetImageAttributes(int bits, int samples, Matrix transform, Size size, float aspect)
		{
			Add(Keyword.SamplesPerPixel, samples);

			AddString(Keyword.PhotometricInterpretation, samples == 1 ? "MONOCHROME2" : "RGB");

			AddUShort(Keyword.Rows, (ushort)size.Height);
			AddUShort(Keyword.Columns, (ushort)size.Width);
			AddUShort(Keyword.BitsStored, (ushort)bits);
			AddUShort(Keyword.HighBit, (ushort)(bits - 1));
			AddUShort(Keyword.PixelRepresentation, (ushort)0);

			SetPlanarConfiguration(0);

			// Subtraction binds tighter than the shift, so 8 bits gives a center of 128 and a
			// width of 255.
			Add(Keyword.WindowCenter, 1 << bits - 1);
			Add(Keyword.WindowWidth, (1 << bits) - 1);

			var pixelSize = MatrixExtensions.GetAbsoluteSize(transform, new SizeF(aspect, 1));
			float ratio = pixelSize.Width / pixelSize.Height;

			// A pixel ratio within 1% of square writes no attribute. Otherwise the ratio is
			// rounded over 2520: 1.5 becomes 3780\2520.
			if (ratio < 0.99 || ratio > 1.01)
				AddString(Keyword.PixelAspectRatio, string.Format("{0}\\{1}", (int)((2520f * ratio) + 0.5f), 2520));
		}
	}
}
