/*
 * Adds private helper types and display, conversion and validation logic to DicomAttribute.
 * FormatValue builds a short readable text for an attribute. It picks one case from the null
 * state, the pixel-data tag and the VR, and only shows a few leading items of long data.
 * ToDataSetCollection replaces the attribute's sequence with a DicomDataSetCollection and returns
 * it, so later calls get the same object back. Validator combines an optional regular expression,
 * which can be inverted, with an optional string predicate. The small holder classes carry the
 * indexes and target array shared by the byte and word writers.
 */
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
        /// An attribute built with a null base argument whose Exists is always false, so callers
        /// can tell it apart from a real attribute.
        /// </summary>
        private class Holder : DicomAttribute
        {
            internal Holder() : base(null)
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
            /// <summary>
            /// Gives one shared object whose methods can back the static delegate fields below;
            /// those fields stay null until something assigns them.
            /// </summary>
            public static readonly PredicateCache Instance = new PredicateCache();
            public static Func<char, bool> CharPredicate;
            public static Func<DicomValidationException, bool> FirstErrorPredicate;
            public static Func<DicomValidationException, bool> SecondErrorPredicate;

            internal Boolean IsEqualsSign(char character)
            {
                return character == '=';
            }

            internal Boolean HasErrorCode460(DicomValidationException exception)
            {
                return exception.Code == 460;
            }

            internal Boolean HasErrorCode461(DicomValidationException exception)
            {
                return exception.Code == 461;
            }
        }

        internal string FormatValue(
      string numberFormat,
      string dateFormat,
      string timeFormat)
        {
            if (this.IsNull)
                return "{null}";
            // Tag (7FE0,0010) is the pixel data element; its bytes are never rendered.
            if (this._Group == 0x7fe0 && this._Element == 0x10)
                return "Pixel data";
            if (this.VRType == CVRType.SQ)
            {
                if (this.sequence == null)
                    return "Sequence";
                // The count is only shown when the sequence is already a DicomDataSetCollection;
                // other sequence types get the generic text.
                if (this.sequence is DicomDataSetCollection)
                    return string.Format("Sequence of {0} datasets", (this.sequence as DicomDataSetCollection).Count);
                return "Sequence of datasets";
            }
            if (this.VRType == CVRType.UN)
            {
                int dataLength = this.data.Length;
                // For 3 bytes 0A 0B 0C the result is "Unknown data type : 3 bytes :  (0A, 0B,
                // 0C)", with two spaces before the parenthesis because both pieces add one.
                StringBuilder stringBuilder = new StringBuilder(string.Format("Unknown data type : {0} bytes : ", dataLength));
                if (dataLength > 0)
                {
                    // At most 10 bytes are shown as two-digit hex, and "..." marks any that were
                    // left out.
                    int shownCount = Math.Min(dataLength, 10);
                    stringBuilder.Append(" (");
                    for (int index = 0; index < shownCount; ++index)
                    {
                        stringBuilder.Append(this.data[index].ToString("X2"));
                        if (index != dataLength - 1)
                            stringBuilder.Append(", ");
                    }
                    if (dataLength != shownCount)
                        stringBuilder.Append("...");
                    stringBuilder.Append(")");
                }
                return stringBuilder.ToString();
            }
            if (this.IsMultiple)
            {
                Array array = this.Value as Array;
                // A multi-valued attribute whose Value is not an Array falls back to its own
                // ToString.
                if (array == null)
                    return this.Value.ToString();
                int length = array.Length;
                StringBuilder stringBuilder = new StringBuilder(string.Format("Array of {0} elements", length));
                if (length > 0)
                {
                    // At most 5 elements are shown; for 7 values 1 to 7 this yields "Array of 7
                    // elements (1, 2, 3, 4, 5, ...)".
                    int shownCount = Math.Min(length, 5);
                    stringBuilder.Append(" (");
                    for (int index = 0; index < shownCount; ++index)
                    {
                        object item = array.GetValue(index);
                        if (item == null)
                            stringBuilder.Append("{null}");
                        else if (this.VRType == CVRType.AT)
                            stringBuilder.Append(FormatTag((uint)item));
                        else
                            stringBuilder.Append(item);
                        if (index != length - 1)
                            stringBuilder.Append(", ");
                    }
                    if (length != shownCount)
                        stringBuilder.Append("...");
                    stringBuilder.Append(")");
                }
                return stringBuilder.ToString();
            }
            if (this.VRType == CVRType.AT)
                return FormatTag((uint)this.Value);
            // The format string receives the parsed Value as {0} and the attribute's String as
            // {1}, so a caller can pick either one.
            if (this.VRType == CVRType.DA)
                return string.Format(dateFormat, this.Value, this.String);
            if (this.VRType == CVRType.TM)
                return string.Format(timeFormat, this.Value, this.String);
            // A UID found in DicomGlobal.LookupTable is shown with its table entry in parentheses
            // after it.
            if (this.VRType == CVRType.UI && this.Value != null && DicomGlobal.LookupTable.ContainsKey(this.Value.ToString()))
                return this.Value?.ToString() + " (" + DicomGlobal.LookupTable[this.Value.ToString()] + ")";
            // Reached only after the VR-specific cases, so a null Value of any other VR shows as
            // an empty string instead of throwing.
            if (this.Value == null)
                return "";
            // US, UL, OL, SS and SL go through numberFormat only when a format is given.
            if (numberFormat != "" && (this.VRType == CVRType.US
                || this.VRType == CVRType.UL
                || this.VRType == CVRType.OL
                || this.VRType == CVRType.SS
                || this.VRType == CVRType.SL))
                return string.Format(numberFormat, this.Value);
            return this.Value.ToString();
        }

        internal DicomDataSetCollection ToDataSetCollection()
        {
            if (this.sequence is DicomDataSetCollection)
                return (DicomDataSetCollection)this.sequence;
            if (this.sequence != null)
            {
                DicomDataSetCollection dicomDataSetCollection = new DicomDataSetCollection();
                // Copies the items in enumeration order into a new collection.
                using (IEnumerator<DicomDataSet> enumerator = this.sequence.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        dicomDataSetCollection.Add(enumerator.Current);
                    }
                }
                // Stores the converted collection back in the field, so later calls take the first
                // branch and return this same instance.
                this.sequence = dicomDataSetCollection;
                return dicomDataSetCollection;
            }
            else
                return null;
        }

        /// <summary>
        /// Shared state for SetBytes: Value2 is the target array, Start is the number of rows per
        /// column, Count2 is the row stride in the target, and Step is the row stride in the source
        /// bytes.
        /// </summary>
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
            /// Copies Start bytes spaced Step apart, beginning at column, into the target array at
            /// index column*Start*Count2 + row*Count2 + Offset; the target is accessed dynamically, so
            /// its element type is resolved at run time.
            /// </summary>
            internal void SetBytes(int column)
            {
                int row = 0;
                // With Start=2, Count2=3, Offset=1, Step=4 and column=1, row 0 writes Bytes[1] to
                // index 7 and row 1 writes Bytes[5] to index 10.
                for (; row < this.State.Bounds.Start; ++row)
                    ((dynamic)this.State.Bounds.Value2)[column * this.State.Bounds.Start * this.State.Bounds.Count2 + row * this.State.Bounds.Count2 + this.State.Offset] = this.Bytes[row * this.State.Bounds.Step + column];
            }
        }
        private sealed partial class WordWriter
        {
            /// <summary>
            /// Holds the shared IndexRange and the word values used with it.
            /// </summary>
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
            // Both lookups pass null as the second argument to the data dictionary.
            return CDataDict.FindVM(Keyword, null);
        }

        /// <summary>
        /// Gets the value representation defined in the data dictionary for a keyword
        /// </summary>
        /// <param name="Keyword">The keyword to look up</param>
        /// <returns>The defined value representation, or null if none is defined</returns>
        public static string DefinedVR(Keyword Keyword)
        {
            return CDataDict.FindVR(Keyword, null)?.ToString();
        }


        /// <summary>
        /// Position is only stored here and is never read by these members; the caller decides what
        /// it means.
        /// </summary>
        internal class Validator
        {
            private readonly Func<string, bool> Predicate;
            private readonly Regex Pattern;
            private readonly bool Invert;
            internal int Position;

            internal Validator(Func<string, bool> predicate, int position)
            {
                this.Position = position;
                this.Predicate = predicate;
            }

            internal Validator(Regex pattern, int position, bool invert = false)
            {
                this.Pattern = pattern;
                this.Position = position;
                this.Invert = invert;
            }

            internal Validator(Func<string, bool> predicate, Regex pattern, int position, bool invert = false)
            {
                this.Position = position;
                this.Pattern = pattern;
                this.Predicate = predicate;
                this.Invert = invert;
            }

            /// <summary>
            /// Returns false when there is no pattern, so Invert only has an effect when a pattern
            /// is set.
            /// </summary>
            internal bool MatchesPattern(string value)
            {
                bool matched = false;
                if (this.Pattern != null)
                {
                    matched = this.Pattern.IsMatch(value);
                    if (this.Invert)
                        matched = !matched;
                }
                return matched;
            }

            /// <summary>
            /// Passes if either the pattern test or the predicate passes; with neither set, every
            /// value fails.
            /// </summary>
            internal bool Matches(string value)
            {
                bool matched = this.MatchesPattern(value);
                if (this.Predicate != null)
                    matched |= this.Predicate(value);
                return matched;
            }

            /// <summary>
            /// Ignores both Invert and the predicate: the value is excluded exactly when a pattern
            /// is set and it does not match.
            /// </summary>
            internal bool IsExcluded(string value)
            {
                if (this.Pattern != null)
                    return !this.Pattern.IsMatch(value);
                else
                    return false;
            }
        }
    }
}
