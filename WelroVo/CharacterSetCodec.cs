/*
 * Converts text between strings and bytes for a data set, choosing code pages from its Specific
 * Character Set value and the value representation. ResolveCharacterSet picks a CharacterSetInfo
 * by VR, then by name through FindCharacterSet, falling back to Select. GetBytes2 encodes with
 * that set's single code page. Decode reads in one pass, or for multi-byte sets walks the bytes
 * and switches decoders on escape sequences. The escape and named-set tables are built once in the
 * static constructor and read by MatchEscape and FindCharacterSet.
 */
using System;
using System.Text;
using WelroVo;
using WelroVo.Enums;

internal class CharacterSetCodec
{
	/// <summary>
	/// One entry of the escape table: the bytes that follow the escape byte, whether the switch
	/// applies to the decoder for high-bit bytes (IsExtended) or to the primary one, and the code
	/// page to switch to.
	/// </summary>
	private class EscapeSequence
	{
		internal byte[] EscapeBytes;

		internal bool IsExtended;

		internal int CodePage;

		internal EscapeSequence(byte[] escapeBytes, bool isExtended, int codePage)
		{
			this.EscapeBytes = escapeBytes;
			this.IsExtended = isExtended;
			this.CodePage = codePage;
		}

		internal bool IsUtf8()
		{
			return this.CodePage == 65001;
		}

		/// <summary>
		/// Expects position on an escape byte and steps past it, then tests each entry in table
		/// order against the following bytes, stopping at the end of data; the first full match
		/// wins. On a match position ends just after the sequence; with no match it stays one past
		/// the escape byte, so Decode drops that byte and carries on.
		/// </summary>
		internal static EscapeSequence MatchEscape(byte[] data, ref int position)
		{
			position = position + 1;
			EscapeSequence[] candidates = CharacterSetCodec.escapeSequences;
			for (int index = 0; index < candidates.Length; index++)
			{
				EscapeSequence candidate = candidates[index];
				int matched = 0;
				while (matched < candidate.EscapeBytes.Length)
				{
					if (position + matched >= data.Length || data[position + matched] != candidate.EscapeBytes[matched])
					{
						break;
					}
					matched++;
				}
				if (matched >= candidate.EscapeBytes.Length)
				{
					position = position + candidate.EscapeBytes.Length;
					return candidate;
				}
			}
			return null;
		}
	}

	internal class CharacterSetInfo
	{
		internal CharacterSetInfo(string name, int codePage, int extensionCodePage, bool isMultiByte)
		{
			this.Name = name;
			this.CodePage = codePage;
			this.ExtensionCodePage = extensionCodePage;
			this.IsMultiByte = isMultiByte;
		}

		/// <summary>
		/// The registry word for the direction (read or write) and kind (interpreted or not)
		/// decides the fallback: above zero forces code page 20127, otherwise code page 1252 is
		/// used.
		/// </summary>
		internal static CharacterSetInfo Select(bool forWrite, bool interpreted)
		{
			string key;
			if (forWrite)
			{
				key = interpreted ? "ForceASCIIInterpretedWrite" : "ForceASCIINonInterpretedWrite";
			}
			else
			{
				key = interpreted ? "ForceASCIIInterpretedRead" : "ForceASCIINonInterpretedRead";
			}
			if (DicomGlobal.GetRegWord(key, 0) <= 0)
			{
				return CharacterSetInfo.defaultCharacterSet;
			}
			return CharacterSetInfo.asciiCharacterSet;
		}

		internal string Name;

		internal int CodePage;

		/// <summary>
		/// Decode uses this for bytes with the high bit set in multi-byte sets.
		/// </summary>
		internal int ExtensionCodePage;

		/// <summary>
		/// Only sets with this true go through Decode's escape-aware loop.
		/// </summary>
		internal bool IsMultiByte;

		private static readonly CharacterSetInfo defaultCharacterSet = new CharacterSetInfo("", 1252, 1252, false);

		private static readonly CharacterSetInfo asciiCharacterSet = new CharacterSetInfo("", 20127, 20127, false);
	}

	private static readonly EscapeSequence[] escapeSequences;

	private static CharacterSetInfo[] characterSets;

	/// <summary>
	/// Encodes with the resolved CodePage alone, without escape sequences, so a multi-byte set is
	/// written in its primary code page. The exception fallback makes an unencodable character
	/// throw instead of being replaced.
	/// </summary>
	internal static byte[] GetBytes2(DicomDataSet dataSet, ValueRepresentation vr, string value)
	{
		CharacterSetInfo info = ResolveCharacterSet(dataSet.EffectiveValidationSet, vr, null, true);
		if (value == null)
		{
			return new byte[0];
		}
		return GetEncoding(info.CodePage).GetBytes(value);
	}

	/// <summary>
	/// Single-byte sets decode in one call. Multi-byte sets are decoded one character per step, so
	/// a decoder can be swapped between characters when an escape sequence appears.
	/// </summary>
	internal static string Decode(DicomDataSet dataSet, ValueRepresentation vr, byte[] data)
	{
		CharacterSetInfo info = ResolveCharacterSet(dataSet, vr, data, false);
		if (!info.IsMultiByte)
		{
			return GetEncoding(info.CodePage).GetString(data, 0, data.Length);
		}

		// Copy with the high bit of every byte cleared, fed to the extension decoder when its code
		// page differs from the primary one; for example 176 arrives as 48.
		byte[] masked = data.Clone() as byte[];
		for (int i = 0; i < masked.Length; i++)
		{
			masked[i] &= 127;
		}

		int position = 0;
		int length = 0;
		char[] chars = new char[data.Length * 2 + 1];
		Encoding primary = GetEncoding(info.CodePage);
		Encoding extension = GetEncoding(info.ExtensionCodePage);
		Decoder primaryDecoder = primary.GetDecoder();
		Decoder extensionDecoder = extension.GetDecoder();
		int iterations = 0;
		int bytesUsed;
		int charsUsed;
		bool completed;

		// The iteration cap stops the loop even when steps consume no bytes; any input left after
		// 3 × length steps is dropped from the result.
		while (position < data.Length && iterations < data.Length * 3)
		{
			iterations++;
			bool escaped = false;
			if (data[position] == 27)
			{
				char[] discard = new char[1];
				int escapeStart = position;
				EscapeSequence escape = EscapeSequence.MatchEscape(data, ref position);
				if (escape != null)
				{
					escaped = true;
					if (escape.IsExtended)
					{
						// The new extension decoder replaces the old one for all later high-bit
						// bytes until another extended escape appears.
						Encoding switched = Encoding.GetEncoding(escape.CodePage);
						extensionDecoder.Reset();
						extensionDecoder = switched.GetDecoder();
						// The escape bytes and then a single byte 14 are run through the new
						// decoder into a throwaway one-char buffer, so any state they set carries
						// into the following text while their output is discarded.
						extensionDecoder.Convert(data, escapeStart, position - escapeStart, discard, 0, 1, false, out bytesUsed, out charsUsed, out completed);
						extensionDecoder.Convert(new byte[] { 14 }, 0, 1, discard, 0, 1, false, out bytesUsed, out charsUsed, out completed);
					}
					else
					{
						primary = Encoding.GetEncoding(escape.CodePage);
						primaryDecoder.Reset();
						primaryDecoder = primary.GetDecoder();
						if (escape.IsUtf8())
						{
							// After a UTF-8 switch both decoders are the same object, so high-bit
							// bytes are decoded as UTF-8 as well.
							extensionDecoder = primaryDecoder;
						}
						else
						{
							primaryDecoder.Convert(data, escapeStart, position - escapeStart, discard, 0, 1, false, out bytesUsed, out charsUsed, out completed);
						}
					}
				}
			}

			// A matched escape has already moved position past itself, so the loop restarts to
			// check for another escape or the end of data.
			if (escaped || position >= data.Length)
			{
				continue;
			}

			Decoder decoder = (data[position] & 128) > 0 ? extensionDecoder : primaryDecoder;
			// Preset so that when Convert throws before setting them, the byte is skipped and no
			// character is emitted.
			bytesUsed = 1;
			charsUsed = 0;
			try
			{
				// Although all remaining bytes are offered, the one-char limit makes each call
				// stop after a single character.
				decoder.Convert(info.CodePage == info.ExtensionCodePage ? data : masked, position, data.Length - position, chars, length, 1, false, out bytesUsed, out charsUsed, out completed);
			}
			catch
			{
			}
			position += bytesUsed;
			length += charsUsed;
		}
		return new string(chars, 0, length);
	}

	/// <summary>
	/// The name is matched only after normalising, and only exact matches in characterSets count;
	/// null is returned when nothing matches.
	/// </summary>
	internal static CharacterSetInfo FindCharacterSet(string name, ValueRepresentation vr, byte[] data)
	{
		// For example "ISO_IR 100" becomes "ISO IR 100".
		name = name.Replace("-", " ").Replace("_", " ");
		// When the global flag is set and the value bytes contain an escape byte (27), a plain
		// name is turned into its "ISO 2022" form, so the escape-aware entry is chosen.
		if (data != null && name.StartsWith("ISO IR") && DicomGlobal.Assume2022Escapes)
		{
			bool hasEscape = false;
			byte[] bytes = data;
			for (int i = 0; i < bytes.Length; i++)
			{
				byte value = bytes[i];
				hasEscape |= value == 27;
			}
			if (hasEscape)
			{
				name = name.Replace("ISO", "ISO 2022");
			}
		}

		CharacterSetInfo[] entries = characterSets;
		for (int i = 0; i < entries.Length; i++)
		{
			CharacterSetInfo entry = entries[i];
			if (entry.Name == name)
			{
				return entry;
			}
		}
		return null;
	}

	/// <summary>
	/// Only the six text VRs named below use the data set's character set; all other VRs get the
	/// non-interpreted fallback from Select.
	/// </summary>
	internal static CharacterSetInfo ResolveCharacterSet(DicomDataSet dataSet, ValueRepresentation vr, byte[] data, bool forWrite)
	{
		// SH, LO, ST, LT, PN, UT
		if (vr != 0x5348 && vr != 0x4C4F && vr != 0x5354 && vr != 0x4C54 && vr != 0x504E && vr != 0x5554)
		{
			return CharacterSetInfo.Select(forWrite, false);
		}

		string name = dataSet.ValidationDataSet[Keyword.SpecificCharacterSet].GetValueAt(1);
		// Value 1 being empty in a multi-valued element means the name is taken from value 2; if
		// both are empty the global default applies.
		if (name == "" && dataSet.ValidationDataSet[Keyword.SpecificCharacterSet].Count > 1)
		{
			name = dataSet.ValidationDataSet[Keyword.SpecificCharacterSet].GetValueAt(2);
		}
		if (name == "")
		{
			name = DicomGlobal.DefaultCharacterSet;
		}

		CharacterSetInfo info = FindCharacterSet(name, vr, data);
		// An unknown name throws only when the registry word is above zero; otherwise the
		// interpreted fallback from Select is returned.
		if (info == null && DicomGlobal.GetRegWord("FailOnUnknownCharacterSet", 0) > 0)
		{
			throw new DicomException(537);
		}
		if (info == null)
		{
			return CharacterSetInfo.Select(forWrite, true);
		}
		return info;
	}

	internal static Encoding GetEncoding(int codePage)
	{
		// Invalid bytes decode to replacement characters instead of throwing.
		return Encoding.GetEncoding(codePage, EncoderFallback.ExceptionFallback, DecoderFallback.ReplacementFallback);
	}

	static CharacterSetCodec()
	{
		escapeSequences = new EscapeSequence[]
		{
			new EscapeSequence(new byte[] { 40, 66 }, false, 0),
			new EscapeSequence(new byte[] { 45, 65 }, true, 28591),
			new EscapeSequence(new byte[] { 45, 66 }, true, 28592),
			new EscapeSequence(new byte[] { 45, 67 }, true, 28593),
			new EscapeSequence(new byte[] { 45, 68 }, true, 28594),
			new EscapeSequence(new byte[] { 45, 76 }, true, 28595),
			new EscapeSequence(new byte[] { 45, 71 }, true, 28596),
			new EscapeSequence(new byte[] { 45, 70 }, true, 28597),
			new EscapeSequence(new byte[] { 45, 72 }, true, 28598),
			new EscapeSequence(new byte[] { 45, 77 }, true, 28599),
			new EscapeSequence(new byte[] { 41, 73 }, true, 50220),
			new EscapeSequence(new byte[] { 40, 74 }, false, 50220),
			new EscapeSequence(new byte[] { 45, 84 }, true, 874),
			new EscapeSequence(new byte[] { 36, 66 }, false, 50221),
			new EscapeSequence(new byte[] { 36, 40, 68 }, false, 50220),
			new EscapeSequence(new byte[] { 36, 41, 67 }, true, 50225),
			new EscapeSequence(new byte[] { 37, 71 }, false, 65001),
			new EscapeSequence(new byte[] { 36, 65 }, true, 936),
			new EscapeSequence(new byte[] { 36, 40, 65 }, true, 936)
		};
		// Names use spaces because FindCharacterSet compares them after turning hyphens and
		// underscores into spaces.
		characterSets = new CharacterSetInfo[]
		{
			new CharacterSetInfo("", 0, 0, false),
			new CharacterSetInfo("ISO IR 6", 0, 0, false),
			new CharacterSetInfo("ISO IR 100", 28591, 28591, false),
			new CharacterSetInfo("ISO IR 101", 28592, 28592, false),
			new CharacterSetInfo("ISO IR 109", 28593, 28593, false),
			new CharacterSetInfo("ISO IR 110", 28594, 28594, false),
			new CharacterSetInfo("ISO IR 144", 28595, 28595, false),
			new CharacterSetInfo("ISO IR 127", 28596, 28596, false),
			new CharacterSetInfo("ISO IR 126", 28597, 28597, false),
			new CharacterSetInfo("ISO IR 138", 28598, 28598, false),
			new CharacterSetInfo("ISO IR 148", 28599, 28599, false),
			new CharacterSetInfo("ISO IR 13", 932, 932, false),
			new CharacterSetInfo("ISO IR 166", 874, 874, false),
			new CharacterSetInfo("ISO 2022 IR 6", 0, 0, true),
			new CharacterSetInfo("ISO 2022 IR 100", 28591, 28591, true),
			new CharacterSetInfo("ISO 2022 IR 101", 28592, 28592, true),
			new CharacterSetInfo("ISO 2022 IR 109", 28593, 28593, true),
			new CharacterSetInfo("ISO 2022 IR 110", 28594, 28594, true),
			new CharacterSetInfo("ISO 2022 IR 144", 28595, 28595, true),
			new CharacterSetInfo("ISO 2022 IR 127", 28596, 28596, true),
			new CharacterSetInfo("ISO 2022 IR 126", 28597, 28597, true),
			new CharacterSetInfo("ISO 2022 IR 138", 28598, 28598, true),
			new CharacterSetInfo("ISO 2022 IR 148", 28599, 28599, true),
			new CharacterSetInfo("ISO 2022 IR 13", 932, 932, true),
			new CharacterSetInfo("ISO 2022 IR 166", 874, 874, true),
			new CharacterSetInfo("ISO 2022 IR 87", 50221, 0, true),
			new CharacterSetInfo("ISO 2022 IR 159", 50220, 0, true),
			new CharacterSetInfo("ISO 2022 IR 149", 0, 50225, true),
			new CharacterSetInfo("ISO IR 192", 65001, 65001, false),
			new CharacterSetInfo("GB18030", 54936, 54936, false),
			new CharacterSetInfo("GB2312", 936, 936, false),
			new CharacterSetInfo("BIG5", 950, 950, false)
		};
	}
}
