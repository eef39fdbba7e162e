/*
 * Applies startup settings and licensing commands, once, when this class is first used. They come
 * from two optional text files in the executable's directory. The static constructor reads the
 * config file first. Each of its lines sets a public static property, passes a named int or string
 * to DicomGlobal, or invokes a public static DicomGlobal method. It then runs the activation
 * file's commands line by line. Both parsers skip blank and comment lines, and
 * LogWriter.startedFromConfig stays true while loading runs.
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using System.IO;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

class LicenseConfigLoader // Configuration
{
    /// <summary>
    /// Any exception here is swallowed. Because both files share this try, an exception escaping
    /// ReadConfigFile also skips the activation file.
    /// </summary>
    static LicenseConfigLoader()
    {
        LogWriter.startedFromConfig = true;
        try
        {
            String a_file_name = Path.Combine(DicomGlobal.ExeDirectory, "WelroVo.Config");
            
            if (File.Exists(a_file_name))
            {
                ReadConfigFile(a_file_name);
            }

            a_file_name = Path.Combine(DicomGlobal.ExeDirectory, "WelroVo.Activation");

            if (File.Exists(a_file_name))
            {
                ProcessActivationFile(a_file_name);
            }
        }
        catch
        {
        }
        finally
        {
            // Reset in finally so the flag is cleared even when loading throws.
            LogWriter.startedFromConfig = false;
        }
    }

    /// <summary>
    /// Each line is an operation name, optionally followed by arguments, as Name(a, "b c") or Name
    /// a b. An error on one line is logged and later lines still run.
    /// </summary>
    private static void ProcessActivationFile(string fileName)
    {
        LogWriter.LogStartupValue("Reading Activation file", fileName);
        string[] lines = File.ReadAllLines(fileName);
        for (int i = 0; i < lines.Length; i++)
        {
            string s = lines[i].Trim();
            // Lines starting with #, ;, ' or "// " (with the space) are comments, as are empty
            // lines.
            if (s.StartsWith("#") || s.StartsWith(";") || s.StartsWith("'") || s.StartsWith("// ") || s == "") continue;
            // Group 1 is the name, group 2 captures every argument but the last, and group 3 holds
            // the last. For ActivateOffLine(abc, "x y"), group 2 captures abc and group 3 captures
            // "x y". The argument part is optional, so a bare name matches with no captures.
            Match m = Regex.Match(s, @"([^ \(]+)(?: *[ \(] *(?:([^ "",\)]+|""[^""]+"")[ ,]+)*([^ "",\)]+|""[^""]+"")\)?)?");
            if (!m.Success) continue;
            try
            {
                int args1 = m.Groups[2].Captures.Count;
                int args2 = m.Groups[3].Captures.Count;
                string[] args = new string[args1 + args2];
                for (int j = 0; j < args1; ++j)
                {
                    // With a string target, ConvertValue only strips surrounding quotes, so "x y"
                    // becomes x y.
                    args[j] = ConvertValue(typeof(string), m.Groups[2].Captures[j].Value) as string;
                }
                if (args2 > 0)
                {
                    // Group 3 sits outside the repeated part, so it holds at most one capture.
                    args[args1] = ConvertValue(typeof(string), m.Groups[3].Captures[0].Value) as string;
                }
                string result = "";
                string operation = m.Groups[1].Value;
                // Upper-casing makes operation names case-insensitive.
                string op = operation.ToUpper();
                if (op == "ACTIVATEONLINE")
                {
                    // A wrong count is only logged and the call still runs. With too few
                    // arguments, indexing args throws and the catch below logs the failure.
                    if (args1 + args2 != 3)
                    {
                        LogWriter.LogMessage(null, LogLevel.L_ERROR, "3 parameters needed for online-activation");
                    }
                    DicomLicense.ActivateOnLine(args[0], args[1], args[2], out result);
                }
                else if (op == "ACTIVATEOFFLINE")
                {
                    if (args1 + args2 != 2)
                    {
                        LogWriter.LogMessage(null, LogLevel.L_ERROR, "2 parameters needed for offline-activation");
                    }
                    DicomLicense.ActivateOffLine(args[0], args[1], out result);
                }
                else if (op == "DELETEALLLICENSES")
                {
                    DicomLicense.DeleteAllLicenses();
                    result = "All Licenses Deleted";
                }
                else if (op == "DELETEACTIVATIONFILE")
                {
                    // Deleting the file does not stop the loop, since every line was already read
                    // into memory.
                    File.Delete(fileName);
                }
                else if (op == "STOPIFVALIDLICENSE")
                {
                    // Returns when a current license exists whose Expiry has not passed, skipping
                    // every later line.
                    if (DicomLicense.CurrentLicense != null && DicomLicense.CurrentLicense.Expiry >= DateTime.Now) return;
                }
                else
                {
                    LogWriter.LogMessage(null, LogLevel.L_ERROR, "Unknown licensing operation : " + operation);
                    // Unknown operations skip the result message.
                    continue;
                }
                // DELETEACTIVATIONFILE, and a STOPIFVALIDLICENSE that does not stop, reach here
                // with result still empty.
                LogWriter.LogMessage(null, LogLevel.L_WARN, "Licensing operation result: " + result);
            }
            catch (Exception x)
            {
                LogWriter.LogMessage(null, LogLevel.L_ERROR, "Failed to perform licensing operation : " + x.Message);
            }
        }
    }

    /// <summary>
    /// Handles three line forms. Type.Property = value sets a public static property, and any other
    /// Name = value stores an int or string through DicomGlobal. A line with no = after its first
    /// character is a call to a DicomGlobal method. Afterwards the raw file is copied into the log
    /// between markers.
    /// </summary>
    private static void ReadConfigFile(string fileName)
    {
        string ln;
        int e;
        string n1;
        string n2;
        int paren;
        int lastparen;
        Type t;
        object value;
        Match m;

        TextReader r = new StreamReader(fileName);
        while ((ln = r.ReadLine()) != null)
        {
            ln = ln.Trim();
            if (ln.StartsWith("#") || ln.StartsWith(";") || ln.StartsWith("'") || ln.StartsWith("// ") || ln == "") continue;
            e = ln.IndexOf('=');
            // Requiring e > 0 sends both lines starting with = and lines without = to the
            // method-call branch.
            if (e > 0)
            {
                n1 = ln.Substring(0, e).Trim();
                n2 = ln.Substring(e + 1).Trim();
                paren = n1.IndexOf('.');
                lastparen = n1.LastIndexOf('.');
                // Only names with exactly one dot, not at the start, are property assignments.
                // A.B.C or .B go to the DicomGlobal value branch.
                if (paren > 0 && paren == lastparen)
                {
                    string typeName = n1.Substring(0, paren);
                    string propertyName = n1.Substring(paren + 1);
                    if (n2.StartsWith("\""))
                    {
                        n2 = n2.Substring(1);
                        if (n2.EndsWith("\"")) n2 = n2.Substring(0, n2.Length - 1);
                    }
                    // The type is looked up case-insensitively, in the WelroVo namespace of
                    // this assembly only. Unknown types are ignored without logging.
                    t = System.Reflection.Assembly.GetExecutingAssembly().GetType("WelroVo." + typeName, false, true);
                    // An unknown type skips the line silently.
                    if (t == null) continue;
                    try
                    {
                        // A missing property, or a property type not handled below, is ignored
                        // without logging.
                        PropertyInfo p = t.GetProperty(propertyName, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase);
                        if (p != null)
                        {
                            if (p.PropertyType == typeof(short)) { p.SetValue(null, short.Parse(n2), null); continue; }
                            // Any value other than yes, true, y, t or 1 (in any case) sets false,
                            // so "X.Flag = no" or a typo both give false.
                            if (p.PropertyType == typeof(bool)) { p.SetValue(null, n2.ToUpper() == "YES" || n2.ToUpper() == "TRUE" || n2.ToUpper() == "Y" || n2.ToUpper() == "T" || n2.ToUpper() == "1", null); continue; }
                            if (p.PropertyType == typeof(byte)) { p.SetValue(null, byte.Parse(n2), null); continue; }
                            // Enum names are parsed ignoring case; an unknown name throws and is
                            // logged below.
                            if (p.PropertyType.IsEnum) { p.SetValue(null, Enum.Parse(p.PropertyType, n2, true), null); continue; }
                            if (p.PropertyType == typeof(String)) { p.SetValue(null, n2, null); continue; }
                            if (p.PropertyType == typeof(int)) { p.SetValue(null, Int32.Parse(n2), null); continue; }
                        }
                    }
                    catch (Exception x)
                    {
                        // Parse failures such as a non-numeric int value land here and skip only
                        // this line.
                        LogWriter.LogMessage(null, LogLevel.L_WARN, "Error setting static property : " + n1 + " : " + x.Message);
                    }
                }
                else
                {
                    // A quoted value becomes a string; anything else is parsed as a decimal or hex
                    // int. "N = 0x1F" calls SetRegWord("N", 31). An unparsable unquoted value
                    // yields null, so neither call below is made.
                    value = ParseValue(n2);
                    if (value is int)
                    {
                        DicomGlobal.SetRegWord(n1, (int)value);
                    }
                    if (value is string)
                    {
                        DicomGlobal.SetRegString(n1, (string)value);
                    }
                }
            }
            else
            {
                // Same pattern as the activation parser, except the argument list is required, so
                // a bare name does not match and is skipped.
                m = Regex.Match(ln, @"([^ \(]+) *[ \(] *(?:([^ "",\)]+|""[^""]+"")[ ,]+)*([^ "",\)]+|""[^""]+"")\)?");
                if (!m.Success) continue;
                try
                {
                    int count = m.Groups[2].Captures.Count;
                    Object[] args = new Object[m.Groups[2].Captures.Count + m.Groups[3].Captures.Count];
                    // Only public static DicomGlobal methods are reachable, and the name must
                    // match exactly, case included.
                    MethodInfo[] ms = typeof(DicomGlobal).GetMethods(BindingFlags.Static | BindingFlags.Public);
                    MethodInfo me = null;
                    foreach (MethodInfo m1 in ms)
                    {
                        // The parameter count must equal the argument count. If several overloads
                        // fit, the last one GetMethods returns is used.
                        if (m1.Name == m.Groups[1].Value && m1.GetParameters().Length == count + 1)
                        {
                            me = m1;
                        }
                    }
                    if (me != null)
                    {
                        ParameterInfo[] ps = me.GetParameters();
                        for (int i = 0; i < count; ++i)
                        {
                            // Each argument converts to its parameter's type; a type ConvertValue
                            // does not handle becomes null.
                            args[i] = ConvertValue(ps[i].ParameterType, m.Groups[2].Captures[i].Value);
                        }
                        args[count] = ConvertValue(ps[count].ParameterType, m.Groups[3].Captures[0].Value);
                        me.Invoke(null, args);
                    }
                }
                catch
                {
                    LogWriter.LogMessage(null, LogLevel.L_WARN, "Failed to call DicomGlobal." + m.Groups[1].Value + " - probably due to incorrect parameters");
                }
            }
        }
        r.Close();
        // The file is reopened and written to the log verbatim, comment lines included.
        LogWriter.WriteField("", "===Start of Log File Copy===");
        r = new StreamReader(fileName);
        while ((ln = r.ReadLine()) != null)
        {
            LogWriter.WriteField("", ln);
        }
        LogWriter.WriteField("", "===End of Log File Copy===");
        r.Close();
    }

    private static object ParseValue(string a)
    {
        if (a.StartsWith("\""))
        {
            return ConvertValue(typeof(string), a);
        }
        return ConvertValue(typeof(int), a);
    }

    /// <summary>
    /// Strips optional surrounding quotes, then converts to string, int, UID or an enum; other
    /// target types give null. For int, a 0x or &amp;H prefix (any case) means hex, so "&amp;H10"
    /// gives 16. A failed int parse returns null rather than throwing.
    /// </summary>
    private static object ConvertValue(System.Type t, string a)
    {
        int i;
        if (a.StartsWith("\""))
        {
            a = a.Substring(1);
            if (a.EndsWith("\""))
            {
                a = a.Substring(0, a.Length - 1);
            }
        }
        if (t == typeof(string))
        {
            return a;
        }
        if (t == typeof(int))
        {
            if (a.StartsWith("0x", System.StringComparison.InvariantCultureIgnoreCase) || a.StartsWith("&H", System.StringComparison.InvariantCultureIgnoreCase))
            {
                if (int.TryParse(a.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out i))
                {
                    return i;
                }
                return null;
            }
            if (int.TryParse(a, out i))
            {
                return i;
            }
            return null;
        }
        if (t == typeof(WelroVo.DicomUIDs.UID))
        {
            // Uses UID's explicit conversion from string.
            return (WelroVo.DicomUIDs.UID)a;
        }
        if (t.IsEnum)
        {
            return Enum.Parse(t, a, true);
        }
        return null;
    }
}
