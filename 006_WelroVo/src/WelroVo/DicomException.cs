/*
 * Defines the library's error type, which carries a numeric code, an optional logging context, a
 * caller-set tag and an abort flag. Every constructor chains into one of two private constructors,
 * which store the code and context and log the text as an error. Message text comes from
 * LookupMessage, which maps the code to a resource string. The overloads then fill that string's
 * placeholders with string.Format, so each template must reference no more arguments than its
 * overload passes.
 */
using System;
using System.Text;

namespace WelroVo
{
    [Serializable]
    public class DicomException : System.Exception
    {
        internal const int MaxCount = 1000;

        /// <summary>
        /// Context the error is logged against; null when a code-only constructor was used.
        /// </summary>
        internal ErrorContext source;
        private object _tag;
        private readonly int _code;
        private bool _causedAbort;

        /// <summary>
        /// Each exception is logged when it is created, as "***ERROR*** " followed by the code and
        /// message, so building one writes a log entry even if it is never thrown.
        /// </summary>
        private DicomException(string message, int code, ErrorContext logObject)
            : base(message)
        {
            _code = code;
            source = logObject;
            Logger.LogMessage((Internal.Loggable)source, Enums.LogLevel.L_ERROR, "***ERROR*** " + code + " " + message);
        }

        /// <summary>
        /// Same as the other private constructor, but keeps the given exception as InnerException.
        /// </summary>
        private DicomException(string message, int code, ErrorContext logObject, Exception innerException)
            : base(message, innerException)
        {
            _code = code;
            source = logObject;
            Logger.LogMessage((Internal.Loggable)source, Enums.LogLevel.L_ERROR, "***ERROR*** " + code + " " + message);
        }

        internal DicomException(ErrorContext LogObject, int code)
            : this(LookupMessage(code), code, LogObject)
        {
        }

        internal DicomException(ErrorContext LogObject, int code, int val)
            : this(string.Format(LookupMessage(code), val), code, LogObject)
        {
        }

        internal DicomException(ErrorContext LogObject, int code, int val0, int val1)
            : this(string.Format(LookupMessage(code), val0, val1), code, LogObject)
        {
        }

        internal DicomException(ErrorContext LogObject, int code, string val)
            : this(string.Format(LookupMessage(code), val), code, LogObject)
        {
        }

        internal DicomException(ErrorContext LogObject, int code, string val, Exception ex)
            : this(string.Format(LookupMessage(code), val), code, LogObject, ex)
        {
        }

        internal DicomException(ErrorContext LogObject, int code, string val0, string val1)
            : this(string.Format(LookupMessage(code), val0, val1), code, LogObject)
        {
        }

        internal DicomException(ErrorContext LogObject, int code, string val0, int val1)
            : this(string.Format(LookupMessage(code), val0, val1), code, LogObject)
        {
        }

        internal DicomException(ErrorContext LogObject, int code, ushort val0, ushort val1, uint val2)
            : this(string.Format(LookupMessage(code), val0, val1, val2), code, LogObject)
        {
        }

        internal DicomException(ErrorContext LogObject, int code, int val0, string val1, int val2)
            : this(string.Format(LookupMessage(code), val0, val1, val2), code, LogObject)
        {
        }

        /// <summary>
        /// Copies the message and code of an existing DicomException and logs them again under a
        /// new context.
        /// </summary>
        internal DicomException(ErrorContext LogObject, DicomException ex)
            : this(ex.Message, ex.Code, LogObject)
        {
        }

        /// <summary>
        /// Any other exception is wrapped by copying only its message, under the fixed code 999.
        /// </summary>
        internal DicomException(ErrorContext LogObject, Exception ex)
            : this(ex.Message, 999, LogObject)
        {
        }

        public DicomException(int code)
            : this(LookupMessage(code), code, null)
        {
        }

        internal DicomException(int code, Exception ex)
            : this(LookupMessage(code), code, null, ex)
        {
        }

        internal DicomException(int code, long val)
            : this(string.Format(LookupMessage(code), val), code, null)
        {
        }

        internal DicomException(int code, long val0, long val1)
            : this(string.Format(LookupMessage(code), val0, val1), code, null)
        {
        }

        /// <summary>
        /// Appends the string argument in quotes after the formatted text, e.g. values 1, 2 and "x"
        /// give the filled template followed by " : 'x'".
        /// </summary>
        internal DicomException(int code, long val0, long val1, string val2)
            : this(string.Format(LookupMessage(code), val0, val1) + " : '" + val2 + "'", code, null)
        {
        }

        internal DicomException(int code, long val0, string val1, long val2, long val3)
            : this(string.Format(LookupMessage(code), val0, val1, val2, val3), code, null)
        {
        }

        public DicomException(int code, string val)
            : this(string.Format(LookupMessage(code), val), code, null)
        {
        }

        internal DicomException(int code, string val0, string val1)
            : this(string.Format(LookupMessage(code), val0, val1), code, null)
        {
        }

        internal DicomException(int code, string val0, string val1, string val2)
            : this(string.Format(LookupMessage(code), val0, val1, val2), code, null)
        {
        }

        internal DicomException(int code, string val0, int val1)
            : this(string.Format(LookupMessage(code), val0, val1), code, null)
        {
        }

        internal DicomException(int code, int val0, int val1, int val2)
            : this(string.Format(LookupMessage(code), val0, val1, val2), code, null)
        {
        }

        /// <summary>
        /// Three numbers fill the template, and the string is appended as " : 'text'".
        /// </summary>
        internal DicomException(int code, int val0, int val1, int val2, string val3)
            : this(string.Format(LookupMessage(code), val0, val1, val2) + " : '" + val3 + "'", code, null)
        {
        }
        /// <summary>
        /// Gets or sets an object associated with this error.
        /// </summary>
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
        /// <summary>
        /// Returns the Code associated with this Exception. Use the Errors class (in the
        /// Resources namespace) to get a text value associated with this code.
        /// </summary>
        public int Code
        {
            get
            {
                return _code;
            }
        }

        /// <summary>
        /// Gets a value indicating if the error caused an abort.
        /// </summary>
        public bool CausedAbort
        {
            get
            {
                return _causedAbort;
            }
            // Only code inside the library can mark the error as having caused an abort.
            internal set
            {
                _causedAbort = value;
            }
        }
        #region private functions
        /// <summary>
        /// Builds the resource key with at least three digits: code 7 gives "ID_ERR_007", code 557
        /// gives "ID_ERR_557" and code 1234 gives "ID_ERR_1234". The ResourceManager returns the
        /// string for the current UI culture, or null when no resource has that key.
        /// </summary>
        internal static String LookupMessage(int code)
        {
            string s = string.Format("ID_ERR_{0:D3}", code);
            return (Resources.Errors.ResourceManager.GetString(s));
        }
        #endregion
    }
}
