#nullable disable
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace WelroVo
{
	public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
	{
		private sealed partial class BulkDataState
		{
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
				return this.Owner[(int) att._Group, 12288].Exists;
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
