/*
 * Converts between .NET strings and the bytes of DICOM text values. The character set comes from
 * the data set's SpecificCharacterSet, a global default, or configured fallbacks. SelectCharset
 * maps the value's VR and that term to a CharacterSetInfo through LookupCharset. EncodeText and
 * DecodeText then use the chosen code pages. DecodeText walks ISO 2022 escape sequences itself,
 * switching decoders as they appear. Fallback sets are cached in static fields that
 * RefreshSettings rebuilds whenever the global registry values change.
 */
using System;
using System.Collections.Generic;
using System.Text;
using WelroVo;
using WelroVo.Enums;

internal class DicomCharacterSets {
	private const ushort ShortStringVR = 21320;

	private const ushort LongStringVR = 19535;

	private const ushort ShortTextVR = 21332;

	private const ushort LongTextVR = 19540;

	private const ushort PersonNameVR = 20558;

	private const ushort UnlimitedTextVR = 21844;

	/// <summary>
	/// Matched in array order by EscapeSequence.Find, first match winning. Each entry holds the
	/// bytes after the escape byte, whether it switches the extension (high-bit) decoder rather
	/// than the base one, and its code page.
	/// </summary>
	private static readonly EscapeSequence[] EscapeSequences = new EscapeSequence[]{ new EscapeSequence(new byte[]{40, 66}, false, 0), new EscapeSequence(new byte[]{45, 65}, true, 28591), new EscapeSequence(new byte[]{45, 66}, true, 28592), new EscapeSequence(new byte[]{45, 67}, true, 28593), new EscapeSequence(new byte[]{45, 68}, true, 28594), new EscapeSequence(new byte[]{45, 76}, true, 28595), new EscapeSequence(new byte[]{45, 71}, true, 28596), new EscapeSequence(new byte[]{45, 70}, true, 28597), new EscapeSequence(new byte[]{45, 72}, true, 28598), new EscapeSequence(new byte[]{45, 77}, true, 28599), new EscapeSequence(new byte[]{41, 73}, true, 50220), new EscapeSequence(new byte[]{40, 74}, false, 50220), new EscapeSequence(new byte[]{45, 84}, true, 874), new EscapeSequence(new byte[]{36, 66}, false, 50221), new EscapeSequence(new byte[]{36, 40, 68}, false, 50220), new EscapeSequence(new byte[]{36, 41, 67}, true, 50225), new EscapeSequence(new byte[]{37, 71}, false, 65001), new EscapeSequence(new byte[]{36, 65}, true, 936), new EscapeSequence(new byte[]{36, 40, 65}, true, 936) };
	/// <summary>
	/// Matched by exact DefinedTerm after LookupCharset turns '-' and '_' into spaces. The entry
	/// with an empty term matches an empty name.
	/// </summary>
	private static readonly CharacterSetInfo[] CharacterSets = new CharacterSetInfo[]{ new CharacterSetInfo("", 0, 0, false), new CharacterSetInfo("ISO IR 6", 0, 0, false), new CharacterSetInfo("ISO IR 100", 28591, 28591, false), new CharacterSetInfo("ISO IR 101", 28592, 28592, false), new CharacterSetInfo("ISO IR 109", 28593, 28593, false), new CharacterSetInfo("ISO IR 110", 28594, 28594, false), new CharacterSetInfo("ISO IR 144", 28595, 28595, false), new CharacterSetInfo("ISO IR 127", 28596, 28596, false), new CharacterSetInfo("ISO IR 126", 28597, 28597, false), new CharacterSetInfo("ISO IR 138", 28598, 28598, false), new CharacterSetInfo("ISO IR 148", 28599, 28599, false), new CharacterSetInfo("ISO IR 13", 932, 932, false), new CharacterSetInfo("ISO IR 166", 874, 874, false), new CharacterSetInfo("ISO 2022 IR 6", 0, 0, true), new CharacterSetInfo("ISO 2022 IR 100", 28591, 28591, true), new CharacterSetInfo("ISO 2022 IR 101", 28592, 28592, true), new CharacterSetInfo("ISO 2022 IR 109", 28593, 28593, true), new CharacterSetInfo("ISO 2022 IR 110", 28594, 28594, true), new CharacterSetInfo("ISO 2022 IR 144", 28595, 28595, true), new CharacterSetInfo("ISO 2022 IR 127", 28596, 28596, true), new CharacterSetInfo("ISO 2022 IR 126", 28597, 28597, true), new CharacterSetInfo("ISO 2022 IR 138", 28598, 28598, true), new CharacterSetInfo("ISO 2022 IR 148", 28599, 28599, true), new CharacterSetInfo("ISO 2022 IR 13", 932, 932, true), new CharacterSetInfo("ISO 2022 IR 166", 874, 874, true), new CharacterSetInfo("ISO 2022 IR 87", 50221, 0, true), new CharacterSetInfo("ISO 2022 IR 159", 50220, 0, true), new CharacterSetInfo("ISO 2022 IR 149", 0, 50225, true), new CharacterSetInfo("ISO IR 192", 65001, 65001, false), new CharacterSetInfo("GB18030", 54936, 54936, false), new CharacterSetInfo("GB2312", 936, 936, false), new CharacterSetInfo("BIG5", 950, 950, false) };

	/// <summary>
	/// Fills the fallback fields before first use and refills them on every registry change.
	/// </summary>
	static DicomCharacterSets() {
		RefreshSettings();
		DicomGlobal.RegValuesChangedEvent += RefreshSettings;
	}

	/// <summary>
	/// SelectCharset runs before the null check, so a null text can still throw for an unknown
	/// character set. Data is null here, so escape detection never renames the set when writing.
	/// </summary>
	internal static byte[] EncodeText(DicomDataSet dataSet, CVRType vr, string text) {
		CharacterSetInfo charset = SelectCharset(dataSet.EffectiveValidationSet, vr, null, true);
		if (text == null) {
			return new byte[0];
		}
		if (charset.AltCodePage != 50225) {
			return GetEncoding(charset.CodePage).GetBytes(text);
		}
		byte[] encoded = GetEncoding(charset.AltCodePage).GetBytes(text);
		List<byte> list = new List<byte>();
		byte shift = 0;
		for (int i = 0; i < encoded.Length; i++) {
			byte value = encoded[i];
			if (value == 14 || value == 15) {
				shift += 128;
			} else {
				list.Add((byte)(value | shift));
			}
		}
		return list.ToArray();
	}

	/// <summary>
	/// Decodes one character per loop pass. Bytes with the high bit set go to the extension decoder
	/// and the rest to the base decoder. An escape byte swaps one of the two decoders.
	/// </summary>
	internal static string DecodeText(DicomDataSet dataSet, CVRType vr, byte[] data) {
		CharacterSetInfo charset = SelectCharset(dataSet, vr, data, false);
		if (!charset.IsIso2022) {
			return GetEncoding(charset.CodePage).GetString(data, 0, data.Length);
		}
		// A high-bit-stripped copy is decoded instead of the raw bytes unless both code pages are
		// equal.
		byte[] masked = data.Clone() as byte[];
		for (int i = 0; i < masked.Length; i++) {
			masked[i] &= 0x7F;
		}
		int position = 0;
		int charCount = 0;
		// Sized at two characters per byte plus one, so per-character output cannot overrun for
		// these encodings.
		char[] chars = new char[data.Length * 2 + 1];
		Encoding encoding = GetEncoding(charset.CodePage);
		Encoding extensionEncoding = GetEncoding(charset.AltCodePage);
		System.Text.Decoder decoder = encoding.GetDecoder();
		System.Text.Decoder extensionDecoder = extensionEncoding.GetDecoder();
		int bytesUsed;
		int charsUsed;
		bool completed;
		// The pass cap of three times the input length stops the loop even if a decoder consumes
		// no bytes.
		for (int iteration = 0; position < data.Length && iteration < data.Length * 3; iteration++) {
			bool escaped = false;
			if (data[position] == 27) {
				char[] buffer = new char[1];
				int start = position;
				// Find moves position past the escape byte even when nothing matches. An unmatched
				// escape is therefore skipped, and the following byte is decoded normally.
				EscapeSequence sequence = EscapeSequence.Find(data, ref position);
				if (sequence != null) {
					escaped = true;
					if (sequence.IsCodeExtension) {
						Encoding switched = Encoding.GetEncoding(sequence.CodePage);
						extensionDecoder.Reset();
						extensionDecoder = switched.GetDecoder();
						// Feeds the escape bytes, then byte 14, to the new extension decoder,
						// priming it before the bytes it must decode.
						extensionDecoder.Convert(data, start, position - start, buffer, 0, 1, false, out bytesUsed, out charsUsed, out completed);
						extensionDecoder.Convert(new byte[]{
							14
						}, 0, 1, buffer, 0, 1, false, out bytesUsed, out charsUsed, out completed);
					} else {
						encoding = Encoding.GetEncoding(sequence.CodePage);
						decoder.Reset();
						decoder = encoding.GetDecoder();
						// For a UTF-8 switch, both decoder slots share one decoder, so high-bit
						// bytes are also read as UTF-8.
						if (sequence.IsUtf8()) {
							extensionDecoder = decoder;
						} else {
							decoder.Convert(data, start, position - start, buffer, 0, 1, false, out bytesUsed, out charsUsed, out completed);
						}
					}
				}
			}
			if (escaped || position >= data.Length) {
				continue;
			}
			System.Text.Decoder current = (data[position] & 0x80) > 0 ? extensionDecoder : decoder;
			// Preset so that a throwing Convert still advances one byte and adds no characters.
			bytesUsed = 1;
			charsUsed = 0;
			try {
				current.Convert(charset.CodePage == charset.AltCodePage ? data : masked, position, data.Length - position, chars, charCount, 1, false, out bytesUsed, out charsUsed, out completed);
			} catch {
			}
			position += bytesUsed;
			charCount += charsUsed;
		}
		return new string(chars, 0, charCount);
	}

	/// <summary>
	/// For example, "ISO_IR 100" becomes "ISO IR 100". If Assume2022Escapes is set and the data
	/// contains byte 27, it becomes "ISO 2022 IR 100". Returns null for unknown terms.
	/// </summary>
	internal static CharacterSetInfo LookupCharset(string name, CVRType vr, byte[] data) {
		name = name.Replace("-", " ").Replace("_", " ");
		if (data != null && DicomGlobal.Assume2022Escapes && name.StartsWith("ISO IR")) {
			for (int i = 0; i < data.Length; i++) {
				if (data[i] == 27) {
					name = name.Replace("ISO", "ISO 2022");
					break;
				}
			}
		}
		CharacterSetInfo[] array = CharacterSets;
		for (int i = 0; i < array.Length; i++) {
			CharacterSetInfo charset = array[i];
			if (charset.DefinedTerm == name) {
				return charset;
			}
		}
		return null;
	}

	/// <summary>
	/// Each fallback reflects one of the four ForceASCII settings read by CharacterSetInfo.Select.
	/// </summary>
	internal static void RefreshSettings() {
		LegacyCharset = CharacterSetInfo.Select(false, false);
		LegacyCharsetWrite = CharacterSetInfo.Select(false, true);
		Iso2022Charset = CharacterSetInfo.Select(true, false);
		Iso2022CharsetWrite = CharacterSetInfo.Select(true, true);
	}

	/// <summary>
	/// Encoding throws on characters the code page cannot represent, while decoding substitutes
	/// replacement characters.
	/// </summary>
	internal static Encoding GetEncoding(int codePage) {
		return Encoding.GetEncoding(codePage, EncoderFallback.ExceptionFallback, DecoderFallback.ReplacementFallback);
	}

	/// <summary>
	/// The four fields below are assigned only by RefreshSettings.
	/// </summary>
	internal static CharacterSetInfo LegacyCharset;

	internal static CharacterSetInfo LegacyCharsetWrite;

	internal static CharacterSetInfo Iso2022Charset;

	internal static CharacterSetInfo Iso2022CharsetWrite;

	/// <summary>
	/// Only the six VR constants consult SpecificCharacterSet. Every other VR gets a cached
	/// fallback chosen by the write flag. When the first k result is empty and more values exist,
	/// the second one is used, then DicomGlobal.DefaultCharacterSet.
	/// </summary>
	internal static CharacterSetInfo SelectCharset(DicomDataSet dataSet, CVRType vr, byte[] data, bool write) {
		if (vr == ShortStringVR || vr == LongStringVR || vr == ShortTextVR || vr == LongTextVR || vr == PersonNameVR || vr == UnlimitedTextVR) {
			string text = dataSet.ValidationDataSet[Keyword.SpecificCharacterSet].k(1);
			if (text == "" && dataSet.ValidationDataSet[Keyword.SpecificCharacterSet].Count > 1) {
				text = dataSet.ValidationDataSet[Keyword.SpecificCharacterSet].k(2);
			}
			if (text == "") {
				text = DicomGlobal.DefaultCharacterSet;
			}
			CharacterSetInfo charset = LookupCharset(text, vr, data);
			// Unknown terms throw only when the FailOnUnknownCharacterSet setting is positive.
			// Otherwise a cached fallback is returned.
			if (charset == null && DicomGlobal.GetRegWord("FailOnUnknownCharacterSet", 0) > 0) {
				throw new DicomException(537);
			}
			if (charset != null) {
				return charset;
			}
			if (write) {
				return Iso2022CharsetWrite;
			}
			return LegacyCharsetWrite;
		}
		if (write) {
			return Iso2022Charset;
		}
		return LegacyCharset;
	}

	private class EscapeSequence {
		internal readonly int CodePage;

		internal readonly bool IsCodeExtension;

		internal readonly byte[] Sequence;

		internal EscapeSequence(byte[] sequence, bool isCodeExtension, int codePage) {
			Sequence = sequence;
			IsCodeExtension = isCodeExtension;
			CodePage = codePage;
		}

		internal bool IsUtf8() {
			return CodePage == 65001;
		}

		/// <summary>
		/// On entry, position is at the escape byte. On a match it ends just past the sequence;
		/// otherwise it ends one past the escape byte. Sequences running past the end of data never
		/// match.
		/// </summary>
		internal static EscapeSequence Find(byte[] data, ref int position) {
			position = position + 1;
			EscapeSequence[] array = EscapeSequences;
			foreach (EscapeSequence sequence in array) {
				bool flag = true;
				int num = 0;
				while (num < sequence.Sequence.Length) {
					if (position + num >= data.Length || data[position + num] != sequence.Sequence[num]) {
						flag = false;
						break;
					}
					num++;
				}
				if (flag) {
					position += sequence.Sequence.Length;
					return sequence;
				}
			}
			return null;
		}
	}

	/// <summary>
	/// CodePage drives non-ISO 2022 decoding and the base decoder. AltCodePage drives the extension
	/// decoder and selects the shifted path in EncodeText.
	/// </summary>
	internal class CharacterSetInfo {
		internal int CodePage;

		internal int AltCodePage;

		internal string DefinedTerm;

		internal bool IsIso2022;

		private static readonly CharacterSetInfo DefaultCharset = new CharacterSetInfo("", 1252, 1252, false);

		private static readonly CharacterSetInfo AsciiCharset = new CharacterSetInfo("", 20127, 20127, false);

		internal CharacterSetInfo(string definedTerm, int codePage, int altCodePage, bool isIso2022) {
			DefinedTerm = definedTerm;
			CodePage = codePage;
			AltCodePage = altCodePage;
			IsIso2022 = isIso2022;
		}

		/// <summary>
		/// Reads the ForceASCII setting named by the two flags, defaulting to 0. A positive value
		/// yields AsciiCharset; otherwise the method yields DefaultCharset.
		/// </summary>
		internal static CharacterSetInfo Select(bool write, bool interpreted) {
			string text = write ? (interpreted ? "ForceASCIIInterpretedWrite" : "ForceASCIINonInterpretedWrite") : (interpreted ? "ForceASCIIInterpretedRead" : "ForceASCIINonInterpretedRead");
			if (DicomGlobal.GetRegWord(text, 0) <= 0) {
				return DefaultCharset;
			}
			return AsciiCharset;
		}
	}
}
