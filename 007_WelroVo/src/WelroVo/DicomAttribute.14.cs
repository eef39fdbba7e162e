using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using WelroVo;
using WelroVo.Enums;

namespace WelroVo
{
    /// <summary>Represents a dicom attribute.</summary>
    public partial class DicomAttribute : IDisposable
    {
        /// <summary>
        /// Checks run in order and the first match wins, so the null and pixel-data tests come
        /// before any VR-specific formatting. For example, a null attribute with VRType 0x4154
        /// still returns "{null}".
        /// </summary>
        internal string FormatValue(string numberFormat, string dateFormat, string timeFormat)
        {
            int length;
            int shown;
            StringBuilder text = null;
            Array values = null;
            object item = null;

            if (IsNull)
            {
                return "{null}";
            }
            if (Group2 == 0x7FE0 && Element2 == 0x10)
            {
                return "Pixel data";
            }
            if (VRType == 0x5351)
            {
                if (sequence == null)
                {
                    return "Sequence";
                }
                if (sequence is DicomDataSetCollection)
                {
                    // A DicomDataSetCollection can report its count. A plain enumerable is not
                    // walked here, so it gets the generic text.
                    return string.Format("Sequence of {0} datasets", ((DicomDataSetCollection)sequence).Count);
                }
                else
                {
                    return "Sequence of datasets";
                }
            }
            if (VRType == 0x554E)
            {
                length = ValueBytes.Length;
                text = new StringBuilder(string.Format("Unknown data type : {0} bytes : ", length));
                if (length > 0)
                {
                    // At most ten bytes are shown as two-digit hex. For 12 bytes, indices 0
                    // through 9 are printed, each followed by a comma because i never reaches 11,
                    // and then "..." and ")" are appended.
                    shown = Math.Min(length, 10);
                    text.Append(" (");
                    for (int i = 0; i < shown; i++)
                    {
                        text.Append(ValueBytes[i].ToString("X2"));
                        if (i != length - 1)
                        {
                            text.Append(", ");
                        }
                    }
                    if (length != shown)
                    {
                        text.Append("...");
                    }
                    text.Append(")");
                }
                return text.ToString();
            }
            if (IsMultiple)
            {
                values = Value as Array;
                // IsMultiple can be set while Value is not an array. In that case the value's own
                // ToString is used and no element list is built.
                if (values == null)
                {
                    return Value.ToString();
                }
                length = values.Length;
                text = new StringBuilder(string.Format("Array of {0} elements", length));
                if (length > 0)
                {
                    // At most five elements are listed. Null elements print as "{null}", and for
                    // VRType 0x4154 each element is cast to uint and shown through FormatTag.
                    shown = Math.Min(length, 5);
                    text.Append(" (");
                    for (int i = 0; i < shown; i++)
                    {
                        item = values.GetValue(i);
                        if (item == null)
                        {
                            text.Append("{null}");
                        }
                        else if (VRType == 0x4154)
                        {
                            text.Append(FormatTag((uint)item));
                        }
                        else
                        {
                            text.Append(item);
                        }
                        if (i != length - 1)
                        {
                            text.Append(", ");
                        }
                    }
                    if (length != shown)
                    {
                        text.Append("...");
                    }
                    text.Append(")");
                }
                return text.ToString();
            }
            if (VRType == 0x4154)
            {
                return FormatTag((uint)Value);
            }
            if (VRType == 0x4441)
            {
                // The caller's format string receives Value as {0} and the String property as {1},
                // so it can pick either one. The time branch below works the same way.
                return string.Format(dateFormat, Value, String);
            }
            if (VRType == 0x544D)
            {
                return string.Format(timeFormat, Value, String);
            }
            // The value is annotated with its name only when its text is a key in
            // DicomGlobal.UidNames. Otherwise it falls through to the later branches.
            if (VRType == 0x5549 && DicomGlobal.UidNames.ContainsKey(Value.ToString()))
            {
                return Value + " (" + DicomGlobal.UidNames[Value.ToString()] + ")";
            }
            if (Value == null)
            {
                return "";
            }
            // numberFormat is applied only when it is not empty and VRType is one of the five
            // listed codes. Every other value uses its own ToString.
            if (numberFormat != "" && (VRType == 0x5553 || VRType == 0x554C || VRType == 0x4F4C || VRType == 0x5353 || VRType == 0x534C))
            {
                return string.Format(numberFormat, Value);
            }
            return Value.ToString();
        }

        /// <summary>
        /// When sequence is a plain enumerable, it is copied once into a new DicomDataSetCollection
        /// and stored back in the field. Later calls then return that same instance. When sequence
        /// is null, the result is null.
        /// </summary>
        internal DicomDataSetCollection ToSequenceCollection()
        {
            DicomDataSetCollection collection = null;

            if (sequence != null)
            {
                if (!(sequence is DicomDataSetCollection))
                {
                    collection = new DicomDataSetCollection();
                    foreach (DicomDataSet ds in sequence)
                    {
                        collection.Add(ds);
                    }
                    sequence = (IEnumerable<DicomDataSet>)collection;
                }
            }
            return sequence as DicomDataSetCollection;
        }

        /// <summary>Key words with a defined VM.</summary>
        /// <param name="Keyword">Dictionary key word.</param>
        public static string DefinedVM(Keyword Keyword)
        {
            // The VM is looked up by keyword alone, with no dataset passed for context.
            return CDataDict.FindVM(Keyword, (DicomDataSet)null);
        }

        /// <summary>Key words with a defined VR.</summary>
        /// <param name="Keyword">Dictionary key word.</param>
        public static string DefinedVR(Keyword Keyword)
        {
            // The conditional access returns null when no VR is found, instead of calling ToString
            // on null.
            return CDataDict.FindVR(Keyword, (DicomDataSet)null)?.ToString();
        }

        /// <summary>
        /// A value can pass in two ways: by matching the pattern (after optional negation) or by
        /// satisfying the predicate. Length is stored for callers and is not checked in this class.
        /// </summary>
        internal class Validator
        {
            Func<string, bool> predicate = null;
            Regex pattern = null;
            internal int Length;
            bool negate;

            internal Validator(Func<string, bool> predicate, int length)
            {
                Length = length;
                this.predicate = predicate;
            }

            internal Validator(Regex pattern, int length, bool negate = false)
            {
                this.pattern = pattern;
                Length = length;
                this.negate = negate;
            }

            internal Validator(Func<string, bool> predicate, Regex pattern, int length, bool negate = false)
            {
                Length = length;
                this.pattern = pattern;
                this.predicate = predicate;
                this.negate = negate;
            }

            /// <summary>
            /// Without a pattern this returns false, so acceptance then depends only on the
            /// predicate.
            /// </summary>
            internal bool MatchRegex(string value)
            {
                bool match = false;

                bool ret = false;
                if (pattern != null)
                {
                    match = pattern.IsMatch(value);
                    if (negate)
                    {
                        match = !match;
                    }
                    ret |= match;
                }
                return ret;
            }

            /// <summary>
            /// The regex and predicate results are OR-ed. For example, with negate set, a value
            /// that matches the pattern fails the regex test but can still pass through the
            /// predicate.
            /// </summary>
            internal bool Accepts(string value)
            {
                bool ret = MatchRegex(value);
                if (predicate != null)
                {
                    ret |= predicate(value);
                }
                return ret;
            }

            /// <summary>
            /// Only the pattern is consulted here: negate and the predicate are ignored, and a
            /// validator without a pattern never rejects.
            /// </summary>
            internal bool Rejects(string value)
            {
                if (pattern != null)
                {
                    return pattern.IsMatch(value) == false;
                }
                return false;
            }
        }

        private class MissingAttribute : DicomAttribute
        {
            /// <summary>
            /// Built with a null dataset, so it belongs to no dataset and always reports Exists as
            /// false.
            /// </summary>
            internal MissingAttribute() : base((DicomDataSet)null)
            {
            }

            public override bool Exists
            {
                get { return false; }
            }
        }

        [Serializable()]
        private sealed class CharPredicates
        {
            public static readonly CharPredicates Instance;
            public static Func<char, bool> EqualsSignTest;
            public static Func<DicomValidationException, bool> Code460Test;
            public static Func<DicomValidationException, bool> Code461Test;

            static CharPredicates()
            {
                Instance = new CharPredicates();
            }

            internal bool IsEqualsSign(char value)
            {
                return value == '=';
            }

            internal bool HasCode460(DicomValidationException exception)
            {
                return exception.Code == 460;
            }

            internal bool HasCode461(DicomValidationException exception)
            {
                return exception.Code == 461;
            }
        }

        private sealed class ArrayContext
        {
            public object Item;
            public int Length;
            public int Stride;
            public int Offset;
        }

        private sealed class ByteContext
        {
            public int Index;
            public ArrayContext Context;
        }

        private sealed class ByteArrayWriter
        {
            public byte[] Bytes;
            public ByteContext Context;

            /// <summary>
            /// Copies Length bytes for one frame, reading source bytes Offset apart and writing
            /// them Stride apart after an Index shift. With Length 3, Stride 2, Index 1, Offset 4
            /// and frame 1, it writes target[7], target[9] and target[11] from Bytes[1], Bytes[5]
            /// and Bytes[9].
            /// </summary>
            internal void WriteElement(int frame)
            {
                for (int i = 0; i < Context.Context.Length; i++)
                {
                    // Item is indexed through dynamic binding, so its indexer is resolved at run
                    // time. It must accept an int index and a byte value, or the runtime binder
                    // throws.
                    dynamic target = Context.Context.Item;
                    target[frame * Context.Context.Length * Context.Context.Stride + i * Context.Context.Stride + Context.Index] = Bytes[i * Context.Context.Offset + frame];
                }
            }
        }

        private sealed class PixelFrame
        {
            public int Index;
            public ArrayContext Context;
        }

        private sealed partial class UShortArrayHolder
        {
            public ushort[] Values;
            public PixelFrame Context;
        }
    }
}
