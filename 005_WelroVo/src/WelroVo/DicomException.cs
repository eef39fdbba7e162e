/*
 * Builds error exceptions whose text comes from a resource table keyed by a numeric code,
 * optionally filled in with format arguments, and logs each one at error level as soon as it is
 * constructed. Every constructor chains into one of two private constructors, which store the code
 * and source and write the log line, so creating the exception logs it even if it is never thrown.
 * Constructors without a source argument pass null as the source. GetResourceMessage turns the
 * code into a resource key, and callers may attach a Tag or have CausedAbort set afterwards.
 */
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.Resources;
using System;

namespace WelroVo
{
    public class DicomException: Exception
    {
        internal const int ErrorCodeBase = 1000;

        /// <summary>
        /// Declared with new, so it hides the string Exception.Source; code that holds this object
        /// as a plain Exception reads the base property, not this field.
        /// </summary>
        internal new DicomErrorSource Source;

        private object _tag;
        private readonly int _code;
        private bool _causedAbort;

        #region Constructors

        /// <summary>
        /// Shared end point of the constructor chain: for code 557 the log line reads "***ERROR***
        /// 557 " followed by the message, and source is cast to Loggable for the logger even when
        /// it is null.
        /// </summary>
        private DicomException(string message, int code, DicomErrorSource source)
            : base(message)
        {
            _code = code;
            Source = source;
            LogWriter.LogMessage((Loggable)source, LogLevel.L_ERROR, string.Format("***ERROR*** {0} {1}", code, message));
        }

        /// <summary>
        /// Works like the other private constructor but also keeps the given exception as
        /// InnerException.
        /// </summary>
        private DicomException(string message, int code, DicomErrorSource source, Exception inner)
            : base(message, inner)
        {
            _code = code;
            Source = source;
            LogWriter.LogMessage((Loggable)source, LogLevel.L_ERROR, string.Format("***ERROR*** {0} {1}", code, message));
        }

        internal DicomException(DicomErrorSource source, int code)
            : this(GetResourceMessage(code), code, source)
        {
        }

        internal DicomException(DicomErrorSource source, int code, int arg)
            : this(string.Format(GetResourceMessage(code), arg), code, source)
        {
        }

        internal DicomException(DicomErrorSource source, int code, int arg1, int arg2)
            : this(string.Format(GetResourceMessage(code), arg1, arg2), code, source)
        {
        }

        internal DicomException(DicomErrorSource source, int code, string arg)
            : this(string.Format(GetResourceMessage(code), arg), code, source)
        {
        }

        internal DicomException(DicomErrorSource source, int code, string arg, Exception inner)
            : this(string.Format(GetResourceMessage(code), arg), code, source, inner)
        {
        }

        internal DicomException(DicomErrorSource source, int code, string arg1, string arg2)
            : this(string.Format(GetResourceMessage(code), arg1, arg2), code, source)
        {
        }

        internal DicomException(DicomErrorSource source, int code, string arg1, int arg2)
            : this(string.Format(GetResourceMessage(code), arg1, arg2), code, source)
        {
        }

        internal DicomException(DicomErrorSource source, int code, ushort group, ushort element, uint length)
            : this(string.Format(GetResourceMessage(code), group, element, length), code, source)
        {
        }

        internal DicomException(DicomErrorSource source, int code, int arg1, string arg2, int arg3)
            : this(string.Format(GetResourceMessage(code), arg1, arg2, arg3), code, source)
        {
        }

        /// <summary>
        /// Copies the message and code of another DicomException under a new source; the given
        /// exception is not kept as InnerException.
        /// </summary>
        internal DicomException(DicomErrorSource source, DicomException inner)
            : this(inner.Message, inner.Code, source)
        {
        }

        /// <summary>
        /// Wraps any other exception with the fixed code 999 and that exception's message text,
        /// again without keeping it as InnerException.
        /// </summary>
        internal DicomException(DicomErrorSource source, Exception inner)
            : this(inner.Message, 999, source)
        {
        }

        public DicomException(int code) : this(GetResourceMessage(code), code, null)
        {
        }

        internal DicomException(int code, Exception inner) : this(GetResourceMessage(code), code, null, inner)
        {
        }

        internal DicomException(int code, long arg)
            : this(string.Format(GetResourceMessage(code), arg), code, null)
        {
        }

        internal DicomException(int code, long arg1, long arg2)
            : this(string.Format(GetResourceMessage(code), arg1, arg2), code, null)
        {
        }

        /// <summary>
        /// The detail goes after the formatted resource text, so a detail of "abc" adds " : 'abc'"
        /// to the end.
        /// </summary>
        internal DicomException(int code, long arg1, long arg2, string detail)
            : this(string.Format(GetResourceMessage(code), arg1, arg2) + " : '" + detail + "'", code, null)
        {
        }

        internal DicomException(int code, long arg1, string arg2, long arg3, long arg4)
            : this(string.Format(GetResourceMessage(code), arg1, arg2, arg3, arg4), code, null)
        {
        }

        public DicomException(int code, string val)
            : this(string.Format(GetResourceMessage(code), val), code, null)
        {
        }

        internal DicomException(int code, string arg1, string arg2)
            : this(string.Format(GetResourceMessage(code), arg1, arg2), code, null)
        {
        }

        internal DicomException(int code, string arg1, string arg2, string arg3)
            : this(string.Format(GetResourceMessage(code), arg1, arg2, arg3), code, null)
        {
        }

        internal DicomException(int code, string arg1, int arg2)
            : this(string.Format(GetResourceMessage(code), arg1, arg2), code, null)
        {
        }

        internal DicomException(int code, int arg1, int arg2, int arg3)
            : this(string.Format(GetResourceMessage(code), arg1, arg2, arg3), code, null)
        {
        }

        /// <summary>
        /// Same detail suffix as the two-number form, here after three integer arguments.
        /// </summary>
        internal DicomException(int code, int arg1, int arg2, int arg3, string detail)
            : this(string.Format(GetResourceMessage(code), arg1, arg2, arg3) + " : '" + detail + "'", code, null)
        {
        }
        #endregion

        #region Properties

        public object Tag
        {
            get
            {
                return _tag;
            }
            set
            {
                _tag = value;
            }
        }

        public int Code
        {
            get
            {
                return _code;
            }
        }

        /// <summary>
        /// Starts false and can only be set from inside this assembly.
        /// </summary>
        public bool CausedAbort
        {
            get
            {
                return _causedAbort;
            }
            internal set
            {
                _causedAbort = value;
            }
        }

        #endregion

        #region Internal

        /// <summary>
        /// Pads the code to at least three digits to form the key, so 57 gives "ID_ERR_057" and
        /// 1234 gives "ID_ERR_1234"; ResourceManager.GetString returns null for a key it lacks, and
        /// string.Format then throws ArgumentNullException in the constructors that format
        /// arguments.
        /// </summary>
        internal static string GetResourceMessage(int code)
        {
            string text;
            text = $"ID_ERR_{code:D3}";
            return Errors.ResourceManager.GetString(text);
        }

        #endregion
    }
}
