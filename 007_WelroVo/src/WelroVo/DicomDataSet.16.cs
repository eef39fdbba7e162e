/*
 * Validates a data set recursively, returns raw pixel frames, writes the set to a file, and fills
 * in values held elsewhere as bulk data. The two validation walks share one path stack: each
 * sequence pushes an ItemLocation, sets its one-based item number before recursing into each item,
 * and pops it afterwards, so every reported problem carries its nesting. MergeBulkData visits
 * every attribute and loads, through a caller-supplied fetcher, each one that has a BulkDataUri
 * but no value. It then fills in image attributes from the first frame when fragment-encoded
 * pixels have no known size.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
	public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
	{
		/// <summary>
		/// Skips attributes without a value; non-sequence attributes are checked by ValidateParts,
		/// which gets the string value only for string VRs. The private-skip flags are read from
		/// this data set's ValidationTypes.
		/// </summary>
		internal void ValidateAttributes(ValidationCollector collector, Stack<ItemLocation> path)
		{
			DicomDataSetCollection				items;
			ItemLocation						location;
			int									index;

			foreach (DicomAttribute attribute in this)
			{
				if ( ! attribute.ExistsWithValue)
					continue;

				if (attribute.VR != "SQ")
				{
					if (((ValidationTypes & ValidationTypes.IgnorePrivateAttributes) != 0) && attribute.IsPrivate)
						continue;

					attribute.ValidateParts(collector, attribute.VRType.isString ? attribute.String : null, path);
					continue;
				}

				if (((ValidationTypes & ValidationTypes.IgnorePrivateSequences) != 0) && attribute.IsPrivate)
					continue;

				items = (DicomDataSetCollection)attribute.Value;

				// In a query a sequence may hold at most one item, so more items give error 600,
				// but every item is still validated.
				if ((collector.TypeFilter == ValidationTypes.ForQuery) && (items.Count > 1))
					collector.AddError(new DicomValidationException(600, attribute, path, 0));

				// A single location object serves all items; setting Index before each call means
				// the third item is reported as index 3.
				location = new ItemLocation(attribute, 0);
				path.Push(location);

				for (index = 0; index < items.Count; index++)
				{
					location.Index = index + 1;
					items[index].ValidateAttributes(collector, path);
				}

				// Popping restores the path so later sibling attributes are not reported as inside
				// this sequence.
				path.Pop();
			}
		}

		/// <summary>
		/// Only the collector's Warnings list is returned, which is where ValidateSequenceItems
		/// records its findings.
		/// </summary>
		public List<DicomValidationException> ValidateAll(ValidationOptions validationOptions)
		{
			ValidationCollector				collector;

			collector = new ValidationCollector(false, validationOptions);
			ValidateSequenceItems(collector, new Stack<ItemLocation>());
			return collector.Warnings;
		}

		internal void ValidateSequenceItems(ValidationCollector collector, Stack<ItemLocation> path)
		{
			DicomDataSetCollection				items;
			ItemLocation						location;
			int									index;

			foreach (DicomAttribute attribute in this)
			{
				if ( ! attribute.ExistsWithValue)
					continue;

				if (attribute.VR != "SQ")
				{
					attribute.ValidateMultiplicity(collector, attribute.VRType.isString ? attribute.String : null, path);
					continue;
				}

				// Unlike ValidateAttributes, this reads the collector's filter, and private
				// non-sequence attributes are not skipped.
				if (attribute.IsPrivate && collector.TypeFilter.HasFlag(ValidationTypes.IgnorePrivateSequences))
					continue;

				items = (DicomDataSetCollection)attribute.Value;

				if ((collector.TypeFilter == ValidationTypes.ForQuery) && (items.Count > 1))
					collector.AddWarning(new DicomValidationException(600, attribute, path, 0));

				location = new ItemLocation(attribute, 0);
				path.Push(location);

				for (index = 0; index < items.Count; index++)
				{
					location.Index = index + 1;
					items[index].ValidateSequenceItems(collector, path);
				}

				path.Pop();
			}
		}

		/// <summary>
		/// With no pixel reader, returns null and an empty TransferSyntax. Fragment codecs give the
		/// frame's encoded bytes and their own syntax; other readers give the decoded pixel array
		/// with OriginalTS.
		/// </summary>
		public Array OriginalPixelData(int Frame, out string TransferSyntax)
		{
			PixelDataReader			pixels;
			MemoryStream			stream;

			pixels = Pixels;

			if (pixels == null)
			{
				TransferSyntax = "";
				return null;
			}

			if (pixels is FragmentCodec)
			{
				TransferSyntax = pixels.GetTransferSyntaxUid();

				stream = new MemoryStream();
				((FragmentCodec)pixels).OpenFrameStream(Frame, this).CopyTo(stream);
				return stream.ToArray();
			}

			TransferSyntax = OriginalTS;
			return pixels.DispatchFrame(Frame, this, null, true).ToPixelArray();
		}

		internal void SaveAs(string fileName)
		{
			DataSource = fileName;
			// Create truncates an existing file; the stream stays open in InputStream and Reader,
			// and FileShare.Read lets others read it meanwhile.
			InputStream = new FileStream(fileName, System.IO.FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
			Reader = new StreamBackedSource(InputStream, true, Priority2.Low, true, CompressedFrameStream);

			Reader.StoreMessage(Priority2.Low, this, true, OriginalTS, null, null);
		}

		internal void WriteBulkDataStream()
		{
			PixelDataReader						pixels;
			IEnumerable<DicomAttribute>			bulkAttributes;

			pixels = Pixels;

			if (pixels == null)
				return;

			if (Reader != null)
			{
				// Only attributes matching IsUnknownKeyword are copied into a temporary data set
				// and written before the pixel reader is initialized.
				bulkAttributes = this.Where(DelegateCache.Instance.IsUnknownKeyword);

				if (bulkAttributes.Any())
				{
					new DicomDataSet(bulkAttributes).ReadAttributes(Reader, Priority2.Low);
					Reader.WriteElement(ReadOptions.None, Priority2.Low, false);
				}
			}

			pixels.Initialize();
		}

		internal Uri GetFrameUri(int frameCount, int frame)
		{
			string			uri;

			uri = this[Keyword.PixelData].BulkDataUri;

			// A single frame uses the PixelData URI as is; otherwise frame 2 becomes
			// ".../frames/2".
			if (frameCount == 1)
				return new Uri(uri);

			return new Uri($"{uri}/frames/{frame}");
		}

		public void MergeBulkData(Func<Uri, string, HttpContent> GetData, bool RequireBulkData)
		{
			DicomImage				image;

			ForEachAttribute(path =>
			{
				var					attribute = GetAttribute(path);

				if ((attribute.BulkDataUri != null) && (attribute.Value == null))
					LoadBulkData(attribute, GetData, RequireBulkData);
			});

			// Stops when a size is already known or the pixels are not fragment-encoded.
			if ((Size != Size.Empty) || ! (Pixels is FragmentCodec))
				return;

			image = new DicomImage();
			image.Import((Pixels as FragmentCodec).OpenFrameStream(1, this), "JPG");

			foreach (var keyword in new List<Keyword>
				   {
						Keyword.Rows,
						Keyword.Columns,
						Keyword.PhotometricInterpretation,
						Keyword.SamplesPerPixel,
						Keyword.BitsAllocated,
						Keyword.BitsStored,
						Keyword.HighBit,
						Keyword.PixelRepresentation
				   })
			{
				if ( ! image[keyword].ExistsWithValue)
					continue;

				// Copies only keywords the decoded first frame actually holds with a value.
				Add(keyword, image[keyword]);
			}
		}

		private HttpContent FetchBulkDataContent(Uri uri, string mediaType)
		{
			HttpContent								content;
			MultipartMemoryStreamProvider			provider;
			MediaTypeWithQualityHeaderValue			accept;

			// A null media type yields no content, which LoadBulkData treats as a failed fetch.
			if (mediaType == null)
				return null;

			using (var client = new HttpClient())
			{
				accept = new MediaTypeWithQualityHeaderValue("multipart/related");
				accept.Parameters.Add(new NameValueHeaderValue("type", "\"" + mediaType + "\""));
				accept.Parameters.Add(new NameValueHeaderValue("transfer-syntax", "\"" + OriginalTS + "\""));
				client.DefaultRequestHeaders.Accept.Add(accept);

				// Blocks until the response arrives; a non-success status gives null.
				HttpResponseMessage response = client.GetAsync(uri).Result;

				if ( ! response.IsSuccessStatusCode)
					return null;

				content = response.Content;

				if (content.IsMimeMultipartContent())
				{
					provider = null;
					// The multipart body is read on a separate long-running task and waited on;
					// only the first part is returned.
					Task.Factory.StartNew(() => provider = content.ReadAsMultipartAsync().Result, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Wait();
					content = provider.Contents.First();
				}

				return content;
			}
		}

		private void LoadBulkData(DicomAttribute attribute, Func<Uri, string, HttpContent> getData, bool required)
		{
			byte[]			data;
			string			message;

			data = getData(new Uri(attribute.BulkDataUri), "application/octet-stream")?.ReadAsByteArrayAsync().Result;

			if (data != null)
			{
				// Clearing BulkDataUri stops a later merge from fetching this attribute again.
				attribute.SetBytes(data, false);
				attribute.BulkDataUri = null;
				return;
			}

			// Group and element print as four hex digits, for example (7FE0,0010).
			message = $"No BulkData obtained from {attribute.BulkDataUri} for attribute ({attribute.Group2.ToString("X4")},{attribute.Element2.ToString("X4")})";
			Logger.Log(null, LogLevel.L_WARN, message);

			// When bulk data is required, a failed fetch throws after logging, leaving attributes
			// that come later unloaded.
			if (required)
				throw new DicomException(714, attribute.BulkDataUri, attribute.Group2.ToString("X4"), attribute.Element2.ToString("X4"));
		}

		/// <summary>
		/// Like GetAllURIBulkData, this requires every bulk value to load.
		/// </summary>
		public void GetAllBulkData()
		{
			MergeBulkData(GetBulkDataContent, true);
		}

		public void GetAllURIBulkData()
		{
			MergeBulkData(FetchBulkDataContent, true);
		}
	}
}
