/*
 * Maps the value-representation code read from Reader to an element type and byte size, and
 * releases pixel data on disposal.
 */
using System;

namespace WelroVo
{
	public partial class DicomAttribute : IDisposable
	{
		/// <summary>
		/// Codes not listed fall to String with size 1; isAttributeTag is cleared first, so only
		/// the first case sets it.
		/// </summary>
		private void ReadValueType(out bool isAttributeTag, out int size, out TypeCode typeCode)
		{
			isAttributeTag = false;
			switch (ValueRepresentation.ToCode(Reader))
			{
			case 16724:
				typeCode = TypeCode.UInt32;
				size = 4;
				isAttributeTag = true;
				break;
			case 17988:
				typeCode = TypeCode.Double;
				size = 8;
				break;
			case 17996:
			case 20294:
				typeCode = TypeCode.Single;
				size = 4;
				break;
			case 20290:
			case 21838:
				typeCode = TypeCode.Byte;
				size = 1;
				break;
			case 20300:
			case 21836:
				typeCode = TypeCode.UInt32;
				size = 4;
				break;
			case 20311:
			case 21843:
			case 23091:
				typeCode = TypeCode.UInt16;
				size = 2;
				break;
			case 21324:
				typeCode = TypeCode.Int32;
				size = 4;
				break;
			case 21331:
			case 23090:
			case 23093:
				typeCode = TypeCode.Int16;
				size = 2;
				break;
			default:
				typeCode = TypeCode.String;
				size = 1;
				break;
			}
		}

		public void Dispose()
		{
			// Clearing pixels afterwards makes a repeated Dispose call do nothing.
			if (pixels != null)
			{
				pixels.Dispose();
				pixels = null;
			}
		}
	}
}
