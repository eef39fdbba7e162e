/// <summary>
/// Runs once, when the class is first used. It reads an optional config file and then an optional
/// activation file from the executable's directory. Both files are read line by line with the same
/// comment-skipping rules. Config lines set static properties, store values through DicomGlobal, or
/// call DicomGlobal methods. Activation lines run licensing operations. Both parsers turn argument
/// text into typed values through ConvertValue. Any exception escaping loading is swallowed, and
/// Logger.StartedFromConfig stays true only while loading runs.
/// </summary>
internal class LicenseConfigLoader
{
	static LicenseConfigLoader()
	{
		string configFile;
		// Set before any file work and cleared in finally, so it is reset even if a file throws.
		Logger.StartedFromConfig=true;
		try
		{
			configFile=System.IO.Path.Combine(WelroVo.DicomGlobal.ExeDirectory,"WelroVo.Config");
			if(System.IO.File.Exists(configFile))
				LicenseConfigLoader.ProcessConfigFile(configFile);
			// The config file is processed first, so values it stores, such as the
			// LogMachineIDInfo word read below, are in place before activation runs.
			configFile=System.IO.Path.Combine(WelroVo.DicomGlobal.ExeDirectory,"WelroVo.Activation");
			if(System.IO.File.Exists(configFile))
			{
				LicenseConfigLoader.ProcessActivationFile(configFile);
			}
		}
		catch
		{
		}
		finally
		{
			Logger.StartedFromConfig=false;
		}
	}
	private static void ProcessActivationFile(string path)
	{
		System.Text.RegularExpressions.Match match;
		string[] lines;
		int   lineIndex;
		int   fixedCount;
		string   line,operationName;
		string result;
		if(WelroVo.DicomGlobal.GetRegWord("LogMachineIDInfo",0)==1)
			Logger.LogMessage((WelroVo.Internal.Loggable)null,WelroVo.Enums.LogLevel.L_DEBUG,"Reading Activation file "+path);
		// The whole file is read up front, so DELETEACTIVATIONFILE can delete it mid-loop while
		// the remaining lines still run.
		lines=System.IO.File.ReadAllLines(path);
		for (lineIndex=0;lineIndex<lines.Length;lineIndex++)
		{
			line=lines[lineIndex];
			line=line.Trim();
			// Lines starting with #, ; or ' are comments, as are lines starting with "// " with
			// its trailing space; blank lines are skipped too.
			if(line.StartsWith("#"))
				continue;
			if(line.StartsWith(";"))
				continue;
			if(line.StartsWith("'"))
				continue;
			if(line.StartsWith("// "))
				continue;
			if(line=="")
				continue;
			// Group 1 is the operation name. Group 2 captures every argument but the last, and
			// group 3 captures the last. Each argument is a bare token or a double-quoted string,
			// separated by spaces or commas, with optional parentheses. The argument part is
			// optional, so a bare name matches too. Example: ActivateOffLine("a b", c) gives group
			// 2 ["a b"] and group 3 [c].
			match=System.Text.RegularExpressions.Regex.Match(line,@"([^ \(]+)(?: *[ \(] *(?:([^ "",\)]+|""[^""]+"")[ ,]+)*([^ "",\)]+|""[^""]+"")\)?)?");
			if(!match.Success)
				continue;
			try
			{
				fixedCount=match.Groups[2].Captures.Count;
				int lastCount=match.Groups[3].Captures.Count;
				// ConvertValue removes the outer quotes from quoted arguments.
				string[] parameters=new string[fixedCount+lastCount];
				for (int i=0;i<fixedCount;i++)
					parameters[i]=LicenseConfigLoader.ConvertValue(typeof(System.String),match.Groups[2].Captures[i].Value) as string;
				if(lastCount>0)
					parameters[fixedCount]=LicenseConfigLoader.ConvertValue(typeof(System.String),match.Groups[3].Captures[0].Value) as string;
				result="";
				operationName=match.Groups[1].Value;
				// Upper-casing makes operation names case-insensitive.
				string operation=operationName.ToUpper();
				switch(operation)
				{
				case "ACTIVATEONLINE":
					// A wrong argument count logs an error and moves to the next line without
					// logging a result.
					if(fixedCount+lastCount!=3)
					{
						Logger.LogMessage((WelroVo.Internal.Loggable)null,WelroVo.Enums.LogLevel.L_ERROR,"3 parameters needed for online-activation");
						continue;
					}
					WelroVo.DicomLicense.ActivateOnLine(parameters[0],parameters[1],parameters[2], out result);
					break;
				case "ACTIVATEOFFLINE":
					if(fixedCount+lastCount!=2)
					{
						Logger.LogMessage((WelroVo.Internal.Loggable)null,WelroVo.Enums.LogLevel.L_ERROR, "2 parameters needed for offline-activation");
						continue;
					}
					WelroVo.DicomLicense.ActivateOffLine(parameters[0],parameters[1], out result);
					break;
				case "DELETEALLLICENSES":
					WelroVo.DicomLicense.DeleteAllLicenses();
					result="All Licenses Deleted";
					break;
				case "DELETEACTIVATIONFILE":
					// Only the file is removed; the lines already read keep being processed.
					System.IO.File.Delete(path);
					break;
				case "STOPIFVALIDLICENSE":
					// Returns from the whole method, skipping all later lines, when a current
					// license exists whose Expiry is not yet past.
					if(WelroVo.DicomLicense.CurrentLicense!=null&&WelroVo.DicomLicense.CurrentLicense.Expiry>=System.DateTime.Now)
						return;
					break;
				default:
					Logger.LogMessage((WelroVo.Internal.Loggable)null,WelroVo.Enums.LogLevel.L_ERROR, "Unknown licensing operation : "+operationName);
					continue;
				}
				// Reached only after a recognised operation; DELETEACTIVATIONFILE logs an empty
				// result.
				Logger.LogMessage((WelroVo.Internal.Loggable)null,WelroVo.Enums.LogLevel.L_WARN,"Licensing operation result: "+result);
			}		
			catch (System.Exception e) 
			{
				// A failure affects only this line; the loop goes on with the next.
				Logger.LogMessage((WelroVo.Internal.Loggable)null,WelroVo.Enums.LogLevel.L_ERROR,"Failed to perform licensing operation : "+e.Message);
			}
		}
	}
	static void ProcessConfigFile(string path)
	{
		System.Text.RegularExpressions.Match match;
		System.IO.TextReader reader;
		string line,value,name;
		System.Type type;
		int equalsIndex,dotIndex;
		string typeName,propertyName;
		System.Reflection.PropertyInfo property;
		object converted;
		reader=new System.IO.StreamReader(path);
		while((line=reader.ReadLine())!=null)
		{
			line=line.Trim();
			if(line.StartsWith("#"))
				continue;
			if(line.StartsWith(";"))
				continue;
			if(line.StartsWith("'"))
				continue;
			if(line.StartsWith("// "))
				continue;
			if(line=="")
				continue;
			equalsIndex=line.IndexOf('=');
			// A line needs a non-empty name before the '='; a line starting with '=' falls through
			// to the method-call parse.
			if(equalsIndex>0)
			{
				name=line.Substring(0,equalsIndex).Trim();
				value=line.Substring(equalsIndex+1).Trim();
				dotIndex=name.IndexOf('.');
				// Exactly one dot, not at the start, selects the static-property form. For
				// example, A.B=3 gives type A and property B. Names with no dot or several dots go
				// to the DicomGlobal value store instead.
				if(dotIndex>0&&dotIndex==name.LastIndexOf('.'))
				{
					typeName=name.Substring(0,dotIndex);
					propertyName=name.Substring(dotIndex+1);
					// Stripping starts only on a leading quote; a trailing quote on its own is
					// kept.
					if(value.StartsWith("\""))
					{
						value=value.Substring(1);
						if (value.EndsWith("\""))
							value=value.Substring(0,value.Length-1);
					}
					// The lookup ignores case and is limited to the WelroVo namespace in this
					// assembly; an unknown type skips the line quietly.
					type=System.Reflection.Assembly.GetExecutingAssembly().GetType("WelroVo."+typeName,false,true);
					if(type==null)
						continue;
					try
					{
						property=type.GetProperty(propertyName,System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.IgnoreCase|System.Reflection.BindingFlags.Static);
						if(property==null)
							continue;
						// Only string, Int32, Int16, Byte, Boolean and enum properties are set;
						// other types are left unchanged without a message. Parse failures land in
						// the catch below.
						if(property.PropertyType==typeof(System.String))
							property.SetValue(null,value,null);
						else if(property.PropertyType==typeof(System.Int32))
							property.SetValue(null,System.Int32.Parse(value),null);
						else if(property.PropertyType==typeof(System.Int16))
							property.SetValue(null,System.Int16.Parse(value),null);
						else if(property.PropertyType==typeof(System.Byte))
							property.SetValue(null,System.Byte.Parse(value),null);
						else if(property.PropertyType==typeof(System.Boolean))
						{
							// Any other text, such as "no" or a misspelling, sets false.
							if(value.ToUpper()=="YES"||
								value.ToUpper()=="TRUE"||
								value.ToUpper()=="T"||
								value.ToUpper()=="1"||
								value.ToUpper()=="Y")
								property.SetValue(null,true,null);
							else
								property.SetValue(null,false,null);
						}
						else if(property.PropertyType.IsEnum)
						{
							// Enum names match case-insensitively.
							property.SetValue(null,System.Enum.Parse(property.PropertyType,value,true),null);
						}
					}		
					catch (System.Exception se) 
					{
						Logger.LogMessage((WelroVo.Internal.Loggable)null,WelroVo.Enums.LogLevel.L_WARN,"Error setting static property : "+name+" : "+se.Message);
					}
					// Property lines never fall through to the value store, even after a failure.
					continue;
				}
				// Text with a leading quote becomes a string; anything else is tried as an int. If
				// that fails the result is null, and neither branch stores anything.
				converted=LicenseConfigLoader.ConvertValue(value);
				if(converted is int)
					WelroVo.DicomGlobal.SetRegWord(name,(int)converted);
				if(converted is string)
					WelroVo.DicomGlobal.SetRegString(name,(string)converted);
				continue;
			}
			// Unlike the activation pattern, the argument part is required here, so a call needs
			// at least one argument.
			match=System.Text.RegularExpressions.Regex.Match(line,@"([^ \(]+) *[ \(] *(?:([^ "",\)]+|""[^""]+"")[ ,]+)*([^ "",\)]+|""[^""]+"")\)?");
			if(!match.Success)
				continue;
			try
			{
				int fixedCount=match.Groups[2].Captures.Count;
				object[] arguments=new object[match.Groups[2].Captures.Count+match.Groups[3].Captures.Count];
				System.Reflection.MethodInfo[] methods=typeof(WelroVo.DicomGlobal).GetMethods(System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Public);
				System.Reflection.MethodInfo method=null;
				// Candidates match by exact, case-sensitive name and by a parameter count equal to
				// the argument count. If several overloads qualify, the last one found wins.
				foreach(System.Reflection.MethodInfo candidate in methods)
				{
					if(candidate.Name!=match.Groups[1].Value)
						continue;
					if(candidate.GetParameters().Length!=fixedCount+1)
						continue;
					method=candidate;
				}
				if (method!=null)
				{
					System.Reflection.ParameterInfo[] parameters=method.GetParameters();
					for(int i=0;i<fixedCount;i++)
						arguments[i]=LicenseConfigLoader.ConvertValue(parameters[i].ParameterType,match.Groups[2].Captures[i].Value);
					
					arguments[fixedCount]=LicenseConfigLoader.ConvertValue(parameters[fixedCount].ParameterType,match.Groups[3].Captures[0].Value);
					method.Invoke(null,arguments);
				}
			}
			catch
			{
				// A name with no matching method reaches neither branch and is skipped without a
				// log entry.
				Logger.LogMessage((WelroVo.Internal.Loggable)null,WelroVo.Enums.LogLevel.L_WARN,"Failed to call DicomGlobal."+match.Groups[1].Value+" - probably due to incorrect parameters");
			}
		}	
		// The file is reopened and echoed verbatim between markers so the log holds a copy of the
		// settings.
		reader.Close();
		Logger.WriteField("","===Start of Log File Copy===");
		reader=new System.IO.StreamReader(path);
		while((line=reader.ReadLine())!=null)
			Logger.WriteField("",line);
		Logger.WriteField("","===End of Log File Copy===");
		reader.Close();
	}
	private static object ConvertValue(string text)
	{
		// Quoted text becomes a string without its quotes; anything else is parsed as Int32 and
		// may come back null.
		if(text.StartsWith("\""))
			return LicenseConfigLoader.ConvertValue(typeof(System.String),text);
		else
			return LicenseConfigLoader.ConvertValue(typeof(System.Int32),text);
	}
	private static object ConvertValue(System.Type type,string text)
	{
		// Strips one leading quote and, if present, one trailing quote, so "abc becomes abc.
		if(text.StartsWith("\""))
		{
			text=text.Substring(1);
			if(text.EndsWith("\""))
				text=text.Substring(0,text.Length-1);
		}
		if(type==typeof(System.String))
			return text;
		if(type==typeof(System.Int32))
		{
			int number;
			// Both 0x and &H hex prefixes are accepted, ignoring case: 0x1F and &h1f both give 31.
			if(text.StartsWith("0x",System.StringComparison.InvariantCultureIgnoreCase))
			{
				if(int.TryParse(text.Substring(2),System.Globalization.NumberStyles.AllowHexSpecifier,null,out number))
					return number;
			}
			else if(text.StartsWith("&H",System.StringComparison.InvariantCultureIgnoreCase))
			{
				if(int.TryParse(text.Substring(2),System.Globalization.NumberStyles.AllowHexSpecifier,null,out number))
					return number;
			}
			else
			{
				if(int.TryParse(text,out number))
					return number;
			}
			// Unparseable int text returns null rather than throwing.
			return null;
		}
		if(type==typeof(WelroVo.DicomUIDs.UID))
			return (WelroVo.DicomUIDs.UID)text;
		if(type.IsEnum)
			return System.Enum.Parse(type,text,true);
		// Any type not handled above returns null.
		return null;
	}
}
