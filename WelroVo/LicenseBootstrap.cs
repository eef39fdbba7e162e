/*
 * Reads two optional text files from the executable's directory once, when the class is first
 * used, and turns their lines into settings and licensing actions. The static constructor reads
 * the config file first and the activation file second, so settings from the first are applied
 * before any licensing command runs. Each config line sets a registry value, sets a public static
 * property of a type in this assembly, or calls a public static method of DicomGlobal. Each
 * activation line names one licensing operation with its arguments. Both readers skip the same
 * comment lines and use the TryConvertToType helpers to strip quotes and parse decimal or hex
 * numbers.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using System.Globalization;
using WelroVo.Internal;
using WelroVo.Enums;

namespace WelroVo
{
/// <summary>
/// Holds no instance state; all work is static and starts from the static constructor.
/// </summary>
class LicenseBootstrap
{
    /// <summary>
    /// Runs once, before the first access to the class; a missing file is simply skipped.
    /// </summary>
    static LicenseBootstrap()
    {
        // Logger.Exiting stays true for the whole load and is reset in the finally block even when
        // reading throws.
        Logger.Exiting = true;
        try
        {
			string configFileName;

			configFileName = Path.Combine(DicomGlobal.ExeDirectory, "WelroVo.Config");
			if (File.Exists(configFileName))
			{
				ReadConfigFile(configFileName);
			}

			configFileName = Path.Combine(DicomGlobal.ExeDirectory, "WelroVo.Activation");
			if (File.Exists(configFileName))
			{
				ReadActivationFile(configFileName);
			}
        }
        catch (Exception exception)
        {
			// An exception escaping either reader is logged here instead of propagating, so the
			// type initializer does not fail; an exception from the config file also skips the
			// activation file, since both share this try.
			Logger.LogException(null, exception, "Error Initialising ConfigFile");
        }
        finally
        {
            Logger.Exiting = false;
        }
    }
	/// <summary>
	///  Read the activation file
	/// </summary>
	static void ReadActivationFile( string actFile)
	{
		Match match;
		string[] ss;
		string key;


		Logger.LogConfigValue("Reading Activation file",actFile);
		// All lines are loaded up front, so a DELETEACTIVATIONFILE line can remove the file while
		// later lines still run.
		ss = File.ReadAllLines(actFile);
		for (int i = 0; i < ss.Length; i++)
		{
			key = ss[i];
			key = key.Trim();
			if (key == "") continue;

			// After trimming, lines starting with "// ", "#", ";" or "'" count as comments.
			if (key.StartsWith("// ")) continue;
			if (key.StartsWith("#")) continue;
			if (key.StartsWith(";")) continue;
			if (key.StartsWith("'")) continue;

			// Group 1 is the operation name up to the first space or '('. Group 2 collects each
			// argument followed by a space or comma, and group 3 holds the last argument; each
			// argument is a bare word or a double-quoted string. For example ActivateOffLine(abc,
			// "x y") gives group 1 ActivateOffLine, group 2 [abc] and group 3 ["x y"]. The
			// argument part is optional, so a bare name matches with no captures.
			match = System.Text.RegularExpressions.Regex.Match(key, @"([^ \(]+)(?: *[ \(] *(?:([^ "",\)]+|""[^""]+"")[ ,]+)*([^ "",\)]+|""[^""]+"")\)?)?");

			if (!match.Success) continue;
			try
			{
				// Group 3 holds at most one capture, so the argument count is the group 2 captures
				// plus zero or one; in the example above it is 1 + 1 = 2.
				int numInitParams = match.Groups[2].Captures.Count;
				int numEventParams = match.Groups[3].Captures.Count;
				string[] parameterStrings = new string[numInitParams + numEventParams];

				for (int c = 0; c < match.Groups[2].Captures.Count; c++)
					parameterStrings[c] = TryConvertToType(typeof(String),match.Groups[2].Captures[c].Value) as string;

				if (numEventParams > 0)
					parameterStrings[numInitParams] = TryConvertToType(typeof(String), match.Groups[3].Captures[0].Value) as string;

				string cmd = "";
				string cmd2 = match.Groups[1].Value;
				string cmdUpper = cmd2.ToUpper();

				// Names are compared through the upper-cased copy, so case does not matter, but an
				// unknown name is logged in its original spelling.
				switch (cmdUpper)
				{
					case "ACTIVATEOFFLINE":
						if (numInitParams + numEventParams != 2)
							Logger.LogMessage(null, LogLevel.L_ERROR, "2 parameters needed for offline-activation");
						else
							DicomLicense.ActivateOffLine(parameterStrings[0], parameterStrings[1], out cmd);
						break;
					case "ACTIVATEONLINE":
						if (numInitParams + numEventParams != 3)
							Logger.LogMessage(null, LogLevel.L_ERROR, "3 parameters needed for online-activation");
						else
							DicomLicense.ActivateOnLine(parameterStrings[0], parameterStrings[1], parameterStrings[2], out cmd);
						break;
					case "DELETEACTIVATIONFILE":
						File.Delete(actFile);
						break;
					case "DELETEALLLICENSES":
						DicomLicense.DeleteAllLicenses();
						cmd = "All Licenses Deleted";
						break;
					// When a license exists and its expiry is not before now, the method returns
					// at once and every later line is ignored.
					case "STOPIFVALIDLICENSE":
						if ((DicomLicense.CurrentLicense != null) && (DicomLicense.CurrentLicense.Expiry >= DateTime.Now))
							return;
						break;
					default:
						Logger.LogMessage(null, LogLevel.L_ERROR, "Unknown licensing operation : " + cmd2);
						// Skips the result log below for unknown operations.
						continue;
				}
				// cmd holds the text filled in by an activation call, or stays empty for
				// operations that set nothing.
				Logger.LogMessage(null, LogLevel.L_WARN, "Licensing operation result: " + cmd);
			}
			catch (Exception exception)
			{
				// A failure is logged and the loop moves on to the next line.
				Logger.LogMessage(null, LogLevel.L_ERROR, "Failed to perform licensing operation : " + exception.Message);
			}
		}
	}

	/// <summary>
	///  Read the config file
	/// </summary>
    static void ReadConfigFile(string configFileName)
    {
        StreamReader sr = new StreamReader(configFileName);
        string key;
        while ((key = sr.ReadLine()) != null)
        {
            key = key.Trim();
            if (key == "") continue;

            if (key.StartsWith("// ")) continue;
            if (key.StartsWith("#")) continue;
            if (key.StartsWith(";")) continue;
            if (key.StartsWith("'")) continue;

            // No '=' or a '=' at index 0 sends the line to the method-call branch below.
            int i = key.IndexOf('=');

            if (i > 0)
            {
                string infostring = key.Substring(0, i).Trim();
                string data       = key.Substring(i+1).Trim();
                int ii = infostring.IndexOf('.');
                int ii2 = infostring.LastIndexOf('.');

                // Keys with no dot, a leading dot or more than one dot become registry values. A
                // quoted value is stored as a string and a decimal or 0x/&H hex value as an int.
                // Any other value is dropped because the conversion returns null. For example
                // Port=104 calls SetRegWord("Port", 104).
                if (ii <= 0 || ii != ii2)
                {
                    object value = TryConvertToType(data);
                    if (value is int)
                        DicomGlobal.SetRegWord(infostring, (int)value);
                    else if (value is string)
                        DicomGlobal.SetRegString(infostring, (string)value);
                    continue;
                }

                if (data.StartsWith("\""))
                {
                    data = data.Substring(1);
                    if (data.EndsWith("\""))
                    {
                        data = data.Substring(0, data.Length - 1);
                    }
                }


                // The type name is looked up case-insensitively, only in this assembly and only
                // under the WelroVo namespace.
                System.Type t = System.Reflection.Assembly.GetExecutingAssembly().GetType("WelroVo." + infostring.Substring(0, ii), false, true);

                if (t!=null)
                {
                    try
                    {
                        // The property must be public and static and is matched ignoring case;
                        // when none is found the line does nothing.
                        System.Reflection.PropertyInfo p = t.GetProperty(infostring.Substring(ii + 1), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase);
                        if (p!=null)
                        {
                            // Only string, int, short, byte, bool and enum properties are set.
                            // Booleans become true for Y, T, YES, TRUE or 1 in any case and false
                            // for any other text. A bad number or enum name throws into the catch
                            // below.
                            if (p.PropertyType == typeof(string))
                            {
                                p.SetValue(null, data, null);
                            }
                            else if (p.PropertyType == typeof(int))
                                p.SetValue(null, int.Parse(data), null);
                            else if (p.PropertyType == typeof(short))
                                p.SetValue(null, short.Parse(data), null);
                            else if (p.PropertyType == typeof(byte))
                                p.SetValue(null, byte.Parse(data), null);
                            else if (p.PropertyType == typeof(bool))
                                p.SetValue(null,  data.ToUpper() == "Y" || data.ToUpper()=="T" || data.ToUpper()=="YES" || data.ToUpper()=="TRUE" || data.ToUpper()=="1", null);
                            else if (p.PropertyType.IsEnum)
                                p.SetValue(null, Enum.Parse(p.PropertyType, data, true), null);
                        }
                    }
                    catch (Exception exception1)
                    {
                        Logger.LogMessage(null, LogLevel.L_WARN, "Error setting static property : " + infostring + " : " + exception1.Message);
                    }

                }
            }
            else
            {
                // Unlike the activation pattern, the argument part here is required, so the line
                // needs at least one argument to match.
                Match regexmatch = Regex.Match(key, @"([^ \(]+) *[ \(] *(?:([^ "",\)]+|""[^""]+"")[ ,]+)*([^ "",\)]+|""[^""]+"")\)?");

                if (!regexmatch.Success) continue;

                try
                {
                    int numInitParams = regexmatch.Groups[2].Captures.Count;
                    object[] parameterStrings = new object[regexmatch.Groups[2].Captures.Count + regexmatch.Groups[3].Captures.Count];

                    System.Reflection.MethodInfo itsMethodInfo = null;

                    // The method must match the name exactly, case included, and take as many
                    // parameters as arguments were given; if several overloads fit, the last one
                    // in the array wins.
                    System.Reflection.MethodInfo[] mis = typeof(DicomGlobal).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

                    for (int mi = 0; mi < mis.Length; mi++)
                    {
                        System.Reflection.MethodInfo itsMethodInfo_ = mis[mi];
                        if (itsMethodInfo_.Name != regexmatch.Groups[1].Value) continue;
                        if (itsMethodInfo_.GetParameters().Length != numInitParams + 1) continue;
                        itsMethodInfo = itsMethodInfo_;
                    }

                    if (itsMethodInfo != null)
                    {
                        System.Reflection.ParameterInfo[] pis = itsMethodInfo.GetParameters();

                        // Each argument is converted to its parameter's type; a type
                        // TryConvertToType does not handle yields null.
                        for (int c = 0; c < numInitParams; c++)
                            parameterStrings[c] = TryConvertToType(pis[c].ParameterType, regexmatch.Groups[2].Captures[c].Value);

                        parameterStrings[numInitParams] = TryConvertToType(pis[numInitParams].ParameterType, regexmatch.Groups[3].Captures[0].Value);

                        itsMethodInfo.Invoke(null, parameterStrings);
                    }
                }
                catch
                {
                    // Both conversion errors and exceptions thrown by the invoked method land
                    // here.
                    Logger.LogMessage(null, LogLevel.L_WARN, "Failed to call DicomGlobal." + regexmatch.Groups[1].Value + " - probably due to incorrect parameters");
                }
            }
        }


		// Copy the lines of the config file into the log
		sr.Close();
		Logger.WriteKeyValue("", "===Start of Log File Copy===");

		// The file is reopened and every line, comments included, is copied to the log between the
		// start and end markers.
		sr = new StreamReader(configFileName);

		while ((key = sr.ReadLine()) != null)
        {
			Logger.WriteKeyValue("", key);
        }
		Logger.WriteKeyValue("", "===End of Log File Copy===");
		sr.Close();
    }

	/// <summary>
	/// A leading quote means string; anything else is parsed as an int, giving null when it does
	/// not parse.
	/// </summary>
	static object TryConvertToType(string s)
	{
		if (s.StartsWith("\""))
			return TryConvertToType(typeof(String), s);
		else
			return TryConvertToType(typeof(int), s);
	}

	static object TryConvertToType(System.Type itsType, string s)
	{
		// One leading quote is removed, then one trailing quote if present, so "abc" and "abc both
		// give abc.
		if (s.StartsWith("\""))
		{
			s = s.Substring(1);
			if (s.EndsWith("\"")) s = s.Substring(0, s.Length - 1);
		}

		// A 0x or &H prefix in any case marks hex; for an int, 0x1F drops the prefix and parses 1F
		// as 31.
		bool isHex = s.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase) || s.StartsWith("&H", StringComparison.InvariantCultureIgnoreCase);

		if (itsType==typeof(string))
		{
			return s;
		}
		else if (itsType==typeof(int))
		{
			int asInt;

			if (isHex ? int.TryParse(s.Substring(2), NumberStyles.AllowHexSpecifier, null, out asInt) : int.TryParse(s, out asInt))
				return asInt;
			else
				return null;
		}
		else if (itsType==typeof(ushort))
		{
			ushort asUShort;

			if (isHex ? ushort.TryParse(s.Substring(2), NumberStyles.AllowHexSpecifier, null, out asUShort) : ushort.TryParse(s, out asUShort))
				return asUShort;
			else
				return null;
		}
		else if (itsType==typeof(float))
		{
			float asFloat;

			if (isHex ? float.TryParse(s.Substring(2), NumberStyles.AllowHexSpecifier, null, out asFloat) : float.TryParse(s, out asFloat))
				return asFloat;
			else
				return null;
		}
		else if (itsType == typeof(DicomUIDs.UID))
		{
			return (DicomUIDs.UID)s;
		}
		else if (itsType.IsEnum)
		{
			// Names are matched ignoring case; an unknown name throws instead of returning null.
			return Enum.Parse(itsType, s, true);
		}
		else
			return null;
	}
}
}
