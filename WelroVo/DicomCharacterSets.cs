using System;
using System.Collections.Generic;
using System.Text;
using WelroVo;
using WelroVo.Enums;

internal class DicomCharacterSets
{
    private static readonly DicomCharacterSets.EscapeSequence[] EscapeSequences;
    private static readonly DicomCharacterSets.CharacterSet2[] CharacterSets;
    private static DicomCharacterSets.CharacterSet2 plainSet;
    private static DicomCharacterSets.CharacterSet2 interpretedSet;
    private static DicomCharacterSets.CharacterSet2 forcedSet;
    private static DicomCharacterSets.CharacterSet2 forcedInterpretedSet;

    /// <summary>
    /// Set used when reading values that are not interpreted through a declared character set
    /// </summary>
    internal static CharacterSet2 PlainSet
    {
        get { return plainSet; }
        set { plainSet = value; }
    }

    /// <summary>
    /// Set used when reading text values whose declared character set is unknown
    /// </summary>
    internal static CharacterSet2 InterpretedSet
    {
        get { return interpretedSet; }
        set { interpretedSet = value; }
    }

    /// <summary>
    /// Set used when writing values that are not interpreted through a declared character set
    /// </summary>
    internal static CharacterSet2 ForcedSet
    {
        get { return forcedSet; }
        set { forcedSet = value; }
    }

    /// <summary>
    /// Set used when writing text values whose declared character set is unknown
    /// </summary>
    internal static CharacterSet2 ForcedInterpretedSet
    {
        get { return forcedInterpretedSet; }
        set { forcedInterpretedSet = value; }
    }

    static DicomCharacterSets()
    {
        // Set up valid escape sequence mappings
        EscapeSequences = new EscapeSequence[] 
		{
			new EscapeSequence(new byte[] {0x28, 0x42}, false, 0),
			new EscapeSequence(new byte[] {0x2D, 0x41}, true, 28591),
			new EscapeSequence(new byte[] {0x2D, 0x42}, true, 28592),
			new EscapeSequence(new byte[] {0x2D, 0x43}, true, 28593),
			new EscapeSequence(new byte[] {0x2D, 0x44}, true, 28594),
			new EscapeSequence(new byte[] {0x2D, 0x4C}, true, 28595),
			new EscapeSequence(new byte[] {0x2D, 0x47}, true, 28596),
			new EscapeSequence(new byte[] {0x2D, 0x46}, true, 28597),
			new EscapeSequence(new byte[] {0x2D, 0x48}, true, 28598),
			new EscapeSequence(new byte[] {0x2D, 0x4D}, true, 28599),
			new EscapeSequence(new byte[] {0x29, 0x49}, true, 50220),
			new EscapeSequence(new byte[] {0x28, 0x4A}, false, 50220),
			new EscapeSequence(new byte[] {0x2D, 0x54}, true, 874),
			new EscapeSequence(new byte[] {0x24, 0x42}, false, 50221),
			new EscapeSequence(new byte[] {0x24, 0x28, 0x44}, false, 50220),
			new EscapeSequence(new byte[] {0x24, 0x29, 0x43}, true, 50225),
			new EscapeSequence(new byte[] {0x25, 0x47}, false, 65001),  // UTF-8
			new EscapeSequence(new byte[] {0x24, 0x41}, true, 936),
			new EscapeSequence(new byte[] {0x24, 0x28, 0x41}, true, 936),
		};

        // And set up mappings between DICOM character set names, code pages and ISO 2022 flags
        CharacterSets = new CharacterSet2[]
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
			new CharacterSet2("ISO IR 13", 932, 932, false),                // Shift JIS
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
			new CharacterSet2("ISO 2022 IR 13", 932, 932, true),             // Shift JIS
			new CharacterSet2("ISO 2022 IR 166", 874, 874, true),
			new CharacterSet2("ISO 2022 IR 87", 50221, 0, true),             // JIS X 0208
			new CharacterSet2("ISO 2022 IR 159", 50220, 0, true),            // JIS X 0212
			new CharacterSet2("ISO 2022 IR 149", 0, 50225, true),            // KS X 1001
			new CharacterSet2("ISO IR 192", 65001, 65001, false),            // UTF-8
			new CharacterSet2("GB18030", 54936, 54936, false),
			new CharacterSet2("GB2312", 936, 936, false),
			new CharacterSet2("BIG5", 950, 950, false),
		};

        InitializeCharacterSets();

        // Rereads the registry choices whenever the global settings change, so the four fallback
        // sets stay current.
        WelroVo.DicomGlobal.RegValuesChangedEvent += new Action(InitializeCharacterSets);
    }

    /// <summary>
    /// Encode a value using the character set that applies to it when writing
    /// </summary>
    /// <param name="ds"></param>
    /// <param name="vr"></param>
    /// <param name="set"></param>
    /// <returns></returns>
    internal static byte[] EncodeText(DicomDataSet ds, CVRType vr, string set)
    {
        // The character set is chosen before the null check, so an unknown set with
        // FailOnUnknownCharacterSet set throws even for a null value.
        CharacterSet2 characterSet = SelectCharacterSet(ds.EffectiveValidationSet, vr, null, true);
        if (set == null)
            return new byte[0];
        // Only the KS X 1001 set reaches this path, since it is the only entry with secondary code
        // page 50225.
        if (characterSet.SecondaryCodePage == 50225)
        {
            // Shift out / shift in codes are replaced by setting the high bit of the shifted bytes
            List<byte> list = new List<byte>();
            byte shift = 0;
            byte[] bytes = GetEncoding(characterSet.SecondaryCodePage).GetBytes(set);
            for (int i = 0; i < bytes.Length; i++)
            {
                byte b = bytes[i];
                // Each SO (14) or SI (15) adds 128 to the shift, wrapping in a byte, so SO sets it
                // to 128 and SI returns it to 0; with strict alternation bytes between them get
                // the high bit.
                if (b == 14 || b == 15)
                    shift += 128;
                else
                    list.Add((byte)(b | shift));
            }
            return list.ToArray();
        }
        // The encoder is built with an exception fallback, so characters outside the chosen code
        // page throw rather than being replaced.
        return GetEncoding(characterSet.PrimaryCodePage).GetBytes(set);
    }

    /// <summary>
    /// Decode a value using the character set that applies to it when reading
    /// Implements support for ISO 2022 escape sequences switching between character sets within a value
    /// </summary>
    /// <param name="ds"></param>
    /// <param name="vr"></param>
    /// <param name="bytes"></param>
    /// <returns></returns>
    internal static String DecodeText(DicomDataSet ds, CVRType vr, byte[] bytes)
    {
        CharacterSet2 characterSet = SelectCharacterSet(ds, vr, bytes, false);
        if (!characterSet.Is2022)
            return GetEncoding(characterSet.PrimaryCodePage).GetString(bytes, 0, bytes.Length);

        // Copy of the value with the high bit removed, for use with 7 bit code pages
        byte[] noEscapes = bytes.Clone() as byte[];
        for (int i = 0; i < noEscapes.Length; i++)
            noEscapes[i] &= 0x7f;

        int j = 0, k = 0;
        // Holds up to two chars per byte plus one, which covers surrogate pairs from multi-byte
        // sets; decoding stops writing past this only through the catch below.
        char[] chars = new char[bytes.Length * 2 + 1];
        Encoding primaryEncoding = GetEncoding(characterSet.PrimaryCodePage);
        Encoding secondaryEncoding = GetEncoding(characterSet.SecondaryCodePage);
        Decoder primaryDecoder = primaryEncoding.GetDecoder();
        Decoder secondaryDecoder = secondaryEncoding.GetDecoder();
        // Whether each active decoder takes the high-bit-stripped copy of the value
        bool primaryStripped = characterSet.PrimaryCodePage != characterSet.SecondaryCodePage;
        bool secondaryStripped = primaryStripped;

        // Bounds the loop at three passes per input byte, so a decoder that consumes nothing on
        // some byte cannot spin forever; a value of 10 bytes gets at most 30 passes.
        for (int iterations = 0; j < bytes.Length && iterations < bytes.Length * 3; iterations++)
        {
            bool escaped = false;
            if (bytes[j] == 0x1b)
            {
                char[] scratch = new char[1];
                int start = j;
                EscapeSequence escape = EscapeSequence.MatchEscape(bytes, ref j);
                if (escape != null)
                {
                    escaped = true;
                    int bytesUsed, charsUsed;
                    bool completed;
                    if (escape.Is2022)
                    {
                        // Switch the high byte decoder, and pass it the escape sequence and a shift out
                        Encoding encoding = Encoding.GetEncoding(escape.CodePage);
                        secondaryDecoder.Reset();
                        secondaryDecoder = encoding.GetDecoder();
                        secondaryStripped = escape.CodePage == 50225;
                        // Feeding the escape sequence itself lets the ISO 2022 decoder set its own
                        // internal state, with the shift out that follows selecting the G1 set for
                        // later high-bit bytes.
                        secondaryDecoder.Convert(bytes, start, j - start, scratch, 0, 1, false, out bytesUsed, out charsUsed, out completed);
                        // The out arguments are passed in swapped order here, so after this call
                        // bytesUsed and charsUsed hold each other's counts; neither is read
                        // afterwards.
                        secondaryDecoder.Convert(new byte[] { 14 }, 0, 1, scratch, 0, 1, false, out charsUsed, out bytesUsed, out completed);
                    }
                    else
                    {
                        primaryEncoding = Encoding.GetEncoding(escape.CodePage);
                        primaryDecoder.Reset();
                        primaryDecoder = primaryEncoding.GetDecoder();
                        // UTF-8 is selected as both decoders, because its multi-byte sequences set
                        // the high bit and would otherwise be routed to the secondary decoder.
                        if (escape.IsUtf8())
                        {
                            secondaryDecoder = primaryDecoder;
                            primaryStripped = secondaryStripped = false;
                        }
                        else
                            primaryDecoder.Convert(bytes, start, j - start, scratch, 0, 1, false, out bytesUsed, out charsUsed, out completed);
                    }
                }
            }
            // After a recognised escape the loop restarts at the byte after it; an unrecognised
            // escape leaves j past the escape byte and decodes the rest normally.
            if (escaped || j >= bytes.Length)
                continue;

            // Bytes with the high bit set go to the secondary decoder, all others to the primary,
            // mirroring the high-bit encoding produced by EncodeText.
            Decoder decoder = (bytes[j] & 0x80) > 0 ? secondaryDecoder : primaryDecoder;
            int consumed = 1, produced = 0;
            bool done;
            try
            {
                // The high-bit-stripped copy is used only for a decoder marked as stripped, so 7 bit
                // ISO 2022 decoders receive GL form bytes; other sets need the original
                // bytes intact.
                decoder.Convert((decoder == secondaryDecoder ? secondaryStripped : primaryStripped) ? noEscapes : bytes, j, bytes.Length - j, chars, k, 1, false, out consumed, out produced, out done);
            }
            catch (Exception e) when (e.Message.Contains("The output char buffer is too small to contain the decoded characters"))
            {
                try
                {
                    decoder.Reset();
                    // Decodes the whole value again from its start into chars, then recounts k up to
                    // the first zero char, discarding what was built so far.
                    decoder.GetChars(bytes, 0, bytes.Length, chars, 0, true);
                    k = 0;
                    while (k < chars.Length && chars[k] != 0)
                        k++;
                }
                catch
                {
                }
            }
            catch { }
            j += consumed;
            k += produced;
        }
        return new string(chars, 0, k);
    }

    /// <summary>
    /// Reads the registry settings that choose between code page 1252 and plain ASCII for values without a known character set
    /// </summary>
    internal static void InitializeCharacterSets()
    {
        PlainSet = CharacterSet2.Select(false, false);
        InterpretedSet = CharacterSet2.Select(false, true);
        ForcedSet = CharacterSet2.Select(true, false);
        ForcedInterpretedSet = CharacterSet2.Select(true, true);
    }

    /// <summary>
    /// Return the character set matching the declared name, or null if there is none
    /// </summary>
    /// <param name="declaredSet"></param>
    /// <param name="vr"></param>
    /// <param name="bytes"></param>
    /// <returns></returns>
    internal static CharacterSet2 FindCharacterSet(String declaredSet, CVRType vr, byte[] bytes)
    {
        // Hyphens and underscores are treated as spaces, so "ISO_IR 100" and "ISO-IR 100" both
        // match "ISO IR 100".
        declaredSet = declaredSet.Replace("-", " ").Replace("_", " ");
        // Only names starting "ISO IR" are rewritten, and only when a value is supplied; "ISO IR
        // 100" with an ESC byte becomes "ISO 2022 IR 100".
        if (bytes != null && WelroVo.DicomGlobal.Assume2022Escapes && declaredSet.StartsWith("ISO IR"))
        {
            // An escape character in the value means the ISO 2022 form of the set is in use
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] == 0x1b)
                {
                    declaredSet = declaredSet.Replace("ISO", "ISO 2022");
                    break;
                }
            }
        }
        foreach (CharacterSet2 characterSet in DicomCharacterSets.CharacterSets)
        {
            if (characterSet.Name == declaredSet)
                return characterSet;
        }
        return null;
    }

    /// <summary>
    /// Choose the character set for a value, from the data set's declared character set for text VRs
    /// </summary>
    /// <param name="ds"></param>
    /// <param name="vr"></param>
    /// <param name="bytes"></param>
    /// <param name="forceDefault"></param>
    /// <returns></returns>
    internal static CharacterSet2 SelectCharacterSet(DicomDataSet ds, CVRType vr, byte[] bytes, bool forceDefault)
    {
        String declaredSet;
        CharacterSet2 characterSet;

        if (vr == CVRType.SH || vr == CVRType.LO || vr == CVRType.ST || vr == CVRType.LT || vr == CVRType.PN || vr == CVRType.UT)
        {
            // Only the text VRs listed here use the declared set; all others get the plain or
            // forced set whatever is declared.
            declaredSet = ds.ValidationDataSet[Keyword.SpecificCharacterSet].GetValueAt(1);
            // Fall back to the second value when the first is empty
            if (declaredSet == "" && ds.ValidationDataSet[Keyword.SpecificCharacterSet].Count > 1)
                declaredSet = ds.ValidationDataSet[Keyword.SpecificCharacterSet].GetValueAt(2);

            // Replace the missing declaration with the default character set for this system
            if (declaredSet == "")
                declaredSet = WelroVo.DicomGlobal.DefaultCharacterSet;

            characterSet = FindCharacterSet(declaredSet, vr, bytes);
            // Registry value FailOnUnknownCharacterSet above zero turns an unrecognised name into
            // an exception instead of the fallback set.
            if (characterSet == null && WelroVo.DicomGlobal.GetRegWord("FailOnUnknownCharacterSet", 0) > 0)
                throw new WelroVo.DicomException(537);
            if (characterSet == null)
                return forceDefault ? ForcedInterpretedSet : InterpretedSet;
            return characterSet;
        }

        return forceDefault ? ForcedSet : PlainSet;
    }

    /// <summary>
    /// Return the Encoding for a code page, throwing on unencodable characters and replacing undecodable ones
    /// </summary>
    /// <param name="codePage"></param>
    /// <returns></returns>
    internal static Encoding GetEncoding(int codePage)
    {
        // Decoding replaces bytes it cannot map rather than throwing, so reading never fails on
        // bad bytes while writing does.
        return Encoding.GetEncoding(codePage, EncoderFallback.ExceptionFallback, DecoderFallback.ReplacementFallback);
    }

    private class EscapeSequence
    {
        internal readonly int CodePage;
        internal readonly bool Is2022;
        internal readonly byte[] Bytes;
        internal EscapeSequence(byte[] bytes, bool is2022, int codePage)
        {
            this.Bytes = bytes;
            this.Is2022 = is2022;
            this.CodePage = codePage;
        }

        internal bool IsUtf8()
        {
            return this.CodePage == 65001;
        }

        internal static DicomCharacterSets.EscapeSequence MatchEscape(byte[] bytes, ref int position)
        {
            // position is advanced past the escape character even when no sequence matches, so the
            // caller never retries on the same byte.
            position++;      // Skip the escape character
            // The first matching entry wins, so the order of EscapeSequences matters where one
            // sequence is a prefix of another.
            foreach (DicomCharacterSets.EscapeSequence escape in DicomCharacterSets.EscapeSequences)
            {
                bool matches = true;
                for (int i = 0; i < escape.Bytes.Length; i++)
                {
                    // A sequence cut short by the end of the value counts as no match rather than
                    // reading past the array.
                    if (position + i >= bytes.Length || bytes[position + i] != escape.Bytes[i])
                    {
                        matches = false;
                        break;
                    }
                }
                if (matches)
                {
                    position += escape.Bytes.Length;   // Move past the escape sequence
                    return escape;
                }
            }
            return null;
        }
    }

    internal class CharacterSet2
    {
        internal int PrimaryCodePage, SecondaryCodePage;
        internal string Name;
        internal bool Is2022;

        internal CharacterSet2(string name, int primaryCodePage, int secondaryCodePage, bool is2022)
        {
            this.Name = name;
            this.PrimaryCodePage = primaryCodePage;
            this.SecondaryCodePage = secondaryCodePage;
            this.Is2022 = is2022;
        }

        /// <summary>
        /// forWrite selects the write settings over the read ones, and interpreted the interpreted settings over
        /// the non-interpreted ones.
        /// </summary>
        internal static DicomCharacterSets.CharacterSet2 Select(bool forWrite, bool interpreted)
        {
            string settingName;
            if (forWrite)
                settingName = interpreted ? "ForceASCIIInterpretedWrite" : "ForceASCIINonInterpretedWrite";
            else
                settingName = interpreted ? "ForceASCIIInterpretedRead" : "ForceASCIINonInterpretedRead";
            // A registry value above zero selects ASCII (20127); zero or absent selects code page
            // 1252.
            return WelroVo.DicomGlobal.GetRegWord(settingName, 0) > 0 ? Ascii : Windows1252;
        }
        private static readonly DicomCharacterSets.CharacterSet2 Windows1252, Ascii;
        static CharacterSet2()
        {
            Windows1252 = new DicomCharacterSets.CharacterSet2("", 1252, 1252, false);
            Ascii = new DicomCharacterSets.CharacterSet2("", 20127, 20127, false);
        }
    }
}
