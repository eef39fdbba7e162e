using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using WelroVo.Enums;

namespace WelroVo
{
	/// <summary>
	/// Represents a single attribute (or element) in the DICOM dataset
	/// </summary>
    public partial class DicomAttribute : IDisposable
    {
        
        /// <summary>
        /// A placeholder attribute with no dataset that always reports itself as not existing.
        /// </summary>
        private class Holder : DicomAttribute
        {
            internal Holder() : base((DicomDataSet)null)
            {
            }

            public override bool Exists
            {
                get { return false; }
            }
        }

        [Serializable]
        private sealed class PredicateCache
        {
            public static readonly PredicateCache Instance = new PredicateCache();
            public static Func<char, bool> CharPredicate;
            public static Func<DicomValidationException, bool> FirstErrorPredicate;
            public static Func<DicomValidationException, bool> SecondErrorPredicate;

            internal Boolean IsEqualsSign(char A_0)
            {
                return A_0 == '=';
            }

            internal Boolean HasErrorCode460(DicomValidationException A_0)
            {
                return A_0.Code == 460;
            }

            internal Boolean HasErrorCode461(DicomValidationException A_0)
            {
                return A_0.Code == 461;
            }
        }

        internal string FormatValue(
      string numberFormat,
      string dateFormat,
      string timeFormat)
        {
            if (this.IsNull)
                return "{null}";
            // Pixel data (7FE0,0010) is never rendered, whatever its representation, because of
            // its size.
            if (this._Group == 0x7fe0 && this._Element == 0x10)
                return "Pixel data";
            // Representations are compared as two ASCII characters packed into a ushort, first
            // letter in the high byte.
            if (this.VRType == (ushort)(('S' << 8) | 'Q'))
            {
                if (this.sequence == null)
                    return "Sequence";
                if (this.sequence is DicomDataSetCollection)
                    return string.Format("Sequence of {0} datasets", (this.sequence as DicomDataSetCollection).Count);
                return "Sequence of datasets";
            }
            if (this.VRType == (ushort)(('U' << 8) | 'N'))
            {
                int num1 = this.data.Length;
                // Example: 3 bytes 01 02 FF give "Unknown data type : 3 bytes :  (01, 02, FF)"; at
                // most the first 10 bytes are shown, followed by "..." when more exist.
                StringBuilder stringBuilder1 = new StringBuilder(string.Format("Unknown data type : {0} bytes : ", (object)num1));
                if (num1 > 0)
                {
                    int num2 = Math.Min(num1, 10);
                    stringBuilder1.Append(" (");
                    for (int index = 0; index < num2; ++index)
                    {
                        stringBuilder1.Append(this.data[index].ToString("X2"));
                        // The separator test compares with the full length rather than the shown
                        // count, so a truncated list ends as "xx, ...", while a complete one has
                        // no trailing comma.
                        if (index != num1 - 1)
                            stringBuilder1.Append(", ");
                    }
                    if (num1 != num2)
                        stringBuilder1.Append("...");
                    stringBuilder1.Append(")");
                }
                return stringBuilder1.ToString();
            }
            // Multi-valued attributes are handled before the AT, DA, TM and UI branches, so those
            // branches only see single values.
            if (this.IsMultiple)
            {
                Array array = this.Value as Array;
                if (array == null)
                    return this.Value.ToString();
                int length = array.Length;
                StringBuilder stringBuilder = new StringBuilder(string.Format("Array of {0} elements", (object)length));
                if (length > 0)
                {
                    int num = Math.Min(length, 5);
                    stringBuilder.Append(" (");
                    for (int index = 0; index < num; ++index)
                    {
                        object obj = array.GetValue(index);
                        if (obj == null)
                            stringBuilder.Append("{null}");
                        else if (this.VRType == (ushort)(('A' << 8) | 'T'))
                            stringBuilder.Append(FormatTag((uint)obj));
                        else
                            stringBuilder.Append(obj);
                        // Same rule as the byte preview: a trailing ", " before "..." marks a
                        // truncated list of more than 5 values.
                        if (index != length - 1)
                            stringBuilder.Append(", ");
                    }
                    if (length != num)
                        stringBuilder.Append("...");
                    stringBuilder.Append(")");
                }
                return stringBuilder.ToString();
            }
            if (this.VRType == (ushort)(('A' << 8) | 'T'))
                return FormatTag((uint)this.Value);
            // The format string receives the parsed value as {0} and the raw text as {1}, so the
            // caller chooses which to show.
            if (this.VRType == (ushort)(('D' << 8) | 'A'))
                return string.Format(dateFormat, this.Value, (object)this.String);
            if (this.VRType == (ushort)(('T' << 8) | 'M'))
                return string.Format(timeFormat, this.Value, (object)this.String);
            // UIDs found in the global lookup table get their table text appended in parentheses;
            // others fall through to plain text.
            if (this.VRType == (ushort)(('U' << 8) | 'I') && this.Value != null && DicomGlobal.LookupTable.ContainsKey(this.Value.ToString()))
                return this.Value?.ToString() + " (" + DicomGlobal.LookupTable[this.Value.ToString()] + ")";
            // Reached only after the checks above, so null values of UN, SQ or pixel data never
            // arrive here.
            if (this.Value == null)
                return "";
            // US, UL, OL, SS and SL go through numberFormat only when a format is given.
            if (numberFormat != "" && (this.VRType == (ushort)(('U' << 8) | 'S')
                || this.VRType == (ushort)(('U' << 8) | 'L')
                || this.VRType == (ushort)(('O' << 8) | 'L')
                || this.VRType == (ushort)(('S' << 8) | 'S')
                || this.VRType == (ushort)(('S' << 8) | 'L')))
                return string.Format(numberFormat, this.Value);
            return this.Value.ToString();
        }

        /// <summary>
        /// Converts any other sequence into a DicomDataSetCollection once and stores it back, so
        /// later calls return the same instance; returns null when there is no sequence.
        /// </summary>
        internal DicomDataSetCollection ToDataSetCollection()
        {
            if (this.sequence is DicomDataSetCollection)
                return (DicomDataSetCollection)this.sequence;
            if (this.sequence != null)
            {
                DicomDataSetCollection dicomDataSetCollection = new DicomDataSetCollection();
                using (IEnumerator<DicomDataSet> enumerator = this.sequence.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        DicomDataSet current = enumerator.Current;
                        dicomDataSetCollection.Add(current);
                    }
                }
                // Replacing the field means the original enumerable is not enumerated again.
                this.sequence = (IEnumerable<DicomDataSet>)dicomDataSetCollection;
                return dicomDataSetCollection;
            }
            else
                return (DicomDataSetCollection)null;
        }

        private sealed class ArrayDimensions
        {
            public Object Value2;
            public int Start;
            public int Count2;
            public int Step;
        }
        private sealed class ByteLoopState
        {
            public int Offset;
            public ArrayDimensions Bounds;
        }
        private sealed class IndexRange
        {
            public ArrayDimensions Range;
            public int Index;
        }

        private sealed class ByteWorkItem
        {
            public DicomAttribute.ByteLoopState State;
            public byte[] Bytes;

            /// <summary>
            /// Copies Start bytes spaced Step apart, beginning at A_0, into the target array at
            /// index A_0*Start*Count2 + num*Count2 + Offset; the target is accessed dynamically, so
            /// its element type is resolved at run time.
            /// </summary>
            internal void SetBytes(int A_0)
            {
                int num = 0;
                for (; num < this.State.Bounds.Start; ++num)
                    ((dynamic)this.State.Bounds.Value2)[A_0 * this.State.Bounds.Start * this.State.Bounds.Count2 + num * this.State.Bounds.Count2 + this.State.Offset] = this.Bytes[num * this.State.Bounds.Step + A_0];
            }
        }
        private sealed partial class WordWriter
        {
            public DicomAttribute.IndexRange State;
            public ushort[] Words;
        }

        /// <summary>
        /// Gets the value multiplicity defined in the data dictionary for a keyword
        /// </summary>
        /// <param name="Keyword">The keyword to look up</param>
        /// <returns>The defined value multiplicity</returns>
        public static string DefinedVM(Keyword Keyword)
        {
            return CDataDict.FindVM(Keyword, (DicomDataSet)null);
        }

        /// <summary>
        /// Gets the value representation defined in the data dictionary for a keyword
        /// </summary>
        /// <param name="Keyword">The keyword to look up</param>
        /// <returns>The defined value representation, or null if none is defined</returns>
        public static string DefinedVR(Keyword Keyword)
        {
            // Null when the dictionary has no representation for the keyword.
            return CDataDict.FindVR(Keyword, (DicomDataSet)null)?.ToString();
        }


        internal class Validator
        {
            private readonly Func<string, bool> Predicate;
            private readonly Regex Pattern;
            private readonly bool Invert;
            internal int Position;

            internal Validator(Func<string, bool> A_0, int A_1)
            {
                this.Position = A_1;
                this.Predicate = A_0;
            }

            internal Validator(Regex A_0, int A_1, bool A_2 = false)
            {
                this.Pattern = A_0;
                this.Position = A_1;
                this.Invert = A_2;
            }

            internal Validator(Func<string, bool> A_0, Regex A_1, int A_2, bool A_3 = false)
            {
                this.Position = A_2;
                this.Pattern = A_1;
                this.Predicate = A_0;
                this.Invert = A_3;
            }

            /// <summary>
            /// Without a pattern this returns false, even when Invert is set.
            /// </summary>
            internal bool MatchesPattern(string A_0)
            {
                bool flag = false;
                if (this.Pattern != null)
                {
                    flag = this.Pattern.IsMatch(A_0);
                    if (this.Invert)
                        flag = !flag;
                }
                return flag;
            }

            /// <summary>
            /// True when either the pattern test (after any inversion) or the predicate accepts the
            /// string.
            /// </summary>
            internal bool Matches(string A_0)
            {
                bool flag = this.MatchesPattern(A_0);
                if (this.Predicate != null)
                    flag |= this.Predicate(A_0);
                return flag;
            }

            /// <summary>
            /// Opposite in sense to MatchesPattern: with no pattern nothing is excluded, and Invert
            /// is ignored here.
            /// </summary>
            internal bool IsExcluded(string A_0)
            {
                if (this.Pattern != null)
                    return !this.Pattern.IsMatch(A_0);
                else
                    return false;
            }
        }
    }
}
