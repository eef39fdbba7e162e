/*
 * Locates a signed licence file next to the entry executable, or next to any assembly on the
 * current call stack. It checks the file's RSA SHA-1 signature against a hash of that assembly and
 * unmasks a 32-byte licence record. FindLicenceData drives the search, calling VerifyLicenceFile
 * for each candidate path and stopping at the first record that verifies. CreateProviders builds a
 * LicenseChecker only when a record exists, and the constructor searches again to read a day count
 * and a 16-bit value from the record. The static frames field caches the first call stack seen, so
 * later searches walk that same stack.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using WelroVo;
using WelroVo.Enums;

internal class LicenseChecker : LicenseBase
{
	private static StackFrame[] frames;

	internal LicenseChecker()
	{
		byte[] array = FindLicenceData();
		if (array == null)
		{
			LicenseBase.b(599, "Inconsistent Signature licensing");
		}
		// Bytes 16 to 19 hold a day count from a fixed base date; 65535 or more means no limit, so
		// a value of 30 gives the base date plus 30 days.
		int days = BitConverter.ToInt32(array, 16);
		if (days < 65535)
		{
			this.l = new DateTime(2007, 10, 1).AddDays(days);
		}
		else
		{
			this.l = DateTime.MaxValue;
		}
		// Bytes 12 to 15 are read as an int and cast to ushort, so only the low 16 bits are kept.
		this.m = (ushort)BitConverter.ToInt32(array, 12);
	}

	public static void VerifyConstants()
	{
	}

	private static byte[] FindLicenceData()
	{
		// Paths already tried are recorded so the same file is not verified twice across the
		// executable pass and the stack pass.
		List<string> checkedFiles = new List<string>();
		RSACryptoServiceProvider key = CreateVerificationKey();
		try
		{
			Assembly entryAssembly = Assembly.GetEntryAssembly();
			if (entryAssembly != null && !entryAssembly.IsDynamic)
			{
				// Tries the manifest file name, then the CodeBase URI; VerifyLicenceFile turns
				// each into a Uri.
				foreach (string item in new List<string> { entryAssembly.GetFiles()[0].Name, entryAssembly.CodeBase })
				{
					if (checkedFiles.Contains(item))
					{
						continue;
					}
					checkedFiles.Add(item);
					byte[] result = VerifyLicenceFile(key, item);
					if (result != null)
					{
						return result;
					}
				}
			}
		}
		catch (Exception ex)
		{
			DicomGlobal.Log("Error in CheckOK - executable - " + ex.Message);
		}
		StackTrace stackTrace = new StackTrace();
		// Only the first call's stack is captured, and every later search reuses it, even from a
		// different caller.
		if (frames == null)
		{
			frames = stackTrace.GetFrames();
		}
		StackFrame[] array = frames;
		for (int i = 0; i < array.Length; i++)
		{
			StackFrame stackFrame = array[i];
			// A failure on one frame is logged and the loop moves on to the next frame.
			try
			{
				if (stackFrame.GetMethod().Module.Assembly.IsDynamic)
				{
					continue;
				}
				string[] names = new string[]
				{
					stackFrame.GetMethod().Module.Assembly.GetFiles()[0].Name,
					new Uri(stackFrame.GetMethod().Module.Assembly.CodeBase).LocalPath
				};
				for (int j = 0; j < names.Length; j++)
				{
					string name = names[j];
					if (checkedFiles.Contains(name))
					{
						continue;
					}
					checkedFiles.Add(name);
					byte[] result = VerifyLicenceFile(key, name);
					if (result != null)
					{
						return result;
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

	internal static List<LicenseBase> CreateProviders()
	{
		List<LicenseBase> list = new List<LicenseBase>();
		// This runs the full search, and the constructor then runs it again.
		if (FindLicenceData() != null)
		{
			list.Add(new LicenseChecker());
		}
		return list;
	}

	internal override void GetLicenseInfo(out string name, out ushort major, out ushort minor, out string subType, out LicensedFunctions functions, out LicenseTypes types, out bool flag, out DateTime start, out DateTime expiry, out ScrollMode mode, out byte[] data)
	{
		name = "";
		major = 0;
		minor = 0;
		subType = "";
		functions = this.j();
		types = this.k();
		flag = this.i();
		start = this.l;
		expiry = this.p;
		mode = ScrollMode.On;
		data = null;
	}

	private static byte[] VerifyLicenceFile(RSACryptoServiceProvider key, string path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return null;
		}
		try
		{
			Logger.LogConfigValue("Locating licence file", path);
			string prefixedFile = string.Empty;
			string siblingFile = string.Empty;
			string localPath = string.Empty;
			string fileName = Path.GetFileName(path);
			// A path whose file name contains any of these substrings is skipped without looking
			// for a licence; the match is case-sensitive.
			if (fileName.Contains("welrovo") || fileName.Contains("msvb") || fileName.Contains("explorer") || fileName.Contains("user32"))
			{
				return null;
			}
			// A relative or non-URI path throws here and is caught below, giving null.
			Uri uri = new Uri(path);
			if (uri.IsFile)
			{
				localPath = uri.LocalPath;
				if (string.IsNullOrEmpty(DicomGlobal.SigningLicensePrefix))
				{
					prefixedFile = localPath + ".lic";
				}
				else
				{
					prefixedFile = localPath + "." + DicomGlobal.SigningLicensePrefix + ".lic";
				}
				// For dir\app.exe with no prefix, the candidates are dir\app.exe.lic and
				// dir\app.lic; with prefix P they are dir\app.exe.P.lic and dir\app.P.lic.
				string directoryName = Path.GetDirectoryName(localPath);
				string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(localPath);
				if (string.IsNullOrEmpty(DicomGlobal.SigningLicensePrefix))
				{
					fileNameWithoutExtension += ".lic";
				}
				else
				{
					fileNameWithoutExtension = fileNameWithoutExtension + "." + DicomGlobal.SigningLicensePrefix + ".lic";
				}
				siblingFile = Path.Combine(directoryName, fileNameWithoutExtension);
			}
			string licenceFile;
			// If the path was not a file URI, both candidates stay empty, File.Exists is false and
			// null is returned.
			if (File.Exists(prefixedFile))
			{
				licenceFile = prefixedFile;
			}
			else if (File.Exists(siblingFile))
			{
				licenceFile = siblingFile;
			}
			else
			{
				return null;
			}
			Logger.LogConfigValue("Verifying licence file", licenceFile);
			// The hash covers the assembly file itself, so the signature ties the licence to that
			// exact binary.
			byte[] data = new SHA1CryptoServiceProvider().ComputeHash(File.ReadAllBytes(localPath));
			TextReader reader = new StreamReader(licenceFile, LicenseBase.ack);
			StringBuilder text = new StringBuilder();
			string line;
			// Header lines up to and including the first one starting with "----" are kept, with
			// CRLF endings, as signed text; reaching the end of the file first fails.
			while (true)
			{
				line = reader.ReadLine();
				if (line == null)
				{
					Logger.LogConfigValue("\tTruncated file or unknown format!", "");
					return null;
				}
				text.Append(line + "\r\n");
				if (line.StartsWith("----"))
				{
					break;
				}
			}
			// The next line must hold 64 hex digits, giving the 32 licence bytes.
			byte[] licence = new byte[32];
			line = reader.ReadLine();
			for (int i = 0; i < 32; i++)
			{
				licence[i] = byte.Parse(line.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier);
			}
			byte[] textBytes = LicenseBase.ack.GetBytes(text.ToString());
			int length = data.Length;
			// The signed data is the assembly hash, then the header text bytes, then the licence
			// bytes, in that order.
			Array.Resize(ref data, length + textBytes.Length + licence.Length);
			Array.Copy(textBytes, 0, data, length, textBytes.Length);
			Array.Copy(licence, 0, data, length + textBytes.Length, licence.Length);
			byte[] signature = new byte[128];
			// Four lines of 64 hex digits each give the 128-byte signature.
			for (int row = 0; row < 4; row++)
			{
				line = reader.ReadLine();
				for (int column = 0; column < 32; column++)
				{
					signature[row * 32 + column] = byte.Parse(line.Substring(column * 2, 2), NumberStyles.AllowHexSpecifier);
				}
			}
			reader.Close();
			if (!key.VerifyData(data, new SHA1CryptoServiceProvider(), signature))
			{
				Logger.LogConfigValue("Licence file verification", "Failed");
				return null;
			}
			Logger.LogConfigValue("Licence file verification", "Successful");
			// After verification, the first 30 bytes are unmasked using the last two bytes
			// alternately, mixed with an index-derived value; the last two bytes stay unchanged.
			for (int i = 0; i < licence.Length - 2; i++)
			{
				licence[i] ^= (byte)(licence[licence.Length - 2 + i % 2] ^ i * 23 % 241 ^ 135);
			}
			return licence;
		}
		catch (Exception ex)
		{
			// Any parse, I/O or crypto error is logged and treated as no licence found.
			Logger.LogConfigValue("Error Verifying Lic File", ex.Message);
			Logger.LogConfigValue("StackTrace", ex.StackTrace);
			return null;
		}
	}

	private static RSACryptoServiceProvider CreateVerificationKey()
	{
		byte[] blob = new byte[164];
		RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
		provider.ImportCspBlob(blob);
		return provider;
	}
}
