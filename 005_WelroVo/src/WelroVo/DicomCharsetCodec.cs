using System;
using System.Collections.Generic;
using System.Text;
using WelroVo.Enums;

namespace WelroVo
{
	/// <summary>
	/// Utility class for converting between DICOM character sets and <see cref="System.String">strings</see>.
	/// </summary>
	internal class DicomCharsetCodec
	{
		private class EscapeSequence
		{
			internal readonly int CodePage;
			internal readonly bool IsIso2022;
			internal readonly byte[] Bytes;

			internal EscapeSequence(byte[] sequence, bool isMulti, int codePage)
			{
				this.Bytes = sequence;
				this.IsIso2022 = isMulti;
				this.CodePage = codePage;
			}

			internal bool IsUtf8()
			{
				return CodePage == 65001;
			}

			/// <summary>
			/// Entry expects index on an ESC byte. On a match, index ends just past the sequence.
			/// On no match, index is still advanced past the ESC, and null is returned. The first
			/// table entry whose bytes all match wins, and a sequence running past the end of the
			/// array never matches.
			/// </summary>
			internal static EscapeSequence Match(byte[] bytes, ref int index)
			{
				// Skip the escape character itself
				index++;

				foreach (EscapeSequence escape in escapes)
				{
					int i;
					for (i = 0; i < escape.Bytes.Length; i++)
					{
						if (index + i >= bytes.Length || bytes[index + i] != escape.Bytes[i])
							break;
					}

					if (i == escape.Bytes.Length)
					{
						index += escape.Bytes.Length;
						return escape;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Describes a DICOM character set, i.e. the code pages used to map between the Unicode representation in .NET
		/// and the matching DICOM character set.
		/// </summary>
		internal class CharsetInfo
		{
			private static readonly CharsetInfo windows1252;
			private static readonly CharsetInfo ascii;

			internal int DecodeCodePage;
			internal int EncodeCodePage;
			internal string Name;
			internal bool IsIso2022;

			/// <summary>
			/// The third argument is stored as the encode page, and the second as the decode page.
			/// </summary>
			internal CharsetInfo(string setName, int codePage, int decodePage, bool isMulti)
			{
				this.Name = setName;
				this.DecodeCodePage = codePage;
				this.EncodeCodePage = decodePage;
				this.IsIso2022 = isMulti;
			}

			static CharsetInfo()
			{
				windows1252 = new CharsetInfo("", 1252, 1252, false);
				ascii = new CharsetInfo("", 20127, 20127, false);
			}

			/// <summary>
			/// Selects which of four registry switches applies, by direction and whether the text
			/// is interpreted.
			/// </summary>
			internal static CharsetInfo Create(bool write, bool interpreted)
			{
				string regValue;

				if (write)
				{
					if (interpreted)
						regValue = "ForceASCIIInterpretedWrite";
					else
						regValue = "ForceASCIINonInterpretedWrite";
				}
				else
				{
					if (interpreted)
						regValue = "ForceASCIIInterpretedRead";
					else
						regValue = "ForceASCIINonInterpretedRead";
				}

				// A zero or missing registry word gives Windows-1252, and any positive value
				// forces ASCII (20127). The two instances are shared statics.
				if (DicomGlobal.GetRegWord(regValue, 0) <= 0)
				{
					return windows1252;
				}
				else
				{
					return ascii;
				}
			}
		}

		static readonly EscapeSequence[] escapes;
		static readonly CharsetInfo[] sets;
		internal static CharsetInfo NonInterpretedCharset;
		internal static CharsetInfo InterpretedCharset;
		internal static CharsetInfo Iso2022NonInterpretedCharset;
		internal static CharsetInfo Iso2022InterpretedCharset;

		static DicomCharsetCodec()
		{
			#region Escapes
			escapes = new EscapeSequence[]{
								new EscapeSequence(new byte[]{0x28, 0x42}, false, 0),			// ISO_IR 6:		Basic G0 set (ASCII)
								new EscapeSequence(new byte[]{0x2D, 0x41}, true, 28591),		// ISO_IR 100:		Supplement G1 set (Latin 1)
								new EscapeSequence(new byte[]{0x2D, 0x42}, true, 28592),		// ISO_IR 101:		Supplement G1 set (Latin 2)
								new EscapeSequence(new byte[]{0x2D, 0x43}, true, 28593),		// ISO_IR 109:		Supplement G1 set (Latin 3)
								new EscapeSequence(new byte[]{0x2D, 0x44}, true, 28594),		// ISO_IR 110:		Supplement G1 set (Latin 4)
								new EscapeSequence(new byte[]{0x2D, 0x4C}, true, 28595),		// ISO_IR 144:		Supplement G1 set (Latin/Cyrillic)
								new EscapeSequence(new byte[]{0x2D, 0x47}, true, 28596),		// ISO_IR 127:		Supplement G1 set (Latin/Arabic)
								new EscapeSequence(new byte[]{0x2D, 0x46}, true, 28597),		// ISO_IR 126:		Supplement G1 set (Latin/Greek)
								new EscapeSequence(new byte[]{0x2D, 0x48}, true, 28598),		// ISO_IR 138:		Supplement G1 set (Latin/Hebrew)
								new EscapeSequence(new byte[]{0x2D, 0x4D}, true, 28599),		// ISO_IR 148:		Supplement G1 set (Latin 5)
								new EscapeSequence(new byte[]{0x29, 0x49}, true, 50220),		// ISO_IR 13:		Supplement G1 set (Katakana)
								new EscapeSequence(new byte[]{0x28, 0x4A}, false, 50220),		// ISO_IR 14:		Basic G0 set (Japanese Roma-ji)
								new EscapeSequence(new byte[]{0x2D, 0x54}, true, 874),		// ISO_IR 166:		Supplement G1 set (Thai)
								new EscapeSequence(new byte[]{0x24, 0x42}, false, 50221),		// ISO_IR 87:		Basic G0 set (Japanese Kanji)
								new EscapeSequence(new byte[]{0x24, 0x28, 0x44}, false, 50220),	// ISO_IR 159:		Basic G0 set (Japanese Hojo Kanji)
								new EscapeSequence(new byte[]{0x24, 0x29, 0x43}, true, 50225),	// ISO_IR 149:		Supplement G1 set (Korean Hangul/Hanja)
								new EscapeSequence(new byte[]{0x25, 0x47}, false, 65001),		// ISO_IR 192:		UTF-8 Unicode g0
								new EscapeSequence(new byte[]{0x24, 0x41}, true, 936),		// Chinese (code page 936)
								new EscapeSequence(new byte[]{0x24, 0x28, 0x41}, true, 936)};	// Chinese (code page 936)
			#endregion

			#region Sets
			// Names must match normalised LookupCharset input exactly, and the first match wins.
			// Entries with code page 0 use the system default encoding.
			sets = new CharsetInfo[]{new CharsetInfo("", 0, 0, false),								   	// 0 Default
								new CharsetInfo("ISO IR 6", 0, 0, false),							// 1 ASCII
								new CharsetInfo("ISO IR 100", 28591, 28591, false),					// 2 Latin 1
								new CharsetInfo("ISO IR 101", 28592, 28592, false),					// 3 Latin 2
								new CharsetInfo("ISO IR 109", 28593, 28593, false),					// 4 Latin 3
								new CharsetInfo("ISO IR 110", 28594, 28594, false),					// 5 Latin 4
								new CharsetInfo("ISO IR 144", 28595, 28595, false),					// 6 Latin/Cyrillic
								new CharsetInfo("ISO IR 127", 28596, 28596, false),					// 7 Latin/Arabic
								new CharsetInfo("ISO IR 126", 28597, 28597, false),					// 8 Latin/Greek
								new CharsetInfo("ISO IR 138", 28598, 28598, false),					// 9 Latin/Hebrew
								new CharsetInfo("ISO IR 148", 28599, 28599, false),					//10 Latin 5
								new CharsetInfo("ISO IR 13", 932, 932, false),						//11 Japanese Katakana
								new CharsetInfo("ISO IR 166", 874, 874, false),						//12 Thai
								new CharsetInfo("ISO 2022 IR 6", 0, 0, true),						//13 ASCII
								new CharsetInfo("ISO 2022 IR 100", 28591, 28591, true),				//14 Latin 1
								new CharsetInfo("ISO 2022 IR 101", 28592, 28592, true),				//15 Latin 2
								new CharsetInfo("ISO 2022 IR 109", 28593, 28593, true),				//16 Latin 3
								new CharsetInfo("ISO 2022 IR 110", 28594, 28594, true),				//17 Latin 4
								new CharsetInfo("ISO 2022 IR 144", 28595, 28595, true),				//18 Latin/Cyrillic
								new CharsetInfo("ISO 2022 IR 127", 28596, 28596, true),				//19 Latin/Arabic
								new CharsetInfo("ISO 2022 IR 126", 28597, 28597, true),				//20 Latin/Greek
								new CharsetInfo("ISO 2022 IR 138", 28598, 28598, true),				//21 Latin/Hebrew
								new CharsetInfo("ISO 2022 IR 148", 28599, 28599, true),				//22 Latin 5
								new CharsetInfo("ISO 2022 IR 13", 932, 932, true),					//23 Japanese Katakana
								new CharsetInfo("ISO 2022 IR 166", 874, 874, true),					//24 Thai
								new CharsetInfo("ISO 2022 IR 87", 50221, 0, true),					//25 Japanese Kanji
								new CharsetInfo("ISO 2022 IR 159", 50220, 0, true),					//26 Japanese Hojo Kanji
								new CharsetInfo("ISO 2022 IR 149", 0, 50225, true),					//27 Korean Hangul
								new CharsetInfo("ISO IR 192", 65001, 65001, false),					//28 Unicode UTF-8
								new CharsetInfo("GB18030", 54936, 54936, false),					//29 Chinese (GB18030)
								new CharsetInfo("GB2312", 936, 936, false),							//30 Chinese (GB2312)
								new CharsetInfo("BIG5", 950, 950, false)};							//31 Chinese (Big5)
			#endregion

			// This is run again on every registry change, so the four fallback sets track the
			// switches without a restart.
			InitializeCharsets();
			DicomGlobal.RegValuesChangedEvent += InitializeCharsets;
		}

		/// <summary>
		/// Converts a DICOM string to its equivalent byte stream, using the character set of <paramref name="dataSet"/>.
		/// </summary>
		/// <param name="dataSet">The data set whose validation set supplies the Specific Character Set.</param>
		/// <param name="type">The value representation of the element.</param>
		/// <param name="s">The string to convert.</param>
		/// <returns>The equivalent byte array for <paramref name="s"/>.</returns>
		internal static byte[] EncodeText(DicomDataSet dataSet, CVRType type, string s)
		{
			CharsetInfo set = SelectCharset(dataSet.EffectiveValidationSet, type, null, true);

			if (s == null)
				return new byte[0];

			// The Korean set has a decode page of 0 and an encode page of 50225, so only that set
			// takes the shift path below. Every other set encodes with its decode page.
			if (set.EncodeCodePage != 50225)
				return GetCodePageEncoding(set.DecodeCodePage).GetBytes(s);

			// Shift-out / shift-in codes toggle the high bit of the following bytes
			List<byte> outa = new List<byte>();
			// This is 0 outside a shift-out run and 128 inside one. Output starts unshifted.
			byte prefix = 0;
			byte[] inba = GetCodePageEncoding(set.EncodeCodePage).GetBytes(s);
			for (int i = 0; i < inba.Length; i++)
			{
				byte b = inba[i];

				if (b == 14 || b == 15)
				{
					// The byte wraps on overflow, so each shift code flips the prefix between 0
					// and 128. For example, 0x0E 0x30 0x21 0x0F 0x41 becomes 0xB0 0xA1 0x41, and
					// the shift codes themselves are dropped.
					prefix += 128;
					continue;
				}
				else
				{
					outa.Add((byte)(b | prefix));
				}
			}
			return outa.ToArray();
		}

		internal static string DecodeText(DicomDataSet dataSet, CVRType type, byte[] b)
		{
			CharsetInfo cs = SelectCharset(dataSet, type, b, false);

			// The case where we don't use escapes at all
			if (!cs.IsIso2022)
				return GetCodePageEncoding(cs.DecodeCodePage).GetString(b, 0, b.Length);

			// Copy of the data with the extended bit cleared
			byte[] lastAdjusted = b.Clone() as byte[];
			for (int i = 0; i < lastAdjusted.Length; i++)
			{
				lastAdjusted[i] &= (byte)0x7F;
			}

			int index = 0, j = 0;
			// Each pass writes at most one char, and there are no more passes that write than
			// input bytes. Two per byte plus one leaves spare room.
			char[] chars = new char[b.Length * 2 + 1];

			// Pick appropriate encodings for both
			Encoding defaultEncoding = GetCodePageEncoding(cs.DecodeCodePage);
			Encoding decodeEncoding = GetCodePageEncoding(cs.EncodeCodePage);

			// Pick up initialized decoders for both
			Decoder defaultDecoder = defaultEncoding.GetDecoder();
			Decoder decodeDecoder = decodeEncoding.GetDecoder();

			int passes = 0;
			// The pass cap ends the loop even if a decoder keeps consuming no bytes, at three
			// passes per input byte.
			while (index < b.Length && passes < b.Length * 3)
			{
				passes++;
				bool escaped = false;
				int bytesUsed, charsUsed;
				bool completed;

				if (b[index] == 27)
				{
					char[] discard = new char[1];
					int start = index;
					EscapeSequence m = EscapeSequence.Match(b, ref index);
					if (m != null)
					{
						escaped = true;
						if (m.IsIso2022)
						{
							// G1 designation: restart the extended decoder and feed it the escape and a shift-out
							Encoding extendedEncoding = Encoding.GetEncoding(m.CodePage);
							decodeDecoder.Reset();
							decodeDecoder = extendedEncoding.GetDecoder();
							// The designating escape and a synthetic shift-out (0x0E) prime the
							// new decoder, so the bytes that follow are read in its G1 state.
							// Output is limited to a one-char scratch buffer that is thrown away.
							decodeDecoder.Convert(b, start, index - start, discard, 0, 1, false, out bytesUsed, out charsUsed, out completed);
							decodeDecoder.Convert(new byte[] { 14 }, 0, 1, discard, 0, 1, false, out bytesUsed, out charsUsed, out completed);
						}
						else
						{
							// G0 designation: restart the default decoder
							defaultEncoding = Encoding.GetEncoding(m.CodePage);
							defaultDecoder.Reset();
							defaultDecoder = defaultEncoding.GetDecoder();
							// For UTF-8 both decoders must be the same object, so high-bit bytes
							// also go to the UTF-8 decoder instead of a G1 set.
							if (m.IsUtf8())
								decodeDecoder = defaultDecoder;
							else
								defaultDecoder.Convert(b, start, index - start, discard, 0, 1, false, out bytesUsed, out charsUsed, out completed);
						}
					}
				}

				// A recognised escape writes nothing, and the next pass resumes after it. An
				// unrecognised one has already moved past the ESC byte, so the bytes after ESC are
				// decoded as ordinary text.
				if (escaped || index >= b.Length)
					continue;

				// Convert a single character, using the extended decoder where the high bit is set
				Decoder d = (b[index] & 0x80) > 0 ? decodeDecoder : defaultDecoder;
				// If Convert throws, these defaults advance one byte and emit nothing, so the bad
				// byte is skipped.
				bytesUsed = 1;
				charsUsed = 0;
				try
				{
					// Bytes with the high bit cleared are fed only when the two pages differ,
					// which is the Korean case. The 50225 decoder expects 7-bit bytes after its
					// shift-out. The one-character output limit makes each pass produce at most
					// one char.
					d.Convert((cs.DecodeCodePage == cs.EncodeCodePage) ? b : lastAdjusted, index, b.Length - index, chars, j, 1, false, out bytesUsed, out charsUsed, out completed);
				}
				catch
				{
					// Skip the byte that could not be converted
				}

				// Progress counters
				index += bytesUsed;
				j += charsUsed;
			}

			return new string(chars, 0, j);
		}

		internal static CharsetInfo LookupCharset(string setName, CVRType type, byte[] b)
		{
			// Normalises forms such as "ISO_IR 100" or "ISO-IR 100" to the table's "ISO IR 100". A
			// null name throws here.
			setName = setName.Replace("-", " ").Replace("_", " ");

			// With Assume2022Escapes on, any ESC byte in the value turns "ISO IR n" into "ISO 2022
			// IR n". This lets escape handling happen even when the declared set omits 2022. Names
			// not starting with "ISO IR" are never changed.
			if (b != null && DicomGlobal.Assume2022Escapes && setName.StartsWith("ISO IR"))
			{
				for (int index = 0; index < b.Length; index++)
				{
					if (b[index] == 27)
					{
						// Escapes are present, so use the ISO 2022 form of the set
						setName = setName.Replace("ISO", "ISO 2022");
						break;
					}
				}
			}

			foreach (CharsetInfo set in sets)
			{
				if (set.Name == setName)
					return set;
			}
			// Returns null for an unknown name, and the caller decides between failing and falling
			// back.
			return null;
		}

		/// <summary>
		/// Locates a <see cref="CharsetInfo">Character Set</see> as specified in the <paramref name="dataSet"/>'s
		/// Specific Character Set Value.
		/// </summary>
		/// <param name="dataSet">The dataSet containing a Specific Character Set element.</param>
		/// <param name="type">The value representation of the element.</param>
		/// <param name="b"><see cref="System.Byte">Bytes</see> to convert from.</param>
		/// <param name="write">if set to <c>true</c> the character set is used for writing.</param>
		/// <returns>The character set.</returns>
		/// <exception cref="DicomException"></exception>
		internal static CharsetInfo SelectCharset(DicomDataSet dataSet, CVRType type, byte[] b, bool write)
		{
			// Only these text VRs use the declared character set. All others use the
			// registry-chosen plain set, which is the 2022-labelled one when writing.
			switch (type)
			{
				case CVRType.SH:
				case CVRType.LO:
				case CVRType.ST:
				case CVRType.LT:
				case CVRType.PN:
				case CVRType.UT:
					break;
				default:
					return write ? Iso2022NonInterpretedCharset : NonInterpretedCharset;
			}

			//Retrieve the Character Set from the validation data set.
			string setName = dataSet.ValidationDataSet[Keyword.SpecificCharacterSet].GetString(1);
			// An empty first value with further values present means the real set is in the second
			// value.
			if (setName == "" && dataSet.ValidationDataSet[Keyword.SpecificCharacterSet].Count > 1)
			{
				setName = dataSet.ValidationDataSet[Keyword.SpecificCharacterSet].GetString(2);
			}
			// Returns the configured default when no set is declared. If that is also empty, it
			// matches table entry 0.
			if (setName == "")
			{
				setName = DicomGlobal.DefaultCharacterSet;
			}

			CharsetInfo value = LookupCharset(setName, type, b);
			if (value == null)
			{
				// A positive FailOnUnknownCharacterSet registry word turns an unknown set into an
				// exception. Otherwise the interpreted fallback is used.
				if (DicomGlobal.GetRegWord("FailOnUnknownCharacterSet", 0) > 0)
					throw new DicomException(537); // Unknown Character Set encoding

				return write ? Iso2022InterpretedCharset : InterpretedCharset;
			}
			return value;
		}

		internal static Encoding GetCodePageEncoding(int codePage)
		{
			// Encoding throws on characters the page cannot represent. Decoding substitutes a
			// replacement for bad bytes instead of throwing. Code page 0 gives the system default
			// ANSI encoding.
			return Encoding.GetEncoding(codePage, new EncoderExceptionFallback(), new DecoderReplacementFallback());
		}

		internal static void InitializeCharsets()
		{
			NonInterpretedCharset = CharsetInfo.Create(false, false);
			InterpretedCharset = CharsetInfo.Create(false, true);
			Iso2022NonInterpretedCharset = CharsetInfo.Create(true, false);
			Iso2022InterpretedCharset = CharsetInfo.Create(true, true);
		}
	}
}
