/*
 * Applies startup settings and licensing commands from two optional text files beside the
 * executable when the class is first used. ReadConfigFile runs first: "Type.Property = value"
 * lines set public static properties, other "name = value" lines go to DicomGlobal's registry
 * setters, and lines without "=" call public static DicomGlobal methods by name.
 * ReadActivationFile then runs license operations one line at a time. Both readers skip blank
 * lines and the same comment prefixes, and both use ConvertValue to strip quotes and turn text
 * into typed arguments.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using WelroVo;
using WelroVo.Enums;

internal class StartupActivator
{
	/// <summary>
	/// Logger.StartedFromConfig stays true only while the files are read, and the finally block
	/// resets it even when reading throws. Config is read before activation, so settings such as
	/// logging are in place before any licensing call.
	/// </summary>
	static StartupActivator()
	{
		Logger.StartedFromConfig = true;
		try
		{
			string path = Path.Combine(DicomGlobal.ExeDirectory, "WelroVo.Config");
			if (File.Exists(path))
			{
				ReadConfigFile(path);
			}
			path = Path.Combine(DicomGlobal.ExeDirectory, "WelroVo.Activation");
			if (File.Exists(path))
			{
				ReadActivationFile(path);
			}
		}
		catch
		{
		}
		finally
		{
			Logger.StartedFromConfig = false;
		}
	}

	private static void ReadActivationFile(string path)
	{
		// The file path is logged only when the registry word LogMachineIDInfo is 1; the default 0
		// is used when it is not set.
		if (DicomGlobal.GetRegWord("LogMachineIDInfo", 0) == 1)
		{
			Logger.LogMessage(null, LogLevel.L_DEBUG, "Reading Activation file " + path);
		}
		string[] lines = File.ReadAllLines(path);
		for (int i = 0; i < lines.Length; i++)
		{
			string line = lines[i].Trim();
			if (line.StartsWith("#") || line.StartsWith(";") || line.StartsWith("'") || line.StartsWith("// ") || line == "")
			{
				continue;
			}
			// The arguments are optional here, so a bare word like "DeleteAllLicenses" matches.
			// For "ActivateOffLine(ABC, \"x y\")", group 1 is "ActivateOffLine", group 2 captures
			// "ABC" and group 3 captures "\"x y\"".
			Match match = Regex.Match(line, "([^ \\(]+)(?: *[ \\(] *(?:([^ \",\\)]+|\"[^\"]+\")[ ,]+)*([^ \",\\)]+|\"[^\"]+\")\\)?)?");
			if (!match.Success)
			{
				continue;
			}
			try
			{
				// Group 2 collects every argument except the last, and group 3 holds the last
				// argument, so the total count is leadingCount + lastCount.
				int leadingCount = match.Groups[2].Captures.Count;
				int lastCount = match.Groups[3].Captures.Count;
				string[] parameters = new string[leadingCount + lastCount];
				for (int j = 0; j < leadingCount; j++)
				{
					parameters[j] = ConvertValue(typeof(string), match.Groups[2].Captures[j].Value) as string;
				}
				if (lastCount > 0)
				{
					parameters[leadingCount] = ConvertValue(typeof(string), match.Groups[3].Captures[0].Value) as string;
				}
				string result = "";
				string operation = match.Groups[1].Value;
				switch (operation.ToUpper())
				{
				case "ACTIVATEONLINE":
					if (leadingCount + lastCount != 3)
					{
						Logger.LogMessage(null, LogLevel.L_ERROR, "3 parameters needed for online-activation");
					}
					DicomLicense.ActivateOnLine(parameters[0], parameters[1], parameters[2], out result);
					break;
				case "ACTIVATEOFFLINE":
					if (leadingCount + lastCount != 2)
					{
						Logger.LogMessage(null, LogLevel.L_ERROR, "2 parameters needed for offline-activation");
					}
					DicomLicense.ActivateOffLine(parameters[0], parameters[1], out result);
					break;
				case "DELETEALLLICENSES":
					DicomLicense.DeleteAllLicenses();
					result = "All Licenses Deleted";
					break;
				case "DELETEACTIVATIONFILE":
					File.Delete(path);
					break;
				case "STOPIFVALIDLICENSE":
					// A current license that has not expired ends the method, so no later line in
					// the file is run.
					if (DicomLicense.CurrentLicense != null && DicomLicense.CurrentLicense.Expiry >= DateTime.Now)
					{
						return;
					}
					break;
				default:
					Logger.LogMessage(null, LogLevel.L_ERROR, "Unknown licensing operation : " + operation);
					// An unknown operation skips the result log and moves to the next line.
					continue;
				}
				Logger.LogMessage(null, LogLevel.L_WARN, "Licensing operation result: " + result);
			}
			catch (Exception ex)
			{
				Logger.LogMessage(null, LogLevel.L_ERROR, "Failed to perform licensing operation : " + ex.Message);
			}
		}
	}

	private static void ReadConfigFile(string path)
	{
		TextReader reader = new StreamReader(path);
		string line;
		while ((line = reader.ReadLine()) != null)
		{
			line = line.Trim();
			if (line.StartsWith("#") || line.StartsWith(";") || line.StartsWith("'") || line.StartsWith("// ") || line == "")
			{
				continue;
			}
			// The test is greater than zero, so a line that starts with "=" falls through to the
			// method-call branch.
			int equalsIndex = line.IndexOf('=');
			if (equalsIndex > 0)
			{
				string name = line.Substring(0, equalsIndex).Trim();
				string value = line.Substring(equalsIndex + 1).Trim();
				int firstDot = name.IndexOf('.');
				int lastDot = name.LastIndexOf('.');
				// The name must have exactly one dot, and not in first place. "Logger.Level = 3"
				// gives type "Logger" and property "Level". Names with no dot or several dots are
				// written to the registry.
				if (firstDot > 0 && firstDot == lastDot)
				{
					string typeName = name.Substring(0, firstDot);
					string propertyName = name.Substring(firstDot + 1);
					if (value.StartsWith("\""))
					{
						value = value.Substring(1);
						if (value.EndsWith("\""))
						{
							value = value.Substring(0, value.Length - 1);
						}
					}
					// The type is looked up case-insensitively in this assembly's WelroVo
					// namespace only; an unknown type is skipped silently.
					Type type = Assembly.GetExecutingAssembly().GetType("WelroVo." + typeName, false, true);
					if (type == null)
					{
						continue;
					}
					try
					{
						PropertyInfo property = type.GetProperty(propertyName, BindingFlags.IgnoreCase | BindingFlags.Static | BindingFlags.Public);
						if (property == null)
						{
							continue;
						}
						// Each type is checked on its own, and a property of any other type, such
						// as long, is left unchanged without a message.
						if (property.PropertyType.IsEnum)
						{
							property.SetValue(null, Enum.Parse(property.PropertyType, value, true), null);
						}
						if (property.PropertyType == typeof(int))
						{
							property.SetValue(null, int.Parse(value), null);
						}
						if (property.PropertyType == typeof(short))
						{
							property.SetValue(null, short.Parse(value), null);
						}
						if (property.PropertyType == typeof(byte))
						{
							property.SetValue(null, byte.Parse(value), null);
						}
						if (property.PropertyType == typeof(string))
						{
							property.SetValue(null, value, null);
						}
						if (property.PropertyType == typeof(bool))
						{
							string upper = value.ToUpper();
							// Any other text, such as "on" or "no", gives false.
							bool flag = upper == "TRUE" || upper == "T" || upper == "1" || upper == "YES" || upper == "Y";
							property.SetValue(null, flag, null);
						}
					}
					catch (Exception ex)
					{
						Logger.LogMessage(null, LogLevel.L_WARN, "Error setting static property : " + name + " : " + ex.Message);
					}
				}
				else
				{
					// An unquoted value that is not an integer parses to null, so neither setter
					// runs.
					object registryValue = ParseValue(value);
					if (registryValue is int)
					{
						DicomGlobal.SetRegWord(name, (int)registryValue);
					}
					else if (registryValue is string)
					{
						DicomGlobal.SetRegString(name, (string)registryValue);
					}
				}
			}
			else
			{
				// Here the argument list is required, so "Name value" or "Name(a, b)" matches, and
				// group 3 always has one capture.
				Match match = Regex.Match(line, "([^ \\(]+) *[ \\(] *(?:([^ \",\\)]+|\"[^\"]+\")[ ,]+)*([^ \",\\)]+|\"[^\"]+\")\\)?");
				if (!match.Success)
				{
					continue;
				}
				try
				{
					int leadingCount = match.Groups[2].Captures.Count;
					object[] arguments = new object[match.Groups[2].Captures.Count + match.Groups[3].Captures.Count];
					MethodInfo[] methods = typeof(DicomGlobal).GetMethods(BindingFlags.Static | BindingFlags.Public);
					MethodInfo method = null;
					for (int i = 0; i < methods.Length; i++)
					{
						MethodInfo candidate = methods[i];
						// The name must match exactly, including case, and the method must take
						// one parameter per argument. When several overloads fit, the last one
						// found is used.
						if (candidate.Name == match.Groups[1].Value && candidate.GetParameters().Length == leadingCount + 1)
						{
							method = candidate;
						}
					}
					if (method != null)
					{
						ParameterInfo[] parameters = method.GetParameters();
						for (int i = 0; i < leadingCount; i++)
						{
							arguments[i] = ConvertValue(parameters[i].ParameterType, match.Groups[2].Captures[i].Value);
						}
						arguments[leadingCount] = ConvertValue(parameters[leadingCount].ParameterType, match.Groups[3].Captures[0].Value);
						method.Invoke(null, arguments);
					}
				}
				catch
				{
					Logger.LogMessage(null, LogLevel.L_WARN, "Failed to call DicomGlobal." + match.Groups[1].Value + " - probably due to incorrect parameters");
				}
			}
		}
		reader.Close();
		// After the settings are applied, the file is read a second time and copied line by line
		// into the log.
		Logger.WriteEntry("", "===Start of Log File Copy===");
		reader = new StreamReader(path);
		while ((line = reader.ReadLine()) != null)
		{
			Logger.WriteEntry("", line);
		}
		Logger.WriteEntry("", "===End of Log File Copy===");
		reader.Close();
	}

	/// <summary>
	/// A leading quote makes the value a string; anything else goes through the integer path.
	/// </summary>
	private static object ParseValue(string value)
	{
		if (value.StartsWith("\""))
		{
			return ConvertValue(typeof(string), value);
		}
		return ConvertValue(typeof(int), value);
	}

	/// <summary>
	/// Surrounding quotes are stripped before conversion. For int, "0x1F" and "&amp;H1F" both parse
	/// as hex to 31, and text that does not parse returns null. Enum names are matched
	/// case-insensitively, and Enum.Parse throws on an unknown name. Types not handled here return
	/// null.
	/// </summary>
	private static object ConvertValue(Type type, string value)
	{
		if (value.StartsWith("\""))
		{
			value = value.Substring(1);
			if (value.EndsWith("\""))
			{
				value = value.Substring(0, value.Length - 1);
			}
		}
		if (type == typeof(string))
		{
			return value;
		}
		int number;
		if (type == typeof(int))
		{
			if (value.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase) || value.StartsWith("&H", StringComparison.InvariantCultureIgnoreCase))
			{
				if (int.TryParse(value.Substring(2), NumberStyles.AllowHexSpecifier, null, out number))
				{
					return number;
				}
				return null;
			}
			if (int.TryParse(value, out number))
			{
				return number;
			}
			return null;
		}
		if (type == typeof(WelroVo.DicomUIDs.UID))
		{
			return (WelroVo.DicomUIDs.UID)value;
		}
		if (type.IsEnum)
		{
			return Enum.Parse(type, value, true);
		}
		return null;
	}
}
