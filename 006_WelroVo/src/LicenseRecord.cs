/*
 * Finds a signed licence file beside the entry executable or beside any assembly on the call
 * stack, checks its RSA signature against a public key, and turns its 32-byte payload into an
 * expiry date and a number kept in the base-class fields. LocateLicenceData collects candidate
 * paths, skipping duplicates, and passes each to VerifyLicenceFile until one verifies. The
 * constructor and GetMachineId both run that search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using WelroVo;

internal class LicenseRecord : LicenseBase
{
	/// <summary>
	/// Filled from the first call's stack only, so later searches walk the frames seen by that
	/// first caller.
	/// </summary>
	private static System.Diagnostics.StackFrame[] cachedFrames;

	// Replace with the licensing public key blob.
	private static readonly byte[] LicencePublicKeyBlob = new byte[164];

	internal LicenseRecord()
	{
		byte[] bytes = LocateLicenceData();
		if (bytes == null)
		{
			LicenseBase.ThrowException(599, "Inconsistent Signature licensing");
		}
		// Bytes 16 to 19 of the payload are a day count; 65535 or more means no expiry, while 30
		// gives the fixed base date plus 30 days.
		if (BitConverter.ToInt32(bytes, 16) >= 65535)
		{
			this.l = DateTime.MaxValue;
		}
		else
		{
			this.l = new DateTime(2007, 10, 1).AddDays(BitConverter.ToInt32(bytes, 16));
		}
		// Bytes 12 to 15 are read as an int and truncated, so 65537 is stored as 1.
		this.m = (ushort)BitConverter.ToInt32(bytes, 12);
	}

	public static void RunNoOpChecks()
	{
	}

	private static byte[] LocateLicenceData()
	{
		List<string> list = new List<string>();
		RSACryptoServiceProvider rsa = CreatePublicKeyProvider();
		try
		{
			// The entry assembly's files are tried before any assembly found on the stack.
			string[] array = new string[2]
			{
				Assembly.GetEntryAssembly().GetFiles()[0].Name,
				Assembly.GetEntryAssembly().CodeBase
			};
			foreach (string file in array)
			{
				if (list.Contains(file))
				{
					continue;
				}
				list.Add(file);
				byte[] array2 = VerifyLicenceFile(rsa, file);
				if (array2 != null)
				{
					return array2;
				}
			}
		}
		catch (Exception ex)
		{
			DicomGlobal.Log("Error in CheckOK - executable - " + ex.Message);
		}
		System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace();
		if (cachedFrames == null)
		{
			cachedFrames = stackTrace.GetFrames();
		}
		System.Diagnostics.StackFrame[] array3 = cachedFrames;
		foreach (System.Diagnostics.StackFrame stackFrame in array3)
		{
			try
			{
				string[] array4 = new string[2]
				{
					stackFrame.GetMethod().Module.Assembly.GetFiles()[0].Name,
					new Uri(stackFrame.GetMethod().Module.Assembly.CodeBase)
						.LocalPath
				};
				foreach (string item in array4)
				{
					if (!list.Contains(item))
					{
						list.Add(item);
						byte[] array5 = VerifyLicenceFile(rsa, item);
						if (array5 != null)
						{
							return array5;
						}
					}
				}
			}
			catch (Exception ex)
			{
				DicomGlobal.Log("Error in CheckOK - stack - " + ex.Message);
			}
		}
		return null;
	}

	/// <summary>
	/// Gives an empty list when no licence verifies, otherwise one record; the search then runs a
	/// second time inside the constructor.
	/// </summary>
	internal static List<LicenseBase> GetMachineId()
	{
		List<LicenseBase> list = new List<LicenseBase>();
		if (LocateLicenceData() != null)
		{
			list.Add(new LicenseRecord());
		}
		return list;
	}

	/// <summary>
	/// Only the licensed functions, type, access flag and the two dates come from this record;
	/// every other output is a fixed empty value.
	/// </summary>
	internal override void ReadLicenseData(out string A_0, out ushort A_1, out ushort A_2, out string A_3, out WelroVo.Enums.LicensedFunctions A_4, out WelroVo.Enums.LicenseTypes A_5, out bool A_6, out DateTime A_7, out DateTime A_8, out ColourSpace A_9, out byte[] A_10)
	{
		A_0 = "";
		A_1 = 0;
		A_2 = 0;
		A_3 = "";
		A_4 = LicensedFunctions();
		A_5 = LicenseType();
		A_6 = HasFullAccess();
		A_7 = l;
		A_8 = p;
		A_9 = ColourSpace.b;
		A_10 = null;
	}

	private static byte[] VerifyLicenceFile(RSACryptoServiceProvider A_0, string A_1)
	{
		if (string.IsNullOrEmpty(A_1))
		{
			return null;
		}
		try
		{
			Logger.RecordSetting("Locating licence file", A_1);
			string text = string.Empty;
			string text2 = string.Empty;
			string empty = string.Empty;
			string fileName = Path.GetFileName(A_1);
			// Case-sensitive substring checks, so any file whose name contains one of these words
			// is never used as a licence source.
			if (fileName.Contains("welrovo") || fileName.Contains("msvb") || fileName.Contains("explorer") || fileName.Contains("user32"))
			{
				return null;
			}
			Uri uri = new Uri(A_1);
			if (uri.IsFile)
			{
				empty = uri.LocalPath;
				// For app.exe the candidates are app.exe.lic and then app.lic; the first that
				// exists is used.
				text = empty + ".lic";
				string directoryName = Path.GetDirectoryName(empty);
				string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(empty);
				text2 = Path.Combine(directoryName, fileNameWithoutExtension + ".lic");
			}
			if (!File.Exists(text))
			{
				if (!File.Exists(text2))
				{
					return null;
				}
				text = text2;
			}
			Logger.RecordSetting("Verifying licence file ", text);
			// The signed data starts with the SHA-1 of the executable's own bytes, so a licence
			// only verifies for that exact file.
			byte[] hash = new SHA1CryptoServiceProvider().ComputeHash(File.ReadAllBytes(empty));
			TextReader textReader = new StreamReader(text, LicenseBase.Windows1252Encoding);
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			// Every line up to and including the first one starting with "----" is kept with CRLF
			// appended; reaching the end of the file first rejects it.
			string text3 = textReader.ReadLine();
			while (true)
			{
				if (text3 == null)
				{
					Logger.RecordSetting("\tTruncated file or unknown format!", "");
					return null;
				}
				stringBuilder.Append(text3 + "\r\n");
				if (text3.StartsWith("----"))
				{
					break;
				}
				text3 = textReader.ReadLine();
			}
			// The line after the separator holds 64 hex digits that give the 32-byte payload.
			byte[] array = new byte[32];
			text3 = textReader.ReadLine();
			for (int i = 0; i < 32; i++)
			{
				array[i] = byte.Parse(text3.Substring(i * 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
			}
			byte[] bytes = LicenseBase.Windows1252Encoding.GetBytes(stringBuilder.ToString());
			int num = hash.Length;
			// The signed message is the 20-byte file hash, then the header text bytes, then the 32
			// payload bytes.
			Array.Resize(ref hash, num + bytes.Length + array.Length);
			Array.Copy(bytes, 0, hash, num, bytes.Length);
			Array.Copy(array, 0, hash, num + bytes.Length, array.Length);
			// Four more lines of 64 hex digits each give the 128-byte signature.
			byte[] array2 = new byte[128];
			for (int k = 0; k < 4; k++)
			{
				text3 = textReader.ReadLine();
				for (int j = 0; j < 32; j++)
				{
					array2[k * 32 + j] = byte.Parse(text3.Substring(j * 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
				}
			}
			textReader.Close();
			if (!A_0.VerifyData(hash, new SHA1CryptoServiceProvider(), array2))
			{
				Logger.RecordSetting("Licence file verification ", "Failed");
				return null;
			}
			Logger.RecordSetting("Licence file verification ", "Successful");
			// After verification, each of the first 30 bytes is XORed with one of the last two
			// bytes in turn, with (j*23)%241 and with 0x87; for j = 3 that is array[31], 69 and
			// 0x87. The last two bytes are left unchanged.
			for (int j = 0; j < array.Length - 2; j++)
			{
				array[j] = (byte)(array[j] ^ array[array.Length - 2 + j % 2] ^ ((j * 23) % 241) ^ 0x87);
			}
			return array;
		}
		catch (Exception ex)
		{
			// A missing line, a short line or bad hex ends up here, so the candidate is rejected.
			Logger.RecordSetting("Error Verifying Lic File", ex.Message);
			Logger.RecordSetting("StackTrace", ex.StackTrace);
		}
		return null;
	}

	private static RSACryptoServiceProvider CreatePublicKeyProvider()
	{
		byte[] blob = LicencePublicKeyBlob;
		RSACryptoServiceProvider rSACryptoServiceProvider = ImageUtilities.NewRsaProvider();
		rSACryptoServiceProvider.ImportCspBlob(blob);
		return rSACryptoServiceProvider;
	}
}
