/*
 * Reads two optional files from the executable's directory, once, before the class is first used:
 * first a config file, then an activation file. Config lines set public static properties of types
 * in the executing assembly, store named values through DicomGlobal.SetRegWord or SetRegString, or
 * call public static DicomGlobal methods by name. Activation lines run DicomLicense operations.
 * Both readers skip blank lines and lines starting with ";", "#", "// " or "'", and share
 * ConvertValue for stripping quotes and converting text. Logger.StartedFromConfig stays true for
 * the whole run.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using WelroVo;
using WelroVo.Enums;

internal class ActivationConfigLoader
{
    /// <summary>
    /// Both reads share one try, so an exception escaping ReadConfigFile, such as one from opening
    /// the file, also skips the activation file. The empty catch keeps any failure from reaching
    /// the code that first touched the class.
    /// </summary>
    static ActivationConfigLoader()
    {
        string fileName;
        Logger.StartedFromConfig = true;
        try
        {
            // Read Config File
            fileName = Path.Combine(WelroVo.DicomGlobal.ExeDirectory, "WelroVo.Config");
            if (File.Exists(fileName))
                ReadConfigFile(fileName);
            fileName = Path.Combine(WelroVo.DicomGlobal.ExeDirectory, "WelroVo.Activation");
            if (File.Exists(fileName))
                ReadActivationFile(fileName);
        }
        catch
        {
        }
        finally
        {
            // Reset in finally so the flag drops back to false even when a reader throws.
            Logger.StartedFromConfig = false;
        }
    }

    /// <summary>
    /// Accepts "Op(a, b)" or "Op a b" forms, with quoted arguments allowed. For example,
    /// ActivateOffLine("x y", z) gives operation ActivateOffLine and parameters ["x y", "z"]. A
    /// bare "DeleteAllLicenses" gives an empty parameter array.
    /// </summary>
    static void ReadActivationFile(string fileName)
    {
        string line;
        Match match;
        string[] lines;
        int lineIndex;
        int leadingCount;
        int lastCount;
        string[] parameters;
        int parameterIndex;
        string operation;
        string result;
        string upperOperation;

        Logger.LogInfoLine("Reading Activation file", fileName);
        lines = File.ReadAllLines(fileName);

        for (lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            line = lines[lineIndex];
            line = line.Trim();

            // Strip Comments and Blank
            if (line.StartsWith(";")) continue;
            if (line.StartsWith("#")) continue;
            if (line.StartsWith("// ")) continue;
            if (line.StartsWith("'")) continue;
            if (line == "") continue;

            match = Regex.Match(line, @"([^ \(]+)(?: *[ \(] *(?:([^ "",\)]+|""[^""]+"")[ ,]+)*([^ "",\)]+|""[^""]+"")\)?)?");
            if (!match.Success) continue;

            try
            {
                // Group 2 captures every argument except the last one, and group 3 holds the last
                // one. The total argument count is therefore leadingCount plus lastCount, either 0
                // or at least 1.
                leadingCount = match.Groups[2].Captures.Count;
                lastCount = match.Groups[3].Captures.Count;
                parameters = new string[leadingCount + lastCount];
                for (parameterIndex = 0; parameterIndex < leadingCount; parameterIndex++)
                    parameters[parameterIndex] = ConvertValue(typeof(string), match.Groups[2].Captures[parameterIndex].Value) as string;
                if (lastCount > 0)
                    parameters[leadingCount] = ConvertValue(typeof(string), match.Groups[3].Captures[0].Value) as string;
                result = "";
                operation = match.Groups[1].Value;
                upperOperation = operation.ToUpper();

                switch (upperOperation)
                {
                    case "ACTIVATEONLINE":
                        // Inside the switch, continue moves the loop on to the next line, so a
                        // wrong argument count also skips the result log below.
                        if (parameters.Length != 3)
                        {
                            Logger.Log(null, LogLevel.L_ERROR,
                                "3 parameters needed for online-activation");
                            continue;
                        }
                        DicomLicense.ActivateOnLine(parameters[0], parameters[1], parameters[2], out result);
                        break;
                    case "ACTIVATEOFFLINE":
                        if (parameters.Length != 2)
                        {
                            Logger.Log(null, LogLevel.L_ERROR,
                                "2 parameters needed for offline-activation");
                            continue;
                        }
                        DicomLicense.ActivateOffLine(parameters[0], parameters[1], out result);
                        break;
                    case "DELETEALLLICENSES":
                        DicomLicense.DeleteAllLicenses();
                        result = "All Licenses Deleted";
                        break;
                    case "DELETEACTIVATIONFILE":
                        // Deleting the file does not end processing. ReadAllLines already loaded
                        // every line, so any lines after this one still run.
                        File.Delete(fileName);
                        break;
                    case "STOPIFVALIDLICENSE":
                        // Returning abandons all remaining lines when a license exists whose
                        // Expiry is not before the local current time. Placing this line first
                        // means the later activation lines run only when no valid license is
                        // present.
                        if (DicomLicense.CurrentLicense != null && DicomLicense.CurrentLicense.Expiry >= DateTime.Now) return;
                        break;
                    default:
                        Logger.Log(null, LogLevel.L_ERROR, "Unknown licensing operation : " + operation);
                        continue;
                }
                // Runs after each recognised operation that was not skipped. The result stays
                // empty for DeleteActivationFile and for a StopIfValidLicense that did not stop.
                Logger.Log(null, LogLevel.L_WARN, "Licensing operation result: " + result);
            }
            catch (Exception ex)
            {
                // Failures are handled per line: the error is logged and the next line is still
                // processed.
                Logger.Log(null, LogLevel.L_ERROR, "Failed to perform licensing operation : " + ex.Message);
            }
        }
    }

    /// <summary>
    /// A line with "=" after its first character is a setting. Any other line is treated as a
    /// DicomGlobal method call, including a line that starts with "=".
    /// </summary>
    static void ReadConfigFile(string fileName)
    {
        TextReader reader;
        int firstDot;
        int lastDot;
        string name;
        string value;
        Type settingType;
        PropertyInfo property;
        object setting;
        Match match;

        int leadingCount;
        MethodInfo[] methods;
        MethodInfo method;
        MethodInfo candidate;
        int argumentIndex;
        object[] arguments;
        int methodIndex;
        ParameterInfo[] parameters;

        // Open the Config File and apply each setting or method call
        reader = new StreamReader(fileName);
        string line;
        while ((line = reader.ReadLine()) != null)
        {

            line = line.Trim();

            if (line.StartsWith(";")) continue;
            if (line.StartsWith("#")) continue;
            if (line.StartsWith("// ")) continue;
            if (line.StartsWith("'")) continue;
            if (line == "") continue;
            int equalsPos = line.IndexOf('=');
            if (equalsPos <= 0)
            {
                // Unlike the activation pattern, this one requires at least one argument, so a
                // bare method name on its own is skipped.
                match = Regex.Match(line, @"([^ \(]+) *[ \(] *(?:([^ "",\)]+|""[^""]+"")[ ,]+)*([^ "",\)]+|""[^""]+"")\)?");
                if (!match.Success) continue;
                try
                {
                    leadingCount = match.Groups[2].Captures.Count;
                    arguments = new object[match.Groups[2].Captures.Count + match.Groups[3].Captures.Count];
                    methods = typeof(DicomGlobal).GetMethods(BindingFlags.Static | BindingFlags.Public);
                    method = null;
                    // Candidates are matched by exact, case-sensitive name and by a parameter
                    // count equal to the number of arguments. If several overloads qualify, the
                    // last one in GetMethods order wins. If none qualifies, the line is silently
                    // ignored.
                    for (methodIndex = 0; methodIndex < methods.Length; methodIndex++)
                    {
                        candidate = methods[methodIndex];
                        if (candidate.Name != match.Groups[1].Value) continue;
                        if (candidate.GetParameters().Length != leadingCount + 1) continue;
                        method = candidate;
                    }
                    if (method != null)
                    {
                        parameters = method.GetParameters();
                        // Each argument is converted to its declared parameter type. Unsupported
                        // types or unparseable numbers yield null from ConvertValue.
                        for (argumentIndex = 0; argumentIndex < leadingCount; argumentIndex++)
                            arguments[argumentIndex] = ConvertValue(parameters[argumentIndex].ParameterType, match.Groups[2].Captures[argumentIndex].Value);
                        arguments[leadingCount] = ConvertValue(parameters[leadingCount].ParameterType, match.Groups[3].Captures[0].Value);
                        method.Invoke(null, arguments);
                    }
                }
                catch
                {
                    // Any exception from conversion or from the invoked method is logged as a
                    // warning, and reading continues.
                    Logger.Log(null, LogLevel.L_WARN,
                        "Failed to call DicomGlobal." + match.Groups[1].Value + " - probably due to incorrect parameters");
                }
            }
            else
            {
                // The split happens at the first "=", so the value may itself contain "=".
                name = line.Substring(0, equalsPos).Trim();
                value = line.Substring(equalsPos + 1).Trim();

                firstDot = name.IndexOf('.');
                lastDot = name.LastIndexOf('.');
                // Only a name with exactly one dot, not at its start, such as "Abc.Def", targets a
                // static property. Names with no dot, a leading dot or several dots fall through
                // to the named-value path below.
                if (firstDot > 0 && firstDot == lastDot)
                {
                    string className = name.Substring(0, firstDot);
                    string propertyName = name.Substring(firstDot + 1);

                    // Quotes are stripped before typed parsing, so a quoted "12" still sets an int
                    // property to 12.
                    if (value.StartsWith("\""))
                    {
                        value = value.Substring(1);
                        // Strip ending Quote
                        if (value.EndsWith("\""))
                            value = value.Substring(0, value.Length - 1);
                    }
                    // The class is looked up as "WelroVo." plus the class name,
                    // case-insensitively, without throwing. An unknown class or property skips the
                    // line without any log entry.
                    settingType = Assembly.GetExecutingAssembly().GetType("WelroVo." + className, false, true);
                    if (settingType == null)
                        continue;
                    try
                    {
                        property = settingType.GetProperty(propertyName, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase);
                        if (property == null)
                            continue;
                        // Only short, bool, enum, string, byte and int properties are assigned.
                        // Properties of other types are left unchanged. Parse failures land in the
                        // catch below.
                        if (property.PropertyType == typeof(short))
                            property.SetValue(null, short.Parse(value), null);
                        else if (property.PropertyType == typeof(bool))
                        {
                            // The values T, Y, TRUE, YES and 1, in any case, mean true. Every
                            // other value, including misspellings, sets false.
                            if ((value.ToUpper() == "T" || value.ToUpper() == "Y" || value.ToUpper() == "TRUE" ||
                                 value.ToUpper() == "YES" ||
                                 value.ToUpper() == "1" || value.ToUpper() == "TRUE"))
                            {
                                property.SetValue(null, true, null);
                            }
                            else
                            {
                                property.SetValue(null, false, null);
                            }
                        }
                        else if (property.PropertyType.IsEnum)
                        {
                            property.SetValue(null, Enum.Parse(property.PropertyType, value, true), null);
                        }
                        else if (property.PropertyType == typeof(string))
                        {
                            property.SetValue(null, value, null);
                        }
                        else if (property.PropertyType == typeof(byte))
                        {
                            property.SetValue(null, byte.Parse(value), null);
                        }
                        else if (property.PropertyType == typeof(int))
                        {
                            property.SetValue(null, int.Parse(value), null);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(null, LogLevel.L_WARN, "Error setting static property : " + name + " : " + ex.Message);
                        continue;
                    }
                    continue;
                }
                // A quoted value becomes a string, and anything else is parsed as an int. When the
                // int parse fails, ParseSetting returns null and neither store runs, so the line
                // has no effect.
                setting = ParseSetting(value);
                if (setting is int)
                    DicomGlobal.SetRegWord(name, (int)setting);
                if (setting is string)
                    DicomGlobal.SetRegString(name, (string)setting);
            }
        }
        reader.Close();
        // The loop above reached end of file, so the file is reopened and every raw line, comments
        // included, is copied into the log between markers.
        Logger.WriteLabeled("", "===Start of Log File Copy===");
        reader = new StreamReader(fileName);
        while ((line = reader.ReadLine()) != null)
        {
            Logger.WriteLabeled("", line);
        }
        Logger.WriteLabeled("", "===End of Log File Copy===");
        reader.Close();
    }

    static object ParseSetting(string text)
    {
        if (text.StartsWith("\""))
            return ConvertValue(typeof(string), text);
        return ConvertValue(typeof(int), text);
    }

    /// <summary>
    /// At most one leading quote is removed, plus a trailing quote only when a leading one was
    /// present. For int, "0x1F" gives 31, "&amp;H10" gives 16, "12" gives 12 and "abc" gives null.
    /// A hex value such as "0xFFFFFFFF" parses as -1.
    /// </summary>
    static object ConvertValue(Type type, string text)
    {
        int number;
        if (text.StartsWith("\""))
        {
            text = text.Substring(1);
            // Strip ending Quote
            if (text.EndsWith("\""))
                text = text.Substring(0, text.Length - 1);
        }
        if (type == typeof(string))
            return text;
        if (type == typeof(int))
        {
            if (text.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase) ||
                text.StartsWith("&H", StringComparison.InvariantCultureIgnoreCase))
            {
                if (int.TryParse(text.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out number))
                    return number;
                return null;
            }
            if (int.TryParse(text, out number))
                return number;
            return null;
        }
        // Relies on a conversion from string declared by the UID type. Enum names match without
        // regard to case, and any other target type yields null.
        if (type == typeof(DicomUIDs.UID))
            return (DicomUIDs.UID)text;
        if (type.IsEnum)
            return Enum.Parse(type, text, true);
        return null;
    }
}
