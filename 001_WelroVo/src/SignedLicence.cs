/*
 * Finds and checks an RSA-signed licence file that sits beside the entry executable or beside any
 * non-dynamic assembly on the call stack, then reads an expiry date and a version limit from its
 * payload. FindLicenceData builds a list of candidate assembly paths and passes each to
 * VerifyLicenceFile with the public key from CreateVerificationKey; the first payload that
 * verifies is used. The constructor decodes that payload, and raises licence error 599 if nothing
 * verifies. Stack frames from the first search are cached in a static field and reused by every
 * later search.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using WelroVo;
using WelroVo.Enums;


internal class SignedLicence : MachineLicense
{
   /// <summary>
   /// Captured on the first stack walk only, so later searches scan those frames and not the
   /// caller's current stack.
   /// </summary>
   private static StackFrame[] cachedFrames;

   private static byte[] FindLicenceData()
   {
      // Paths already tried, so a path found both as a file name and as a code base is verified
      // only once.
      List<string> list = new List<string>();
      RSACryptoServiceProvider rSA = SignedLicence.CreateVerificationKey();
      try
      {
         if (Assembly.GetEntryAssembly() != null)
         {
            // Dynamic assemblies have no files on disk, so they give no candidates.
            string[] array = (Assembly.GetEntryAssembly().IsDynamic ? new string[0] : new string[]
            {
               Assembly.GetEntryAssembly().GetFiles()[0].Name,
               Assembly.GetEntryAssembly().CodeBase
            });
            for (int i = 0; i < array.Length; i++)
            {
               string text = array[i];
               if (!list.Contains(text))
               {
                  list.Add(text);
                  byte[] array2 = SignedLicence.VerifyLicenceFile(rSA, text);
                  if (array2 != null)
                  {
                     return array2;
                  }
               }
            }
         }
      }
      catch (Exception ex)
      {
         // A failure here is logged and the search goes on with the stack frames.
         DicomGlobal.Log("Error in CheckOK - executable - " + ex.Message);
      }
      StackTrace stackTrace = new StackTrace();
      if (SignedLicence.cachedFrames == null)
      {
         SignedLicence.cachedFrames = stackTrace.GetFrames();
      }
      StackFrame[] array3 = SignedLicence.cachedFrames;
      for (int i = 0; i < array3.Length; i++)
      {
         StackFrame stackFrame = array3[i];
         // Each frame has its own try, so one frame that throws does not end the search.
         try
         {
            if (!stackFrame.GetMethod().Module.Assembly.IsDynamic)
            {
               string[] array4 = new string[]
               {
                  stackFrame.GetMethod().Module.Assembly.GetFiles()[0].Name,
                  new Uri(stackFrame.GetMethod().Module.Assembly.CodeBase).LocalPath
               };
               for (int j = 0; j < array4.Length; j++)
               {
                  string text2 = array4[j];
                  if (!list.Contains(text2))
                  {
                     list.Add(text2);
                     byte[] array5 = SignedLicence.VerifyLicenceFile(rSA, text2);
                     if (array5 != null)
                     {
                        return array5;
                     }
                  }
               }
            }
         }
         catch (Exception ex2)
         {
            DicomGlobal.Log("Error in CheckOK - stack - " + ex2.Message);
         }
      }
      return null;
   }
   internal SignedLicence() : base()
   {
      byte[] array = SignedLicence.FindLicenceData();
      if (array != null)
      {
         // The payload holds a day count at offset 16. Any value of 65535 or more means no expiry;
         // otherwise the count is added to a fixed base date, so 30 gives 30 days after it.
         int num = BitConverter.ToInt32(array, 16);
         if (num >= 65535)
         {
            ExpiryDate = DateTime.MaxValue;
         }
         else
         {
            ExpiryDate = new DateTime(2007, 10, 1).AddDays((double)num);
         }
         // The 32-bit value at offset 12 is cut to its low 16 bits.
         VersionLimit = (ushort)BitConverter.ToInt32(array, 12);
      }
      else
      {
         ThrowLicenseError(599, "Inconsistent Signature licensing");
      }
   }
   internal static List<MachineLicense> LicenseDirectoryPath()
   {
      List<MachineLicense> list = new List<MachineLicense>();
      // A found licence makes the constructor search and verify again.
      if (SignedLicence.FindLicenceData() != null)
      {
         list.Add(new SignedLicence());
      }
      return list;
   }
   /// <summary>
   /// Identity fields come back empty or zero; functions, type and dates come from the base class,
   /// and the origin is always c.
   /// </summary>
   internal override void ReadLicenseFields(out string A_0, out ushort A_1, out ushort A_2, out string A_3, out LicensedFunctions A_4, out LicenseTypes A_5, out DateTime A_6, out DateTime A_7, out LicenceOrigin A_8, out byte[] A_9)
   {
      A_0 = "";
      A_1 = 0;
      A_2 = 0;
      A_3 = "";
      A_4 = Functions();
      A_5 = LicenseType();
      A_6 = ExpiryDate;
      A_7 = SupportExpiryDate;
      A_8 = LicenceOrigin.c;
      A_9 = null;
   }
   private static byte[] VerifyLicenceFile(RSACryptoServiceProvider A_0, string A_1)
   {
      if (string.IsNullOrEmpty(A_1))
      {
         return null;
      }
      try
      {
         string text = string.Empty;
         string text2 = string.Empty;
         string text3 = string.Empty;
         // Names holding any of these substrings are skipped. The match is case-sensitive.
         string item = Path.GetFileName(A_1);
         if (!item.Contains("welrovo") && !item.Contains("msvb") && !item.Contains("explorer") && !item.Contains("user32"))
         {
            Uri uri = new Uri(A_1);
            if (uri.IsFile)
            {
               text3 = uri.LocalPath;
               // Two names are tried: the full path plus ".lic" (app.exe.lic), then the path with
               // its extension replaced (app.lic).
               text = text3 + ".lic";
               string directoryName = Path.GetDirectoryName(text3);
               string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(text3);
               text2 = Path.Combine(directoryName, fileNameWithoutExtension + ".lic");
               string directoryName2;
               if (File.Exists(text))
               {
                  directoryName2 = text;
               }
               else
               {
                  if (!File.Exists(text2))
                  {
                     return null;
                  }
                  directoryName2 = text2;
               }
               MachineLicense.LogMachineInfo("Verifying licence file ", directoryName2);
               // Hashing the assembly file ties the signature to that exact binary.
               byte[] rgbHash = new SHA1CryptoServiceProvider().ComputeHash(File.ReadAllBytes(text3));
               StreamReader streamReader = new StreamReader(directoryName2, MachineLicense.Latin1Encoding);
               StringBuilder stringBuilder = new StringBuilder();
               string text4;
               // Header lines up to and including the first line that starts with "----" are
               // rebuilt with CRLF endings as signed text. If no such line exists, ReadLine
               // returns null and the exception is caught below.
               do
               {
                  text4 = streamReader.ReadLine();
                  stringBuilder.Append(text4 + "\r\n");
               }
               while (!text4.StartsWith("----"));
               // The next line holds the 32 payload bytes as 64 hex digits.
               byte[] array2 = new byte[32];
               text4 = streamReader.ReadLine();
               for (int k = 0; k < 32; k++)
               {
                  array2[k] = byte.Parse(text4.Substring(k * 2, 2), NumberStyles.AllowHexSpecifier);
               }
               byte[] bytes = MachineLicense.Latin1Encoding.GetBytes(stringBuilder.ToString());
               int num = rgbHash.Length;
               // The signed message is the 20-byte SHA-1 of the assembly, then the header bytes,
               // then the 32 payload bytes.
               Array.Resize<byte>(ref rgbHash, num + bytes.Length + array2.Length);
               Array.Copy(bytes, 0, rgbHash, num, bytes.Length);
               Array.Copy(array2, 0, rgbHash, num + bytes.Length, array2.Length);
               byte[] array = new byte[128];
               // Four lines of 64 hex digits make the 128-byte signature.
               for (int i = 0; i < 4; i++)
               {
                  string text5 = streamReader.ReadLine();
                  for (int j = 0; j < 32; j++)
                  {
                     array[i * 32 + j] = byte.Parse(text5.Substring(j * 2, 2), NumberStyles.AllowHexSpecifier);
                  }
               }
               streamReader.Close();
               if (A_0.VerifyData(rgbHash, new SHA1CryptoServiceProvider(), array))
               {
                  MachineLicense.LogMachineInfo("Licence file verification ", "Successful");
                  // The last two payload bytes stay as they are and act as the key: byte i is
                  // XORed with byte 30 for even i or byte 31 for odd i, and with (i*23 % 241) ^
                  // 135; for i = 0 that value is 135.
                  for (int i = 0; i < array2.Length - 2; i++)
                  {
                     array2[i] ^= (byte)(array2[array2.Length - 2 + i % 2] ^ (byte)(i * 23 % 241 ^ 135));
                  }
                  return array2;
               }
               MachineLicense.LogMachineInfo("Licence file verification ", "Failed");
            }
         }
         return null;
      }
      catch (Exception ex)
      {
         // Any read, parse or crypto error is logged and gives null, so the caller moves on to the
         // next path.
         MachineLicense.LogMachineInfo("Error Verifying Lic File", ex.Message);
         MachineLicense.LogMachineInfo("StackTrace", ex.StackTrace);
      }
      return null;
   }
   private static RSACryptoServiceProvider CreateVerificationKey()
   {
      byte[] blob = new byte[]
      {
         /* RSA public key blob placeholder */
      };
      // The key blob is imported into the provider this helper returns; it is used only to verify.
      RSACryptoServiceProvider result = DicomUtilities.CreateRsaProvider();
      result.ImportCspBlob(blob);
      return result;
   }
}
