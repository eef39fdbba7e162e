/*
 * Converts DICOM text values between strings and bytes, picking an encoding from the data set's
 * SpecificCharacterSet entry and the value representation. GetCharacterSet resolves the set
 * through FindCharacterSet or through four fallback sets that InitializeCharSets builds from
 * registry flags and rebuilds whenever DicomGlobal raises RegValuesChangedEvent. EncodeText
 * encodes with that set's code page, folding shift bytes into the high bit for extension code page
 * 50225. DecodeText either decodes in one call or walks the bytes, switching G0 and G1 decoders at
 * escape sequences. The static tables are filled once in the static constructor and are only read
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;
using WelroVo;
using WelroVo.Enums;

internal class DicomCharacterSets
{
    /// <summary>
    /// Escape sequences recognised after a byte 27, tried in array order by MatchAt; the flag says
    /// whether the sequence switches the G1 decoder (true) or the G0 decoder (false).
    /// </summary>
    private static readonly EscapeSequence[] escapeSequences;
    /// <summary>
    /// Known character sets matched by exact name in FindCharacterSet; each entry holds the name,
    /// the code page, the extension code page and whether escape processing is needed when
    /// decoding.
    /// </summary>
    private static readonly CharacterSet2[] characterSets;
    /// <summary>
    /// The four fallback sets are rebuilt together by InitializeCharSets, so a registry change
    /// affects reads and writes at once.
    /// </summary>
    internal static CharacterSet2 PlainCharSet;
    internal static CharacterSet2 PlainInterpretedCharSet;
    internal static CharacterSet2 EscapedCharSet;
    internal static CharacterSet2 EscapedInterpretedCharSet;

    static DicomCharacterSets()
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
        characterSets = new CharacterSet2[]
        {
            new CharacterSet2("", 0, 0, false),
            new CharacterSet2("ISO IR 6", 0, 0, false),
            new CharacterSet2("ISO IR 100", 28591, 28591, false),
            new CharacterSet2("ISO IR 101", 28592, 28592, false),
            new CharacterSet2("ISO IR 109", 28593, 28593, false),
            new CharacterSet2("ISO IR 110", 28594, 28594, false),
            new CharacterSet2("ISO IR 144", 28595, 28595, false),
            new CharacterSet2("ISO IR 127", 28596, 28596, false),
            new CharacterSet2("ISO IR 126", 28597, 28597, false),
            new CharacterSet2("ISO IR 138", 28598, 28598, false),
            new CharacterSet2("ISO IR 148", 28599, 28599, false),
            new CharacterSet2("ISO IR 13", 932, 932, false),
            new CharacterSet2("ISO IR 166", 874, 874, false),
            new CharacterSet2("ISO 2022 IR 6", 0, 0, true),
            new CharacterSet2("ISO 2022 IR 100", 28591, 28591, true),
            new CharacterSet2("ISO 2022 IR 101", 28592, 28592, true),
            new CharacterSet2("ISO 2022 IR 109", 28593, 28593, true),
            new CharacterSet2("ISO 2022 IR 110", 28594, 28594, true),
            new CharacterSet2("ISO 2022 IR 144", 28595, 28595, true),
            new CharacterSet2("ISO 2022 IR 127", 28596, 28596, true),
            new CharacterSet2("ISO 2022 IR 126", 28597, 28597, true),
            new CharacterSet2("ISO 2022 IR 138", 28598, 28598, true),
            new CharacterSet2("ISO 2022 IR 148", 28599, 28599, true),
            new CharacterSet2("ISO 2022 IR 13", 932, 932, true),
            new CharacterSet2("ISO 2022 IR 166", 874, 874, true),
            new CharacterSet2("ISO 2022 IR 87", 50221, 0, true),
            new CharacterSet2("ISO 2022 IR 159", 50220, 0, true),
            new CharacterSet2("ISO 2022 IR 149", 0, 50225, true),
            new CharacterSet2("ISO IR 192", 65001, 65001, false),
            new CharacterSet2("GB18030", 54936, 54936, false),
            new CharacterSet2("GB2312", 936, 936, false),
            new CharacterSet2("BIG5", 950, 950, false)
        };
        // Calling Select here runs CharacterSet2's static constructor first, so its default and
        // ASCII sets exist before they are handed out.
        InitializeCharSets();
        DicomGlobal.RegValuesChangedEvent += InitializeCharSets;
    }

    /// <summary>
    /// Writes use forWriting true, so a value with a non-text VR, or one whose set name is not
    /// known, gets an escaped fallback rather than a plain one.
    /// </summary>
    internal static byte[] EncodeText(DicomDataSet dataSet, CVRType vr, string text)
    {
        CharacterSet2 charSet = GetCharacterSet(dataSet.EffectiveValidationSet, vr, null, true);
        // A null string encodes to an empty array; the character set is still resolved first, so
        // an unknown set can still throw.
        if (text == null)
            return new byte[0];
        // Only extension code page 50225 (the "ISO 2022 IR 149" entry) needs shift folding; every
        // other set is encoded with its main code page.
        if (charSet.ExtCodePage != 50225)
            return EncodingForCodePage(charSet.CodePage).GetBytes(text);

        byte[] encoded = EncodingForCodePage(charSet.ExtCodePage).GetBytes(text);
        List<byte> result = new List<byte>();
        // The byte shift wraps on overflow, so each 14 or 15 toggles it between 0 and 128; for
        // encoded bytes x, 14, a, b, 15, c the result is x, a|128, b|128, c.
        byte shift = 0;
        for (int i = 0; i < encoded.Length; i++)
        {
            byte value = encoded[i];
            if (value == 14 || value == 15)
            {
                shift += 128;
                continue;
            }
            result.Add((byte)(value | shift));
        }
        return result.ToArray();
    }

    /// <summary>
    /// Reads use forWriting false, so non-text VRs and unknown set names fall back to the plain
    /// sets.
    /// </summary>
    internal static string DecodeText(DicomDataSet dataSet, CVRType vr, byte[] data)
    {
        CharacterSet2 charSet = GetCharacterSet(dataSet, vr, data, false);
        if (!charSet.UsesEscapes)
            return EncodingForCodePage(charSet.CodePage).GetString(data, 0, data.Length);

        // Copy with the high bit cleared, used when the two code pages differ so that G1 bytes
        // reach their decoder in 7-bit form.
        byte[] masked = data.Clone() as byte[];
        for (int i = 0; i < masked.Length; i++)
            masked[i] &= 127;

        int position = 0;
        int outputLength = 0;
        // Every decoder call asks for at most one character, so twice the input length plus one
        // leaves room for all output.
        char[] chars = new char[data.Length * 2 + 1];
        Encoding g0Encoding = EncodingForCodePage(charSet.CodePage);
        Encoding g1Encoding = EncodingForCodePage(charSet.ExtCodePage);
        Decoder g0Decoder = g0Encoding.GetDecoder();
        Decoder g1Decoder = g1Encoding.GetDecoder();
        int bytesUsed;
        int charsUsed;
        bool completed;

        // Capping the loop at three times the input length stops it spinning if a decoder step
        // consumes no bytes.
        for (int iteration = 0; position < data.Length && iteration < data.Length * 3; iteration++)
        {
            bool escaped = false;
            if (data[position] == 27)
            {
                char[] scratch = new char[1];
                int escapeStart = position;
                // MatchAt always moves past the 27 byte; when nothing matches, that byte is
                // dropped and decoding resumes at the next one.
                EscapeSequence escape = EscapeSequence.MatchAt(data, ref position);
                if (escape != null)
                {
                    escaped = true;
                    // Feeding the escape bytes and then a byte 14 to the new G1 decoder primes any
                    // stateful decoder for that set; the single-character scratch output is thrown
                    // away.
                    if (escape.UsesEscapes)
                    {
                        Encoding encoding = Encoding.GetEncoding(escape.CodePage);
                        g1Decoder.Reset();
                        g1Decoder = encoding.GetDecoder();
                        g1Decoder.Convert(data, escapeStart, position - escapeStart, scratch, 0, 1, false, out bytesUsed, out charsUsed, out completed);
                        g1Decoder.Convert(new byte[] { 14 }, 0, 1, scratch, 0, 1, false, out bytesUsed, out charsUsed, out completed);
                    }
                    else
                    {
                        g0Encoding = Encoding.GetEncoding(escape.CodePage);
                        g0Decoder.Reset();
                        g0Decoder = g0Encoding.GetDecoder();
                        // For the UTF-8 sequence both references point at one decoder, so bytes
                        // with the high bit set also go through UTF-8 decoding.
                        if (escape.IsUtf8())
                            g1Decoder = g0Decoder;
                        else
                            g0Decoder.Convert(data, escapeStart, position - escapeStart, scratch, 0, 1, false, out bytesUsed, out charsUsed, out completed);
                    }
                }
            }
            if (escaped || position >= data.Length)
                continue;

            // The high bit of the current byte picks the decoder: set means G1, clear means G0.
            Decoder decoder = (data[position] & 128) > 0 ? g1Decoder : g0Decoder;
            // Preset so that, if Convert throws before setting them, the loop moves on one byte
            // and adds no character.
            bytesUsed = 1;
            charsUsed = 0;
            try
            {
                // When both code pages are equal the raw bytes are decoded; otherwise the masked
                // copy is used, still indexed at the same position.
                decoder.Convert(charSet.CodePage == charSet.ExtCodePage ? data : masked, position, data.Length - position, chars, outputLength, 1, false, out bytesUsed, out charsUsed, out completed);
            }
            catch
            {
            }
            position += bytesUsed;
            outputLength += charsUsed;
        }
        return new string(chars, 0, outputLength);
    }

    /// <summary>
    /// Returns null when no table entry matches the normalised name exactly, comparison being
    /// case-sensitive.
    /// </summary>
    internal static CharacterSet2 FindCharacterSet(string name, CVRType vr, byte[] data)
    {
        // For example, "ISO_IR 100" and "ISO-IR 100" both become "ISO IR 100".
        name = name.Replace("-", " ").Replace("_", " ");
        // With Assume2022Escapes set, a name like "ISO IR 100" becomes "ISO 2022 IR 100" if the
        // data holds any byte 27, sending decoding down the escape path.
        if (data != null && DicomGlobal.Assume2022Escapes && name.StartsWith("ISO IR"))
        {
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == 27)
                {
                    name = name.Replace("ISO", "ISO 2022");
                    break;
                }
            }
        }
        CharacterSet2[] candidates = characterSets;
        for (int i = 0; i < candidates.Length; i++)
        {
            CharacterSet2 candidate = candidates[i];
            if (candidate.Name == name)
                return candidate;
        }
        return null;
    }

    internal static void InitializeCharSets()
    {
        PlainCharSet = CharacterSet2.Select(false, false);
        PlainInterpretedCharSet = CharacterSet2.Select(false, true);
        EscapedCharSet = CharacterSet2.Select(true, false);
        EscapedInterpretedCharSet = CharacterSet2.Select(true, true);
    }

    /// <summary>
    /// Resolution order: non-text VRs go straight to a fallback; otherwise j(1) on the
    /// SpecificCharacterSet entry, then j(2), then DicomGlobal.DefaultCharacterSet, then a table
    /// lookup.
    /// </summary>
    internal static CharacterSet2 GetCharacterSet(DicomDataSet dataSet, CVRType vr, byte[] data, bool forWriting)
    {
        if (vr != CVRType.SH && vr != CVRType.LO && vr != CVRType.ST && vr != CVRType.LT && vr != CVRType.PN && vr != CVRType.UT)
            return forWriting ? EscapedCharSet : PlainCharSet;

        // An empty result from j(1) is only replaced by j(2) when the entry's Count exceeds one.
        string name = dataSet.ValidationDataSet[Keyword.SpecificCharacterSet].j(1);
        if (name == "" && dataSet.ValidationDataSet[Keyword.SpecificCharacterSet].Count > 1)
            name = dataSet.ValidationDataSet[Keyword.SpecificCharacterSet].j(2);
        if (name == "")
            name = DicomGlobal.DefaultCharacterSet;

        CharacterSet2 charSet = FindCharacterSet(name, vr, data);
        // A nonzero FailOnUnknownCharacterSet registry word turns an unknown name into
        // DicomException 537 instead of an interpreted fallback.
        if (charSet == null && DicomGlobal.GetRegWord("FailOnUnknownCharacterSet", 0) > 0)
            throw new DicomException(537);
        if (charSet == null)
            return forWriting ? EscapedInterpretedCharSet : PlainInterpretedCharSet;
        return charSet;
    }

    internal static Encoding EncodingForCodePage(int codePage)
    {
        // Encoding throws on characters the code page cannot represent, while decoding substitutes
        // replacement characters for bytes it cannot map.
        return Encoding.GetEncoding(codePage, EncoderFallback.ExceptionFallback, DecoderFallback.ReplacementFallback);
    }

    private class EscapeSequence
    {
        internal readonly int CodePage;
        internal readonly bool UsesEscapes;
        internal readonly byte[] EscapeBytes;

        internal EscapeSequence(byte[] escapeBytes, bool usesEscapes, int codePage)
        {
            this.EscapeBytes = escapeBytes;
            this.UsesEscapes = usesEscapes;
            CodePage = codePage;
        }

        internal bool IsUtf8()
        {
            return CodePage == 65001;
        }

        /// <summary>
        /// On entry position must index the 27 byte; on a match it ends just past the sequence, and
        /// on a miss it ends one past the 27 byte.
        /// </summary>
        internal static EscapeSequence MatchAt(byte[] data, ref int position)
        {
            position = position + 1;
            EscapeSequence[] candidates = escapeSequences;
            for (int index = 0; index < candidates.Length; index++)
            {
                EscapeSequence candidate = candidates[index];
                int i = 0;
                while (i < candidate.EscapeBytes.Length)
                {
                    // A sequence cut short by the end of the data stops the comparison, so it
                    // counts as a miss.
                    if (position + i >= data.Length || data[position + i] != candidate.EscapeBytes[i])
                        break;
                    i++;
                }
                if (i >= candidate.EscapeBytes.Length)
                {
                    position = position + candidate.EscapeBytes.Length;
                    return candidate;
                }
            }
            return null;
        }
    }

    internal class CharacterSet2
    {
        private static readonly CharacterSet2 defaultCharSet;
        private static readonly CharacterSet2 asciiCharSet;
        /// <summary>
        /// CodePage drives the G0 decoder and the plain encoding path; ExtCodePage drives the G1
        /// decoder and the shifted encoding path.
        /// </summary>
        internal int CodePage;
        internal int ExtCodePage;
        internal string Name;
        internal bool UsesEscapes;

        internal CharacterSet2(string name, int codePage, int extCodePage, bool usesEscapes)
        {
            this.Name = name;
            this.CodePage = codePage;
            this.ExtCodePage = extCodePage;
            this.UsesEscapes = usesEscapes;
        }

        /// <summary>
        /// The registry key comes from both flags; for example, forWriting true and interpreted
        /// false reads "ForceASCIINonInterpretedWrite", and a value above zero returns the ASCII
        /// set.
        /// </summary>
        internal static CharacterSet2 Select(bool forWriting, bool interpreted)
        {
            string key;
            if (forWriting)
                key = interpreted ? "ForceASCIIInterpretedWrite" : "ForceASCIINonInterpretedWrite";
            else
                key = interpreted ? "ForceASCIIInterpretedRead" : "ForceASCIINonInterpretedRead";
            if (DicomGlobal.GetRegWord(key, 0) > 0)
                return asciiCharSet;
            return defaultCharSet;
        }

        /// <summary>
        /// Both sets have empty names, so FindCharacterSet never returns them directly.
        /// </summary>
        static CharacterSet2()
        {
            defaultCharSet = new CharacterSet2("", 1252, 1252, false);
            asciiCharSet = new CharacterSet2("", 20127, 20127, false);
        }
    }
}
