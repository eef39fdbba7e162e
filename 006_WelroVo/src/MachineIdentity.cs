/*
 * Builds short hexadecimal machine fingerprints by running system tools through bash and hashing
 * what they print, and finds per-user License.txt files. GetMachineId takes the device mounted at
 * "/" from df output and asks udevadm for its filesystem UUID, falling back to ioreg's platform
 * UUID and then system_profiler's serial number. GetMacAddress reads the first usable address from
 * ifconfig. Both pass the chosen text to HashToHex, which keeps four bytes of its SHA-1 digest as
 * eight hex characters. HasValue and TrimOutput decide whether tool output counts as present, and
 * the last values found stay in static fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using WelroVo;

internal static class MachineIdentity
{
	internal static readonly string HomeDirectory = "/home/";
	internal static readonly string LocalShareSubPath = ".local/share";
	private static string rootDevice;
	private static string machineIdText;
	private static string macAddress;
	/// <summary>
	/// Number of digest bytes HashToHex keeps; 4 bytes give 8 hex characters.
	/// </summary>
	private static readonly int HashLength = 4;
	internal static string[] HardwareToolPaths = new string[]
	{
		"/usr/bin/lshw",
		"/usr/bin/lspci"
	};
	private static readonly string DfPath = "/bin/df";
	private static readonly string UdevadmPath = "/sbin/udevadm";
	private static readonly string SystemProfilerPath = "/usr/sbin/system_profiler";
	private static readonly string IoregPath = "/usr/sbin/ioreg";
	private static readonly string IfconfigPath = "/sbin/ifconfig";

	/// <summary>
	/// Searches only when DicomGlobal.platform is CacheMode2.b, and otherwise returns an empty
	/// array. Administrators get every existing &lt;home&gt;/.local/share/&lt;common app
	/// folder&gt;/License.txt under /home/. Other users get their own local application data path
	/// added without an existence check. An exception stops the search and returns whatever was
	/// collected so far.
	/// </summary>
	internal static string[] GetLicenseFilePaths()
	{
		List<string> list = new List<string>();
		if (DicomGlobal.platform == CacheMode2.b)
		{
			try
			{
				if (DicomGlobal.isAdministrator)
				{
					string[] directories = Directory.GetDirectories(MachineIdentity.HomeDirectory);

					foreach (string directory in directories)
					{
						string path = Path.Combine(Path.Combine(directory, MachineIdentity.LocalShareSubPath), Path.Combine(AppDataPaths.GetCommonAppFolderPath(), "License.txt"));

						if (File.Exists(path))
						{
							list.Add(path);
						}
					}
				}
				else
				{
					string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
					list.Add(Path.Combine(Path.Combine(folderPath, AppDataPaths.GetCommonAppFolderPath()), "License.txt"));
				}
			}
			catch
			{
			}
		}
		
		return list.ToArray();
	}

	/// <summary>
	/// Joins A_0 and A_1 into one bash -c command string, so A_1 can carry arguments and pipes as
	/// well. Returns null when the tool file does not exist or anything throws, otherwise the
	/// standard output, which may be empty.
	/// </summary>
	internal static string RunShellCommand(string A_0, string A_1 = "")
	{
		string result = null;
		try
		{
			if (!File.Exists(A_0))
			{
				return null;
			}
			
			System.Diagnostics.Process process = new System.Diagnostics.Process();
			process.StartInfo.FileName = "/bin/bash";
			process.StartInfo.Arguments = " -c \"" + A_0 + "  " + A_1 + "\"";
			process.StartInfo.CreateNoWindow = true;
			process.StartInfo.UseShellExecute = false;
			process.StartInfo.RedirectStandardError = true;
			process.StartInfo.RedirectStandardOutput = true;
			process.Start();
			process.WaitForExit();
			result = process.StandardOutput.ReadToEnd();
		}
		catch
		{
			result = null;
		}
		
		return result;
	}

	internal static string GetMachineId()
	{
		string text = MachineIdentity.RunShellCommand(MachineIdentity.DfPath, "");
		
		if (!MachineIdentity.HasValue(text))
		{
			return null;
		}

		string result = null;
		string[] array = text.Split(new string[]
		{
			"\n"
		}, StringSplitOptions.RemoveEmptyEntries);

		foreach (string text2 in array)
		{
			// A df line that starts with a /dev/ device and ends with "/" is the root mount, and
			// the device name is the text before its first space.
			if (text2.StartsWith("/dev/") && text2.EndsWith("/"))
			{
				MachineIdentity.rootDevice = text2.Substring(0, text2.IndexOf(" "));
				break;
			}
		}

		// The device name goes into the udevadm command line only if it is made of word
		// characters, slashes, dots, colons and hyphens; otherwise the result is null.
		if (!MachineIdentity.HasValue(MachineIdentity.rootDevice) || !Regex.IsMatch(MachineIdentity.rootDevice, "^[\\w/.:-]+$"))
		{
			return result;
		}
		
		text = MachineIdentity.RunShellCommand(MachineIdentity.UdevadmPath, " info --query=property --name=" + MachineIdentity.rootDevice + " | grep 'ID_FS_UUID=' | sed 's/ID_FS_UUID=//'");
		
		// Where a tool is absent, RunShellCommand returns null, so each fallback runs only after
		// the previous source gave nothing usable.
		if (!MachineIdentity.HasValue(text))
		{
			text = MachineIdentity.RunShellCommand(MachineIdentity.IoregPath, "-rd1 -c IOPlatformExpertDevice | awk '/IOPlatformUUID/ {print $3}'");
		}

		if (!MachineIdentity.HasValue(text))
		{
			text = MachineIdentity.RunShellCommand(MachineIdentity.SystemProfilerPath, "SPHardwareDataType | awk '/Serial/ {print $4}'");
		}

		if (!MachineIdentity.HasValue(text))
		{
			return null;
		}

		MachineIdentity.machineIdText = MachineIdentity.TrimOutput(text);
		result = MachineIdentity.HashToHex(Encoding.ASCII.GetBytes(MachineIdentity.machineIdText), MachineIdentity.HashLength);
		return result;
	}

	/// <summary>
	/// Returns null for null or empty input, otherwise strips spaces, line breaks and double quotes
	/// from both ends only.
	/// </summary>
	private static string TrimOutput(string A_0)
	{
		if (string.IsNullOrEmpty(A_0))
		{
			return null;
		}
		
		return A_0.Trim(new char[]
		{
			' ',
			'\n',
			'\r',
			'\n',
			'"'
		});
	}

	/// <summary>
	/// True only when the trimmed text is longer than two characters and is not "0". For example
	/// "\"0\"\n" trims to "0" and gives false, and "ab" is too short.
	/// </summary>
	private static bool HasValue(string A_0)
	{
		string text = MachineIdentity.TrimOutput(A_0);
		
		if (!string.IsNullOrEmpty(text))
		{
			if (text.Equals("0"))
			{
				return false;
			}
			if (text.Length > 2)
			{
				return true;
			}
		}
		
		return false;
	}

	/// <summary>
	/// Tries the output format where the address is the fifth field after HWaddr, then the one
	/// where it is the second field after "ether".
	/// </summary>
	internal static string GetMacAddress()
	{
		MachineIdentity.macAddress = MachineIdentity.ParseMacAddress(MachineIdentity.RunShellCommand(MachineIdentity.IfconfigPath, "| awk '/HWaddr/ {print $5}'"));

		if (!MachineIdentity.HasValue(MachineIdentity.macAddress))
		{
			MachineIdentity.macAddress = MachineIdentity.ParseMacAddress(MachineIdentity.RunShellCommand(MachineIdentity.IfconfigPath, "| awk '/ether/ {print $2}'"));
		}

		if (MachineIdentity.macAddress == null)
		{
			return null;
		}
		
		return MachineIdentity.HashToHex(Encoding.ASCII.GetBytes(MachineIdentity.macAddress), MachineIdentity.HashLength);
	}

	/// <summary>
	/// Returns the first trimmed line that is not the all-zero address and passes HasValue, or null
	/// if none does.
	/// </summary>
	private static string ParseMacAddress(string A_0)
	{
		if (A_0 == null)
		{
			return null;
		}

		string[] array = A_0.Split(new string[]
		{
			"\n",
			"\r",
			"\r\n"
		}, StringSplitOptions.RemoveEmptyEntries);
		
		for (int index = 0; index < array.Length; index++)
		{
			string text = array[index];
			
			if (!text.Contains("00:00:00:00:00:00"))
			{
				if (MachineIdentity.HasValue(text))
				{
					return MachineIdentity.TrimOutput(text);
				}
			}
		}
		
		return null;
	}

	/// <summary>
	/// A SHA-1 digest is 20 bytes, and byte index*7 mod 20 is taken each step. For A_1 = 4 that
	/// picks bytes 0, 7, 14 and 1 (21 mod 20), written as uppercase two-digit hex.
	/// </summary>
	private static string HashToHex(byte[] A_0, int A_1)
	{
		byte[] array = new SHA1CryptoServiceProvider().ComputeHash(A_0);
		string text = "";
		
		for (int index = 0; index < A_1; index++)
		{
			text += array[index * 7 % array.Length].ToString("X2");
		}
		
		return text;
	}
}
