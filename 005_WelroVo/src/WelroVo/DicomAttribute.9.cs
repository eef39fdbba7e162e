using System;
using System.IO.Compression;
using System.Reflection.Emit;
using System.Linq;
using System.Text;
#if _windows
using SharpDX;
using SharpDX.WIC;
#endif
using WelroVo.Enums;
namespace WelroVo
{
/// <summary>
/// A DICOM data set element
/// </summary>
public partial class DicomAttribute : IDisposable
{
	internal string FormatValue(string numberFormat, string dateFormat, string timeFormat)
	{
		if(IsNull)
		{
			return "{null}";
		}
		if(group==0x7FE0 && Element2==0x0010)
		{
			return "Pixel data";
		}
		if(ValueRepresentation==0x5351)
		{
			if(sequence == null)
			{
				return "Sequence";
			}
			if(sequence is DicomDataSetCollection)
			{
				return string.Format("Sequence of {0} datasets", (sequence as DicomDataSetCollection).Count);
			}
			return "Sequence of datasets";
		}
		if(ValueRepresentation==0x554E)
		{
			var length=ValueBytes.Length;
			var sb = new StringBuilder(string.Format("Unknown data type : {0} bytes : ", length));
			if(length>0)
			{
				var p = Math.Min(length,10);
				sb.Append(" (");
				for(var i=0;i<p;i++)
				{
					sb.Append(ValueBytes[i].ToString("X2"));
					if(i!=length-1)
					{
						sb.Append(", ");
					}
				}
				if(length!=p)
				{
					sb.Append("...");
				}
				sb.Append(")");
			}
			return sb.ToString(); 
		}
		if(IsMultiple)
		{
			var sz = Value as Array;
			if(sz != null)
			{
				var max = sz.Length;
				var sb = new StringBuilder(string.Format("Array of {0} elements", max));
				if(max>0)
				{
					var m = Math.Min(max,5);
					sb.Append(" (");
					for(int i=0;i<m;i++)
					{
						var obj = sz.GetValue(i);
						if(obj==null)
						{
							sb.Append("{null}");
						}
						else if(ValueRepresentation==0x4154)
						{
							sb.Append(FormatTag((uint)obj));
						}
						else
						{
							sb.Append(obj);
						}
						if(i!=max-1)
						{
							sb.Append(", ");
						}
					}
					if(max!=m)
					{
						sb.Append("...");
					}
					sb.Append(")");
				}
				return sb.ToString();
			}
			return Value.ToString();
		}
		if(ValueRepresentation==0x4154)
		{
			return FormatTag((uint)Value);
		}
		if(ValueRepresentation==0x4441)
		{
			return string.Format(dateFormat,Value, String);
		}
		if(ValueRepresentation==0x544D)
		{
			return string.Format(timeFormat,Value, String);
		}
		if(ValueRepresentation==0x5549 && Value!=null && DicomGlobal.uidNames.ContainsKey(Value.ToString()))
		{
			return Value + " (" + DicomGlobal.uidNames[Value.ToString()] + ")";
		}
		if(Value==null)
		{
			return "";
		}
		if(numberFormat!="" && (ValueRepresentation==0x5553 || ValueRepresentation==0x554C || ValueRepresentation==0x4F4C || ValueRepresentation==0x5353 || ValueRepresentation==0x534C))
		{
			return string.Format(numberFormat,Value);
		}
		return Value.ToString();
	}
	internal DicomDataSetCollection ResolveSequence()
	{
		var dds = new DicomDataSetCollection();
		if(sequence is DicomDataSetCollection)
		{
			return sequence as DicomDataSetCollection;
		}
		else if(sequence!=null)
		{
			foreach (DicomDataSet item in sequence)
			{
				dds.Add(item);
			}
			sequence = dds;
			return dds;
		}
		return null;
	}
	private class NullAttribute2 : DicomAttribute
	{
		internal NullAttribute2():base((DicomDataSet)null)
		{
		}
		public override bool Exists
		{
			get
			{
				return false;
			}
		}
	}
	/// <summary>
	/// A delegate routine that the user can specify to override the default data retrieval and handling for images that are too large to fit 
	/// into memory.
	/// </summary>
	/// <returns>
	/// A array of bytes representing the contents of the image which need not be the same size as those specified by the specification.
	/// </returns>
	/// <param name="ds">The <see cref="DicomDataSet"/> containing the element to be retrieved.</param>
	public delegate byte[] DelayedDataRoutine(DicomDataSet ds);
	/// <summary>
	/// Gets a string that reflects the syntax of the DICOM Value Multiplicity attribute of this element based on the 
	/// DICOM Specification. See <a target="_blank" href="http://dicom.nema.org/medical/dicom/current/output/chtml/part05/sect_6.4.html">PS3.5 section 6.4</a> for details.
	/// </summary>
	/// <param name="Keyword">
	/// The <see cref="Keyword"/> for the element to return the VM for.
	/// </param>
	/// <returns>
	/// A strinng representing the VM of the specified element. 
	/// </returns>
	public static string DefinedVM(Keyword Keyword)
	{
		return CDataDict.FindVM(Keyword, null);
	}
	/// <summary>
	/// Gets a string that reflects the syntax of the DICOM Value Representation attribute of this element based on the 
	/// DICOM Specification. See <a target="_blank" href="http://dicom.nema.org/medical/dicom/current/output/chtml/part05/sect_6.2.html">PS3.5 section 6.2</a> for details.
	/// </summary>
	/// <param name="Keyword">
	/// The <see cref="Keyword"/> for the element to return the VR for.
	/// </param>
	/// <returns>
	/// A string representing the VR of the specified element. 
	/// </returns>
	public static string DefinedVR(Keyword Keyword)
	{
		return CDataDict.FindVR(Keyword, null)?.ToString();
	}
}
}
