/*
 * A read-only record of a message string, its integer level and the DicomAssociation it belongs
 * to. Only code in this assembly can build it, and the constructor takes level before message.
 */
namespace WelroVo.EventArguments
{
    public class InfoMessageArgs
    {
        private readonly string _message;
        private readonly int _iLevel;
        private readonly DicomAssociation _eAss;
        internal InfoMessageArgs(int level, string message, DicomAssociation association)
        {
            this._message = message;
            this._iLevel = level;
            this._eAss = association;
        }

        public string Message
        {
            get { return _message; }
        }
        public int Level
        {
            get { return _iLevel; }
        }

        public DicomAssociation Association
        {
            get { return _eAss; }
        }
    }
}
