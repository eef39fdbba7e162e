using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace WelroVo
{
	internal abstract class LicenseManager : TimestampedFlags
	{
		internal abstract void ReadLicense(out string owner, out ushort majorVersion, out ushort minorVersion, out string product, out Enums.LicensedFunctions functions, out Enums.LicenseTypes licenseType, out bool isActive, out DateTime issued, out DateTime expires, out LicenseDetails details, out byte[] signature);
		internal static Encoding Utf8Encoding = Encoding.UTF8;

		public static void Fail(
		int code, string message)
		{
			throw new DicomException(code, message);
		}

		protected static void LogMessage(
		string message)
		{
			DicomGlobal.Log(message);
		}

		internal static Encoding AnsiEncoding = Encoding.GetEncoding(1252);
		private const string SoftwareKey = "SOFTWARE";
		private const string CompanyKey = "ValreTix Ltd";
		private const string MicrosoftKey = "MICROSOFT";
		private const string MachineGuidValue = "Cryptography&MachineGUID";
		private const string ProgramFilesValue = "ProgramFilesDir";
		private const string CurrentVersionKey = "CurrentVersion";
		private const string WindowsKey = "Windows";
		private const string LicenseFileName = "License.txt";
		private static readonly int DefaultDigestLength = 4;
		internal bool IsActive()
		{
			// Active means any bit of MaxPayloadSize is set in Flags.
			return (base.Flags & TimestampedFlags.ReservedBit) > 0;
		}

		internal Enums.LicensedFunctions Functions()
		{
			return (Enums.LicensedFunctions)(base.Flags & TimestampedFlags.ValueMask);
		}

		internal Enums.LicenseTypes LicenseType()
		{
			// The license type sits in the FlagMask bits starting at bit 14.
			return (Enums.LicenseTypes)((base.Flags & TimestampedFlags.TypeMask) >> 14);
		}

		private const string InstallDateFormat = "MMyyyydd";
		private const string FileDateFormat = "mmHHMMyyyyssdd";
		private const string ProductIdValue = "ProductID";
		private const string ExcludedKey = "Fax";
		private const string LicensesKey = "Licenses";
		private const string ControlKey = "Control";
		private static volatile List<string> cachedMachineIds;
		internal static IList<string> GetMachineIdList()
		{
			return CollectMachineIds(DefaultDigestLength);
		}

		private static DateTime startTime = DateTime.Now;
		internal static string GetPrimaryMachineId()
		{
			return GetMachineIdList()[0];
		}

		public static List<string> QueryNetworkMacs(
		int digits)
		{
			var ids = new List<string>();
			try
			{
				var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_NetworkAdapter WHERE PhysicalAdapter=True");
				foreach (ManagementObject adapter in searcher.Get())
				{
					string macAddress = adapter["MACAddress"] as string;
					if (string.IsNullOrEmpty(macAddress))
					{
						continue;
					}
					Logger.LogConfigValue("MACAddress", macAddress);
					ids.Add(GetHashedString(macAddress, digits));
				}
			}
			catch (Exception ex)
			{
				LogMessage("An error occurred while querying for WMI data: " + ex.Message);
			}
			return ids;
		}

		public static List<string> QueryDiskSerials(
		int digits)
		{
			var ids = new List<string>();
			try
			{
				var searcher = new ManagementObjectSearcher(@"root\CIMV2",
				"SELECT * FROM Win32_DiskPartition where BootPartition=true");
				foreach (ManagementObject partition in searcher.Get())
				{
					foreach (ManagementObject drive in partition.GetRelated("Win32_DiskDrive"))
					{
						object interfaceType = drive["InterfaceType"];
						// USB drives are skipped so that plugging in a removable disk does not
						// change the ID set.
						if (interfaceType != null && interfaceType.ToString().Contains("USB"))
						{
							continue;
						}

						string serial = drive["SerialNumber"] == null ? null : drive["SerialNumber"].ToString();
						// A serial is replaced when it is empty, shorter than 8 after trimming,
						// made up only of "20" pairs, or starts with "Volume". In that case serial
						// plus Signature is hashed first, and then Signature alone.
						if (string.IsNullOrEmpty(serial)
						|| serial.Trim().Length < 8
						|| string.IsNullOrEmpty(serial.Trim().Replace("20", ""))
						|| serial.Trim().StartsWith("Volume", StringComparison.InvariantCultureIgnoreCase))
						{
							object signature = drive["Signature"];
							string combined = serial + (signature != null ? signature.ToString() : null);
							if (!string.IsNullOrEmpty(combined))
							{
								Logger.LogConfigValue("HD Serial", combined);
								ids.Add(GetHashedString(combined, digits));
							}
							serial = drive["Signature"].ToString();
						}

						if (string.IsNullOrEmpty(serial))
						{
							continue;
						}
						Logger.LogConfigValue("HD Serial", serial);
						ids.Add(GetHashedString(serial, digits));
					}
				}
			}
			catch (Exception ex)
			{
				LogMessage("An error occurred while querying for WMI data: " + ex.Message);
			}
			return ids;
		}

		private static IList<string> CollectMachineIds(
		int digits)
		{
			// Read before the lock: the read waits for DicomGlobal's static constructor, which may
			// itself ask for the IDs (an activation file read at start-up).
			Corner platform = DicomGlobal.MultimediaTimer;
			lock (typeof(LicenseManager))
			{
				// A cached list is returned on roughly 99 of 100 calls. On the rest the IDs are
				// rebuilt and compared with the cache, so the cached list is re-checked from time
				// to time.
				if (cachedMachineIds != null && new Random().Next(100) != 37)
				{
					return cachedMachineIds;
				}

				var ids = new List<string>();
				if (platform == Corner.West)
				{
					if (DicomGlobal.GetRegWord("UseHDSerial", 1) > 0)
					{
						string deviceId = SystemIdentity.GetDeviceUuid();
						if (deviceId != null)
						{
							Logger.LogConfigValue("  MachineID", deviceId);
							ids.Add(deviceId);
						}
					}
					// On this platform the MAC address is consulted only when no device UUID was
					// added.
					if (ids.Count == 0)
					{
						string macAddress = SystemIdentity.GetMacAddress();
						if (macAddress != null)
						{
							Logger.LogConfigValue("MachineID based on MAC address", macAddress);
							ids.Add(macAddress);
						}
					}
				}
				else
				{
					// WMI disk and MAC queries are used only on OS major version 6 or later. Older
					// systems rely on the registry and file IDs alone.
					if (Environment.OSVersion.Version.Major >= 6)
					{
						List<string> hardwareIds = null;
						if (DicomGlobal.GetRegWord("UseHDSerial", 1) > 0)
						{
							hardwareIds = QueryDiskSerials(digits);
							if (hardwareIds != null)
							{
								Logger.LogConfigValue("  MachineID", string.Join(" , ", hardwareIds.ToArray()));
								ids.AddRange(hardwareIds);
							}
						}
						// MAC addresses are a fallback, used only when no disk serial produced an
						// ID.
						if (ids.Count == 0)
						{
							hardwareIds = QueryNetworkMacs(digits);
							if (hardwareIds != null)
							{
								Logger.LogConfigValue("MachineID based on MAC address", string.Join(" , ", hardwareIds.ToArray()));
								ids.AddRange(hardwareIds);
							}
						}
					}

					if (Registry.LocalMachine != null
					&& Registry.LocalMachine.OpenSubKey(SoftwareKey) != null
					&& Registry.LocalMachine.OpenSubKey(SoftwareKey).OpenSubKey(MicrosoftKey) != null
					&& Registry.LocalMachine.OpenSubKey(SoftwareKey).OpenSubKey(MicrosoftKey).OpenSubKey(WindowsKey) != null
					&& Registry.LocalMachine.OpenSubKey(SoftwareKey).OpenSubKey(MicrosoftKey).OpenSubKey(WindowsKey).OpenSubKey(CurrentVersionKey) != null)
					{
						string productId = Registry.LocalMachine.OpenSubKey(SoftwareKey).OpenSubKey(MicrosoftKey).OpenSubKey(WindowsKey).OpenSubKey(CurrentVersionKey).
						GetValue(ProductIdValue, "123").ToString();
						string programFiles = Registry.LocalMachine.OpenSubKey(SoftwareKey).OpenSubKey(MicrosoftKey).OpenSubKey(WindowsKey).OpenSubKey(CurrentVersionKey).
						GetValue(ProgramFilesValue, "456").ToString();
						string machineGuid = SearchRegistryValues(new string[] { MachineGuidValue })[0];
						DateTime installTime = new FileInfo(programFiles).CreationTimeUtc;
						// The separator falls in the range 32..159. For example, a 23-character
						// productId with install minute 10 gives (92+50)%128 = 14, so the
						// separator is char 46.
						char separator = (char)(32 + (productId.Length * 4 + installTime.Minute * 5) % 128);
						string label = string.Concat(new string[]
						{
							productId, separator.ToString(), machineGuid, separator.ToString(), installTime.ToString(InstallDateFormat)
						});
						string[] licensePaths = GetLicenseFilePaths();
						for (int index = 0; index < licensePaths.Length; index++)
						{
							string licensePath = licensePaths[index];
							// The file is created with full control for the Everyone account, so
							// that its creation time, and hence the ID, stays the same whatever
							// user runs the code. Creation failures are ignored, and the file is
							// then skipped.
							if (!System.IO.File.Exists(licensePath))
							{
								try
								{
									Directory.CreateDirectory(Path.GetDirectoryName(licensePath));
									string everyone =
									((new SecurityIdentifier(WellKnownSidType.WorldSid, null)).Translate(typeof(NTAccount)) as
									NTAccount).
									ToString();
									var security = new FileSecurity();
									security.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.FullControl,
									AccessControlType.
									Allow));
									System.IO.File.Create(licensePath, 1000, FileOptions.None, security).Close();
								}
								catch (Exception)
								{
								}
							}

							if (System.IO.File.Exists(licensePath))
							{
								// The license file's creation time, down to the second, is part of
								// this ID. Recreating or touching the file's creation time changes
								// the machine ID.
								string fileLabel = label + new FileInfo(licensePath).CreationTimeUtc.ToString(FileDateFormat);
								string fileId = GetHashedString(fileLabel, digits);
								if (!ids.Contains(fileId))
								{
									ids.Add(fileId);
									Logger.LogConfigValue("File creation time", new FileInfo(licensePath).CreationTimeUtc.ToString() + "[" + fileLabel + "]");
									Logger.LogConfigValue("  MachineID", fileId);
								}
							}

							// This runs on every loop pass, but the Contains check adds the
							// product hash only once.
							string productHash = GetHashedString(label, digits);
							if (!ids.Contains(productHash))
							{
								ids.Add(productHash);
								Logger.LogConfigValue(ProductIdValue, productId + " [" + label + "]");
								Logger.LogConfigValue("  MachineID", productHash);
							}
						}
					}
				}

				if (ids.Count == 0)
				{
					// An empty ID list is fatal, with code 599.
					Fail(599, "No means to locate a machine ID");
				}

				if (cachedMachineIds == null)
				{
					cachedMachineIds = new List<string>(ids);
				}
				else
				{
					// The rebuilt list must equal the cached one in count and in order. Any change
					// in how or in what order IDs are collected will trigger HaltOnInconsistency
					// on a later recheck.
					if (cachedMachineIds.Count != ids.Count)
					{
						LicenseEnforcer.ReportInconsistency();
					}
					for (int index = 0; index < ids.Count; index++)
					{
						if (ids[index] != cachedMachineIds[index])
						{
							LicenseEnforcer.ReportInconsistency();
						}
					}
				}
				return ids;
			}
		}

		internal static byte[] SignAndWriteLicense(
		byte[] data)
		{
			LicenseToken.CreateFromToken(data);
			string machineId = DicomLicense.MachineID;
			// The first path is the one whose creation time is shifted.
			var licensePath = GetLicenseFilePaths().First();
			if (System.IO.File.Exists(licensePath))
			{
				FileInfo licenseFile = new FileInfo(licensePath);
				// Changing the creation time changes the file-derived ID that makes up MachineID.
				// Afterward MachineID is expected to differ from the value saved before.
				licenseFile.CreationTime = licenseFile.CreationTime + new TimeSpan(0, 0, 1);
				if (DicomLicense.MachineID == machineId)
				{
					licenseFile.CreationTime = licenseFile.CreationTime + new TimeSpan(0, 2, 0);
				}
				// If the ID still matches after both shifts, the old license is treated as not
				// revoked.
				if (DicomLicense.MachineID == machineId)
				{
					Fail(599, "Failed to revoke RAM license");
				}
			}

			// placeholder: RSA private key blob
			byte[] keyBlob = new byte[] { 0x00 };
			DecodeKeyBlob(keyBlob);
			var rsa = global::DicomUtilities.CreateRsaProvider();
			rsa.ImportCspBlob(keyBlob);
			byte[] message = Utf8Encoding.GetBytes("WelroVo" + machineId);
			byte[] signature = rsa.SignData(message, new SHA1CryptoServiceProvider());
			byte[] result = global::DicomUtilities.AllocateBytes((long)(message.Length + signature.Length));
			Array.Copy(message, 0, result, 0, message.Length);
			Array.Copy(signature, 0, result, message.Length, signature.Length);
			for (int index = 0; index < message.Length; index++)
			{
				// Ascending order means each byte is XORed with a byte 7 positions ahead that is
				// not yet changed. The last 7 message bytes therefore mix with the first signature
				// bytes. Undoing this must run in descending order.
				result[index] ^= result[index + 7];
			}
			rsa.Clear();
			return result;
		}

		private static void DecodeKeyBlob(byte[] blob)
		{
			int index;
			// The index visits 100, 120, 160, 240, 400, 720 and so on, each step adding index-80.
			// Each byte reached is XORed with the low byte of index*3. Blobs of 100 bytes or fewer
			// are left unchanged.
			for (index = 100; index < blob.Length; index = index + (index - 80))
			{
				blob[index] ^= (byte)(index * 3);
			}
		}

		internal static string[] SearchRegistryValues(string[] names)
		{
			RegistryKey microsoftKey = Registry.LocalMachine.OpenSubKey(SoftwareKey).OpenSubKey(MicrosoftKey);
			string[] values = SearchRegistryValues(names, microsoftKey);
			// When the default view yields nothing for the first name on a 64-bit OS, the search
			// is repeated in the 64-bit registry view.
			if (string.IsNullOrEmpty(values[0]) && Environment.Is64BitOperatingSystem)
			{
				RegistryKey microsoftKey64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
				RegistryView.Registry64).OpenSubKey(SoftwareKey).OpenSubKey(MicrosoftKey);
				values = SearchRegistryValues(names, microsoftKey64);
			}
			return values;
		}

		private static string[] SearchRegistryValues(string[] names, RegistryKey parent)
		{
			var values = new string[names.Length];
			string[] subKeyNames = parent.GetSubKeyNames();
			for (int keyIndex = 0; keyIndex < subKeyNames.Length; keyIndex++)
			{
				string subKeyName = subKeyNames[keyIndex];
				// The Fax subkey is never searched.
				if (subKeyName == ExcludedKey)
				{
					continue;
				}
				try
				{
					RegistryKey subKey = parent.OpenSubKey(subKeyName);
					string[] valueNames = subKey.GetValueNames();
					for (int valueIndex = 0; valueIndex < valueNames.Length; valueIndex++)
					{
						string valueName = valueNames[valueIndex];
						object value = "";
						try
						{
							value = subKey.GetValue(valueName);
						}
						catch
						{
						}
						// Only string values are considered. Values that fail to read are skipped
						// as well.
						if (!(value is string))
						{
							continue;
						}
						string fullName = subKeyName + "&" + valueName;
						for (int nameIndex = 0; nameIndex < names.Length; nameIndex++)
						{
							// Names are matched as "subkey&value" without regard to case. If more
							// than one subkey matches, the last one found wins, and names with no
							// match stay null.
							if (fullName.ToUpper() == names[nameIndex].ToUpper())
							{
								values[nameIndex] = value.ToString();
							}
						}
					}
				}
				catch
				{
				}
			}
			return values;
		}

		protected static RegistryKey OpenLicenseKey(
		RegistryKey root)
		{
			RegistryKey licenseKey = null;
			try
			{
				RegistryKey software = root.OpenSubKey(SoftwareKey);
				if (software == null)
				{
					// Each missing level is logged and null is returned rather than an exception
					// thrown.
					Logger.LogConfigValue((root != null ? root.ToString() : null) + "\\Software", "NULL");
					licenseKey = null;
				}
				else
				{
					RegistryKey company = software.OpenSubKey(CompanyKey);
					if (company == null)
					{
						Logger.LogConfigValue(software.ToString() + "\\ValreTix Ltd", "NULL");
						licenseKey = null;
					}
					else
					{
						RegistryKey licenses = company.OpenSubKey(LicensesKey);
						if (licenses == null)
						{
							Logger.LogConfigValue(company.ToString() + "\\Licenses", "NULL");
							licenseKey = null;
						}
						else
						{
							Logger.LogConfigValue(licenses.ToString(), "");
							// Null here means the Control subkey itself is absent.
							licenseKey = licenses.OpenSubKey(ControlKey);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.LogConfigValue("Exception reading Registry", ex.Message);
				Logger.LogConfigValue("StackTrace", ex.StackTrace);
				licenseKey = null;
			}
			return licenseKey;
		}

		protected static RegistryKey CreateLicenseKey(
		RegistryKey root)
		{
			RegistryKey licenseKey = null;
			try
			{
				// Any failure while creating a level yields null, including access denied under
				// LocalMachine.
				RegistryKey software = root.CreateSubKey(SoftwareKey);
				if (software != null)
				{
					RegistryKey company = software.CreateSubKey(CompanyKey);
					if (company != null)
					{
						RegistryKey licenses = company.CreateSubKey(LicensesKey);
						if (licenses != null)
						{
							licenseKey = licenses.CreateSubKey(ControlKey);
						}
					}
				}
			}
			catch
			{
				licenseKey = null;
			}
			return licenseKey;
		}

		internal static string[] GetLicenseFilePaths()
		{
			if (DicomGlobal.MultimediaTimer == Corner.West)
			{
				return new[] { Path.Combine(StoragePaths.ProductDataPath(), LicenseFileName) };
			}
			return new[]
			{
				Path.Combine(StoragePaths.ProductDataPath(), LicenseFileName), Path.Combine(StoragePaths.ProductDataPath().Replace(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)), LicenseFileName)
			};
		}

		internal static string GetHashedString(
		string text, int digits)
		{
			return ComputeHexDigest(Encoding.ASCII.GetBytes(text), digits);
		}

		internal static string ComputeHexDigest(
		byte[] data, int digits)
		{
			byte[] hash = (new SHA1CryptoServiceProvider()).ComputeHash(data);
			string result = "";
			for (int index = 0; index < digits; index++)
			{
				// Each output pair comes from SHA-1 byte (index*7) mod 20. With digits=4 that is
				// bytes 0, 7, 14 and 1, giving 8 hex characters. Digits above 20 repeat bytes
				// rather than fail.
				result += hash[index * 7 % hash.Length].ToString("X2");
			}
			return result;
		}
	}
}
