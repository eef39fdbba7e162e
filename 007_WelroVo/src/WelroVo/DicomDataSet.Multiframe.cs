/*
 * Fetches one frame's bytes through the loader's resolver and stores them by index, recording any
 * transfer syntax the response declares; a small holder caches parsed multipart content.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace WelroVo
{
	public partial class DicomDataSet : IEnumerable<DicomAttribute>
	{
		private sealed partial class FrameLoadContext
		{
			internal void Load(int frameIndex)
			{
				// The frame URI takes a one-based number, so index 0 asks for frame 1.
				HttpContent content = Loader.UriResolver(Loader.Owner.GetFrameUri(FrameCount2, frameIndex + 1), DicomUtilities.GetMimeType(Loader.Owner.OriginalTS));
				if (content == null)
				{
					if (Loader.Strict)
						throw new Exception("Missing data");
					// When not strict, a missing frame just leaves its slot unfilled.
					return;
				}
				FrameData[frameIndex] = content.ReadAsByteArrayAsync().Result;
				var transferSyntax = DicomUtilities.GetMediaTypeParameter(content.Headers.ContentType, "transfer-syntax");
				if (transferSyntax == null)
					return;
				// Locking lets concurrent loads add each syntax only once.
				lock (Syntaxes)
					if (!Syntaxes.Contains(transferSyntax))
						Syntaxes.Add(transferSyntax);
			}
		}

		private sealed class MultipartContentHolder
		{
			public HttpContent Content;
			public MultipartMemoryStreamProvider Provider;

			internal MultipartMemoryStreamProvider GetProvider()
			{
				// Blocks on parsing and keeps the result in Provider.
				return Provider = Content.ReadAsMultipartAsync().Result;
			}
		}

		private enum SpacingKind
		{
			Pending = 0,
			Loaded = 1,
			Failed = 2,
		}

		internal delegate void FrameLoader();
	}
}
