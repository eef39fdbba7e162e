/*
 * Holds the endpoint settings for an association, with AE titles kept in a wrapper that trims
 * surrounding spaces and compares by the trimmed text.
 */
using System;

internal class AssociationSettings
{
    internal AeTitle CalledAeTitle;
    internal AeTitle CallingAeTitle;
    internal AeTitle PeerAeTitle;
    internal string HostName;
    internal string ServerPort;
    internal int ConnectTimeout;
    internal int ReadTimeout;

    public AssociationSettings()
    {
    }

    /// <summary>
    /// Strings convert implicitly, so plain string assignments to these fields go through the
    /// constructor.
    /// </summary>
    internal class AeTitle
    {
        private readonly string tagString;

        #region Constructors

        private AeTitle(string IdString)
        {
            // Trimming at construction lets " A " and "A" compare equal, and a null string throws
            // here.
            tagString = IdString.Trim();
        }

        #endregion

        internal int Length
        {
            get { return tagString.Length; }
        }

        /// <summary>
        /// Returns the already trimmed text.
        /// </summary>
        public static implicit operator string(AeTitle title)
        {
            return title.tagString.Trim();
        }

        public static implicit operator AeTitle(string title)
        {
            return new AeTitle(title);
        }

        /// <summary>
        /// Ordinal, case-sensitive comparison of the trimmed values.
        /// </summary>
        public static bool operator ==(AeTitle left, AeTitle right)
        {
            return left.tagString == right.tagString;
        }

        public static bool operator !=(AeTitle left, AeTitle right)
        {
            return left.tagString != right.tagString;
        }

        /// <summary>
        /// The string side is trimmed before the comparison.
        /// </summary>
        public static bool operator ==(AeTitle left, string right)
        {
            return left.tagString == right.Trim();
        }

        public static bool operator !=(AeTitle left, string right)
        {
            return left.tagString != right.Trim();
        }

        /// <summary>
        /// Gives the same result as == for two titles, and false for a string or null.
        /// </summary>
        public override bool Equals(object obj)
        {
            AeTitle other = obj as AeTitle;
            return !ReferenceEquals(other, null) && other.tagString == tagString;
        }

        /// <summary>
        /// Hashes the trimmed text, which keeps it consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return tagString.GetHashCode();
        }
    }
}
