/*
 * Finds License.txt files and derives short hexadecimal machine identifiers on Unix-like systems
 * by running external commands. FindLicensePaths returns paths only when DicomGlobal.aew equals
 * LicenseMode.b. When DicomGlobal.i is set, it checks each directory under /home/ for the file.
 * Otherwise it returns one path under local application data. GetMachineId and ReadMacAddress
 * parse the output of df, udevadm and ifconfig, which they get through RunCommand, and pass the
 * extracted text to HashId. The extracted device, UUID and MAC text persist in static fields
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;
using DicomCodecs = WelroVo.DicomCodecs;

internal static class MachineInfo {
 internal static string[] FindLicensePaths()
 {
  var paths = new List<string>();
  if (DicomGlobal.aew == LicenseMode.b) {
   try {
    if (DicomGlobal.i) {
     var homes = Directory.GetDirectories(HomeDirectory);
     for ( int index = 0; index < homes.Length; ++index ) {
      // A home-directory path is kept only if the file exists, while the other branch adds its
      // path without checking.
      var candidate = Path.Combine(Path.Combine(homes[index], LocalShareDirectory), Path.Combine(StoragePaths.CompanyProductPath(), "License.txt"));
      if (File.Exists(candidate)) {
       paths.Add(candidate);
      }
     }
    } else {
     paths.Add(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StoragePaths.CompanyProductPath()), "License.txt"));
    }
   } catch {
   }
  }
  return paths.ToArray();
 }
 internal static readonly string HomeDirectory;
 internal static readonly string LocalShareDirectory;
 internal static string RunCommand(string command)
 {
  return RunCommand(command, "");
 }
 private static string RunCommand(string command, string arguments)
 {
  try {
   var process = new Process() {
    StartInfo = {
     FileName = command, Arguments = arguments, CreateNoWindow = true, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true
    }
   };
   process.Start();
   process.WaitForExit();
   return process.StandardOutput.ReadToEnd();
  } catch {
   return null;
  }
 }
 internal static string GetMachineId()
 {
  string output = RunCommand("df");
  string machineId = null;
  if (output == null) {
   return null;
  }
  var lines = output.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
  for ( int index = 0; index < lines.Length; index++ ) {
   var line = lines[index];
   // The root mount is the /dev/ line ending in "/", and the device name is the text before its
   // first space.
   if (line.StartsWith("/dev/") && line.EndsWith("/")) {
    rootDevice = line.Substring(0, line.IndexOf(" "));
    break;
   }
  }
  if (rootDevice != null) {
   var properties = (RunCommand("/sbin/udevadm", "info --query=property --name=" + rootDevice) ?? "").Split(new string[] { "\n" }, StringSplitOptions.None);
   for ( int index = 0; index < properties.Length; index++ ) {
    var property = properties[index];
    // If several lines match, the last one determines the returned identifier.
    if (property.Contains("ID_FS_UUID=")) {
     diskUuid = property.Replace("ID_FS_UUID=", "");
     machineId = HashId(System.Text.Encoding.ASCII.GetBytes(diskUuid), hashLength);
    }
   }
  }
  return machineId;
 }
 private static string rootDevice = null;
 internal static string ReadMacAddress()
 {
  var output = RunCommand("ifconfig");
  if (output != null && output.Contains("HWaddr ")) {
   // Takes the 17 characters after the first "HWaddr ", the length of a colon-separated address
   // such as 00:11:22:33:44:55.
   macAddress = output.Substring(output.IndexOf("HWaddr ") + 7, 17);
  }
  // An earlier call's value is reused when this output has no match.
  if (macAddress == null) {
   return null;
  }
  return HashId(System.Text.Encoding.ASCII.GetBytes(macAddress), hashLength);
 }
 private static string diskUuid = null;
 private static string HashId(byte[] data, int length)
 {
  var hash = new SHA1CryptoServiceProvider().ComputeHash(data);
  string result = "";
  for ( int index = 0; index < length; index++ ) {
   // Stepping by 7 modulo the 20-byte SHA-1 length picks bytes 0, 7, 14 and 1 for length 4, giving
   // eight hex digits.
   result += hash[(index * 7) % hash.Length].ToString("X2");
  }
  return result;
 }
 private static string macAddress = null;
 private static int hashLength = 4;
 static MachineInfo()
 {
  HomeDirectory = "/home/";
  LocalShareDirectory = ".local/share";
 }
}
