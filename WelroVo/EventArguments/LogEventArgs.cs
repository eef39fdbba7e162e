namespace WelroVo.EventArguments
{
    /// <summary>
    /// Information supplied to observers when logging occurs
    /// </summary>
    public class LogEventArgs
    {
        /// <summary>
        /// Fields are set only by the internal constructor, so an entry cannot change after
        /// handlers receive it.
        /// </summary>
        readonly int _level;
        readonly string _source;
        readonly string _text;
        /// <summary>
        /// Arguments are stored as given, with no null check on Source or Text.
        /// </summary>
        internal LogEventArgs(int Level, string Source, string Text)
        {
            this._level = Level;
            this._source = Source;
            this._text = Text;
        }
        /// <summary>
        /// Debug level of this log entry
        /// </summary>
        public int Level
        {
            get
            {
                return _level;
            }
        }
        /// <summary>
        /// The text describing the cause of this log entry
        /// </summary>
        public string Source // Source of logging entry
        {
            get
            {
                return _source;
            }
        }
        /// <summary>
        /// The text logged
        /// </summary>
        public string Text
        {
            get
            {
                return _text;
            }
        }
    }
}
