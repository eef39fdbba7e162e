using System.Collections.ObjectModel;

namespace WelroVo
{
    /// <summary>
    /// Encapsulates a collection of <see cref="DicomAssociation"/>.
    /// </summary>
    public class DicomAssociationCollection : Collection<DicomAssociation>
    {
        /// <summary>
        /// Caller-owned data. The collection never reads it, and it has no effect on the items.
        /// </summary>
        private object tag;

        /// <summary>
        /// Gets or sets the area where you tag your own data. No other property effects the collection.
        /// </summary>
        public object Tag
        {
            get => tag;
            set => tag = value;
        }
    }
}
