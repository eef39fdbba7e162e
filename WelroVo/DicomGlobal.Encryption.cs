using System;
using System.IO;
using System.Threading;

namespace WelroVo
{
	public static partial class DicomGlobal
	{
		private static string encryptionOid = "2.16.840.1.101.3.4.1.42";

		private static int encryptionIterations = 1000;

		public static string EncryptionOID
		{
			get
			{
				return DicomGlobal.encryptionOid;
			}
			set
			{
				DicomGlobal.encryptionOid = value;
			}
		}

		public static int EncryptionInterations
		{
			get
			{
				return DicomGlobal.encryptionIterations;
			}
			set
			{
				DicomGlobal.encryptionIterations = value;
			}
		}

		private static void CopyStream(Stream input, Stream output)
		{
			if (input == null)
			{
				throw new ArgumentNullException("input");
			}
			if (output == null)
			{
				throw new ArgumentNullException("output");
			}
			if (!input.CanRead)
			{
				throw new ArgumentException("Input stream must support CanRead");
			}
			if (!output.CanWrite)
			{
				throw new ArgumentException("Output stream must support CanWrite");
			}
			// A seekable empty input returns at once. A non-seekable input is read until Read
			// returns 0.
			if (input.CanSeek && input.Length == 0L)
			{
				return;
			}
			int count = 1024;
			byte[] buffer = global::DicomUtilities.AllocateBytes(count);
			while ((count = input.Read(buffer, 0, count)) > 0)
			{
				output.Write(buffer, 0, count);
			}
		}

		public static void Encrypt(string InputFile, string EncryptedFile, string Password)
		{
			using (Stream fileStream = File.OpenRead(InputFile))
			{
				using (Stream fileStream2 = File.Create(EncryptedFile))
				{
					// The cipher stream is closed while the output file is still open, so anything
					// it writes on close reaches the file.
					Stream encryptedStream = EnvelopeCipher.EncryptWithPassword(fileStream2, Password);
					DicomGlobal.CopyStream(fileStream, encryptedStream);
					encryptedStream.Close();
				}
			}
		}

		public static Stream Encrypt(Stream EncryptedStream, string Password)
		{
			return EnvelopeCipher.EncryptWithPassword(EncryptedStream, Password);
		}

		public static void Decrypt(string EncryptedFile, string OutputFile, string Password)
		{
			using (Stream fileStream = File.OpenRead(EncryptedFile))
			{
				using (Stream fileStream2 = File.Create(OutputFile))
				{
					Stream stream = DicomGlobal.Decrypt(fileStream, Password);
					DicomGlobal.CopyStream(stream, fileStream2);
					stream.Close();
				}
			}
		}

		public static Stream Decrypt(Stream EncryptedStream, string Password)
		{
			return EnvelopeCipher.EncryptToPasswordStream(EncryptedStream, Password);
		}

		/// <summary>
		/// count is passed by reference and reduced by each cache in turn. Decoded frame entries go
		/// first, and later caches are trimmed only while count stays above zero. Level 3 or 4 only
		/// collects, 5 also waits for finalizers, and 6 or more also sleeps 100 ms.
		/// </summary>
		internal static void ForceCollect(int count, int level)
		{
			// The ForcedCacheClears counter is null when counters are off.
			if (DicomGlobal.forcedCacheClearsCounter != null)
			{
				DicomGlobal.forcedCacheClearsCounter.Increment();
			}
			if (count > 0)
			{
				CacheBase<PixelData2>.RemoveReference(ref count);
			}
			if (count > 0)
			{
				CacheBase<HuffmanTable>.RemoveReference(ref count);
			}
			if (level > 2)
			{
				GC.Collect();
			}
			if (level > 4)
			{
				GC.WaitForPendingFinalizers();
			}
			if (level > 5)
			{
				Thread.Sleep(100);
			}
		}
	}
}
