#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
	{
		/// <summary>
		/// Fetches the bulk data that an attribute names by URI: compressed pixel data frame by
		/// frame, any other value whole.
		/// </summary>
		private sealed class BulkDataImporter
		{
			public DicomDataSet Owner;
			public Func<Uri, string, HttpContent> BulkUriFetcher;
			public bool NeedsImport;

			internal void ImportBulkData(SequencePath path)
			{
				DicomAttribute attribute = path.TargetAttribute;
				if (attribute.BulkDataUri == null)
					return;
				if (attribute.KeywordCode == Keyword.PixelData && DicomHelpers.IsNonNativeSyntax(Owner.OriginalTS))
				{
					BulkDataState state = new BulkDataState { Context = this, Syntaxes = new List<string>(), FrameCount2 = Owner.FrameCount };
					// A fetcher that answers the base URI gives the whole pixel data as one frame.
					if (BulkUriFetcher(new Uri(attribute.BulkDataUri), null) != null)
						state.FrameCount2 = 1;
					state.Frames = new byte[state.FrameCount2][];
					Parallel.For(0, state.FrameCount2, state.ReadValues);
					// Every frame must come in the same transfer syntax; with none given, the data
					// set's own is kept.
					if (state.Syntaxes.Count > 1)
						throw new DicomException(999, "Inconsistent transfer syntaxes");
					Owner.ImportPixelData(state.Frames, state.Syntaxes.FirstOrDefault() ?? Owner.OriginalTS);
				}
				else
				{
					Owner.ResolveBulkData(attribute, BulkUriFetcher, NeedsImport);
				}
				// The URI is cleared so that the same bulk data is not fetched again.
				attribute.BulkDataUri = null;
			}
		}

		private sealed partial class BulkDataState
		{
			public BulkDataImporter Context;
			public List<string> Syntaxes;
			public int FrameCount2;
			public byte[][] Frames;

			internal void ReadValues(int index)
			{
				// Frame numbers in the URI are one-based, so index 0 asks for frame 1.
				HttpContent content = this.Context.BulkUriFetcher(this.Context.Owner.BuildFrameUri(this.FrameCount2, index + 1), DicomHelpers.GetMimeType(this.Context.Owner.OriginalTS));
				// A missing reply is skipped quietly unless NeedsImport is set, which turns it
				// into an error.
				if (content == null)
				{
					if (this.Context.NeedsImport)
						throw new DicomException(999, "Missing data");
					return;
				}
				this.Frames[index] = content.ReadAsByteArrayAsync().Result;
				string contentDescriptor = DicomHelpers.GetMediaTypeParameter(content.Headers.ContentType, "transfer-syntax");
				if (contentDescriptor == null)
					return;
				// The lock keeps concurrent frame reads from adding the same syntax twice.
				lock (this.Syntaxes)
				{
					if (!this.Syntaxes.Contains(contentDescriptor))
						this.Syntaxes.Add(contentDescriptor);
				}
			}
		}

		private sealed class MultipartLoader
		{
			public HttpContent Content;
			public MultipartMemoryStreamProvider Provider;

			internal MultipartMemoryStreamProvider LoadMultipart()
			{
				MultipartMemoryStreamProvider provider;
				this.Provider = provider = HttpContentMultipartExtensions.ReadAsMultipartAsync(this.Content).Result;
				return provider;
			}
		}

		private sealed class ElementFilter
		{
			public bool IncludeAll;
			public DicomDataSet Owner;

			internal bool Include(DicomAttribute att)
			{
				// Groups 0x6000 to 0x601F (24576 to 24607) pass this range check; anything outside
				// is rejected before any lookup.
				if (att._Group < 24576)
					return false;
				if (att._Group > 24607)
					return false;
				if (this.IncludeAll)
					return true;
				// Unless IncludeAll is set, a group is kept only when its element 0x3000 (12288)
				// exists in the owner.
				return this.Owner[att._Group, 12288].Exists;
			}
		}

		private enum KeywordAction
		{
			Primary = 0,
			Secondary = 1,
			Tertiary = 2,
		}

		internal delegate void CompletionHandler();

		private static class FloatParsers
		{
			public static Func<string, float> ParseFloat;
		}
	}
}
