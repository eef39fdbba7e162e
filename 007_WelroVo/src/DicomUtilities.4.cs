using System;



using TransferSyntaxes = WelroVo.DicomUIDs.TransferSyntaxes;

/// <summary>
///  A wrapper class of series of static utility methods aiming to provide image manipulation and processing utilities .
/// </summary>
internal static partial class DicomUtilities
{

	/// <summary>
	/// Obtains the well-known TS of the given deflated TS
	/// </summary>
	/// <exception cref="System.ArgumentException">If the given TS is not a deflated TS</exception>
	/// <param name="deflatedTS">The deflated TS</param>
	/// <returns>The corresponding TS</returns>
	public static string GetNonDeflatedSyntax(string deflatedTS)
	{
		// Anything other than the two deflated syntaxes throws, including null. Call
		// IsDeflatedSyntax first to avoid the exception.
		if (deflatedTS == TransferSyntaxes.DeflatedExplicitVRLittleEndian)
			return TransferSyntaxes.ExplicitVRLittleEndian;
		else
			if (deflatedTS == TransferSyntaxes.JPIPReferencedDeflate)
				return TransferSyntaxes.JPIPReferenced;
			else
				throw new ArgumentException("not a deflated TS");
	}

	/// <summary>
	/// Returns whether a TS is a well-known deflated TS
	/// </summary>
	/// <param name="ts">The TS to test</param>
	/// <returns>true if deflated, false otherwise</returns>
	public static bool IsDeflatedSyntax(string ts)
	{
		bool deflated = (ts == TransferSyntaxes.DeflatedExplicitVRLittleEndian ||
				ts == TransferSyntaxes.JPIPReferencedDeflate);
		if (deflated)
			de.a();
		return deflated;
	}



	/// <summary>
	/// Returns whether a TS is not ImplicitVRLittleEndian.
	/// </summary>
	public static bool IsNotImplicitVRLittleEndian(string ts)
	{
		// A null string is not equal to the constant, so null counts as not implicit little
		// endian.
		return ts != TransferSyntaxes.ImplicitVRLittleEndian;
	}


	/// <summary>
	/// Returns whether a TS is ExplicitVRBigEndian
	/// </summary>
	public static bool IsExplicitVRBigEndian(string ts)
	{
		return ts == TransferSyntaxes.ExplicitVRBigEndian;
	}


	/// <summary>
	/// Returns whether the sencond TS is "compatible" with the first, i.e. whether
	/// source items could safely decode with the second TS.
	/// </summary>
	public static bool AreCompatibleSyntaxes(string myTS, string otherTS)
	{
		if (myTS == otherTS)
			return true;

		// Any two syntaxes that both pass the IsNonStandardSyntax test are treated as
		// interchangeable. The pair checks below cover only the remaining cases.
		if (!IsNonStandardSyntax(myTS) && !IsNonStandardSyntax(otherTS))
			return true;

		if (myTS == TransferSyntaxes.JPEGBaseline && otherTS == TransferSyntaxes.JPEGExtended)
			return true;

		if (myTS == TransferSyntaxes.JPEGLosslessFirstOrder && otherTS == TransferSyntaxes.JPEGLossless)
			return true;

		// Both JPIP directions are listed, so referenced and deflated JPIP are compatible either
		// way round.
		if (myTS == TransferSyntaxes.JPIPReferenced && otherTS == TransferSyntaxes.JPIPReferencedDeflate)
			return true;

		if (myTS == TransferSyntaxes.JPIPReferencedDeflate && otherTS == TransferSyntaxes.JPIPReferenced)
			return true;

		// This holds in one direction only: MPEG4 source data is not accepted for MPEG4_BD.
		if (myTS == TransferSyntaxes.MPEG4_BD)
			return otherTS == TransferSyntaxes.MPEG4;

		return false;
	}


	public static bool IsJpegBaselineOrExtended(string ts)
	{
		return ts == TransferSyntaxes.JPEGBaseline ||
			   ts == TransferSyntaxes.JPEGExtended;
	}


	public static bool IsJpegLossyBaselineOrExtended(string ts)
	{
		return ts == TransferSyntaxes.JPEGBaseline ||
			   ts == TransferSyntaxes.JPEGExtended;
	}


	public static bool IsJpeg2000Family(string ts)
	{
		return ts == TransferSyntaxes.JPEG2000Lossless ||
			   ts == TransferSyntaxes.JPEG2000Lossy;
	}


	public static bool IsLossyCompressedSyntax(string ts)
	{
		return IsJpegBaselineOrExtended(ts) ||
			   IsJpegLossyBaselineOrExtended(ts) ||
			   ts == TransferSyntaxes.JPEG2000Lossy;
	}


	
	public static byte ToGrayByte(System.Drawing.Color c)
	{
		return ComputeLuminance(c.R, c.G, c.B);


	}

	/// <summary>
	/// Converts a color in a 16 bits per component grayscale value (using a weighted mean prop to 35% Red, 50% Green, 15% Blue).
	/// </summary>
	/// <param name="c">The color to convert.</param>
	/// <returns>The grayscale value.</returns>
	public static ushort ToGrayUShort(System.Drawing.Color c)
	{
		return ComputeLuminance((ushort)c.R, (ushort)c.G, (ushort)c.B);


	}

	#region RGB to Gray

	public static uint ToGrayUInt(System.Drawing.Color c)
	{
		return ComputeLuminance((uint)c.R, (uint)c.G, (uint)c.B);


	}


	public static byte ComputeLuminance(byte r, byte g, byte b)
	{
		// The byte operands are promoted to int, so the weighted sum cannot overflow. The weights
		// add up to 100, so the result never exceeds 255. Example: (200, 100, 50) gives (7000 +
		// 5000 + 750) / 100 = 127, with the fraction truncated.
		return (byte)((r * 35 + g * 50 + b * 15) / 100);
	}


	public static ushort ComputeLuminance(ushort r, ushort g, ushort b)
	{
		return (ushort)((r * 35 + g * 50 + b * 15) / 100);
	}

	public static uint ComputeLuminance(uint r, uint g, uint b)
	{
		// Integer division truncates toward zero. The inputs come from 8-bit colour channels, so
		// the result stays within 0 to 255.
		return  (r * 35u + g * 50u + b * 15u) / 100u;
	}


	#endregion


	public static void FindMaskedRange(ushort[] data, out int minPixelVal, out int maxPixelVal, bool hasPadding, 
		ushort paddingValue, ushort mask, bool isSigned)
	{
		// The start values are the extremes of 16-bit data, so the first pixel read replaces both.
		// If every pixel is skipped or equals padding, the caller gets 65535 as minimum and 0 as
		// maximum.
		minPixelVal = (int)0xFFFF;
		maxPixelVal = 0;


		int tmpVal;
		// For signed data, half the mask is the highest positive value. For a 12-bit mask (4095)
		// that is 2047; higher masked values have the sign bit set.
		ushort uiMax = (ushort)(mask / 2);

		if (!isSigned)
			uiMax = 32767;


		if (hasPadding)
		{
			for (int i = 0; i < data.Length; i++)
			{
				tmpVal = (ushort)(data[i] & mask);

				// The masked value is compared with paddingValue as given, so paddingValue must
				// already be expressed within the mask.
				if (tmpVal == paddingValue)
					continue;

				if (isSigned && tmpVal > uiMax)
					tmpVal = tmpVal - mask - 1;

				if (tmpVal < minPixelVal)
					minPixelVal = tmpVal;

				if (tmpVal > maxPixelVal)
					maxPixelVal = tmpVal;
			}
		}
		else
		{
			for (int i = 0; i < data.Length; i++)
			{
				tmpVal = (ushort)(data[i] & mask);

				if (isSigned && tmpVal > uiMax)
					tmpVal = tmpVal - mask - 1;

				if (tmpVal < minPixelVal)
					minPixelVal = tmpVal;

				if (tmpVal > maxPixelVal)
					maxPixelVal = tmpVal;
			}
		}
	}
}
