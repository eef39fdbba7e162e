using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WelroVo
{
    /// <summary>
    /// This class represents a hierarchy with respect to a sequence. SequencePath
    /// objects are accessible through the <see cref="DicomDataSetEventArgs">DicomDataSetEventArgs</see>
    /// instance in all sequence-related events tht are tied to a reference to a specific DICOM sequence. 
    /// The TargetAttribute property gets the actual sequence attribute, which is the last element of the
    /// <see cref="ParentAttributes">ParentAttributes</see> collection. Additionally,
    /// it gets the stack of sequences in case of 
    /// nested sequences through the <see cref="ParentAttributes">ParentAttributes</see> and <see cref="ParentSequenceItems">ParentSequenceItems</see>
    /// properties. The <see cref="ParentAttributes">ParentAttributes</see> collection has the sequence
    /// object of each item as an element and the <see cref="ParentSequenceItems">ParentSequenceItems</see> collection
    /// has the zero-based item position into the corresponding sequence. The Format function provides shortcuts to 
    /// format this hierarchy into a string.
    /// </summary>
    public class SequencePath
    {
        private readonly DicomDataSet ds;
        private readonly List<DicomAttribute> _parentattributes;
        private readonly List<int> _parentsequenceitems;

        /// <summary>
        /// Both lists start empty; the path is built by the internal add and remove calls while
        /// sequences are walked.
        /// </summary>
        internal SequencePath(DicomDataSet ds)
        {
            this.ds = ds;
            _parentattributes = new List<DicomAttribute>();
            _parentsequenceitems = new List<int>();
        }

        /// <summary>
        /// Gets the DicomDataSet in which the sequence the event is accessing resides.
        /// </summary>
        public DicomDataSet DataSet
        {
            get { return ds; }
        }

        /// <summary>
        /// Gets the collection of sequence attributes. The first element is the top-most sequence,
        /// the last element the inner most. Both indicate the actual hierarchy of the sequence starting
        /// at the event-related sequence.
        /// </summary>
        public List<DicomAttribute> ParentAttributes
        {
            get { return _parentattributes; }
        }

        /// <summary>
        /// Gets the collection of zero-based item indices (item positions) in the parent sequences. 
        /// The first element is the top-most sequence,
        /// the last element the inner most.
        /// </summary>
        public List<int> ParentSequenceItems
        {
            get { return _parentsequenceitems; }
        }

        /// <summary>
        /// Gets the sequence attribute hat the event is related to.
        /// </summary>
        public DicomAttribute TargetAttribute
        {
            // This is the innermost sequence, since attributes are added outermost first.
            get { return ParentAttributes.Last(); }
        }

        /// <summary>
        /// Formats the sequence context in terms of the patient, study series and instance UID, concluding with 
        /// the context specification of the relevant sequence. You need to pass a format specifier for each part.
        /// For the context portion, item indices and group element tags are supplied: {0} - patient ID, {1} - study UID,
        /// {2} - series UID, {3} - instance UID; for the parent portion: {0} - element group/tag, {1} - item index.
        /// </summary>
        /// <param name="Basic">A format specifier for the context portion.</param>
        /// <param name="Parents">A format specifier for the parent portion - attribute group/element tag and 0 based item index.</param>
        /// <param name="Bottom">A format specifier for the bottom portion - the sequence group/element attribute.</param>
        public string Format(string Basic, string Parents, string Bottom)
        {
            var sb = new StringBuilder();
            // Basic receives four arguments in order: patient ID, study UID, series UID, instance
            // UID. Placeholders beyond {3} throw a FormatException.
            sb.AppendFormat(Basic, this.DataSet.PatientID,
                              this.DataSet.StudyUID,
                              this.DataSet.SeriesUID,
                              this.DataSet.InstanceUID);

            // The loop is bounded by ParentSequenceItems, not ParentAttributes, so each item index
            // pairs with the attribute at the same position. ParentAttributes must hold at least
            // as many entries, or indexing it throws.
            for (int i = 0; i < this.ParentSequenceItems.Count; ++i)
                sb.AppendFormat(Parents, this.ParentAttributes[i].GetTag(), this.ParentSequenceItems[i]);

            // TargetAttribute calls Last(), so an empty ParentAttributes makes this throw; Format
            // needs at least one attribute recorded.
            sb.AppendFormat(Bottom, this.TargetAttribute.GetTag());
            return sb.ToString();
        }

        internal void AddParentAttribute(DicomAttribute t)
        {
            ParentAttributes.Add(t);
        }

        internal void AddParentSequenceItem(int i)
        {
            ParentSequenceItems.Add(i);
        }

        internal void RemoveLastParentSequenceItem()
        {
            // Callers must pop in the reverse order of pushing. Calling this on an empty list
            // throws ArgumentOutOfRangeException.
            ParentSequenceItems.RemoveAt(ParentSequenceItems.Count - 1);
        }

        internal void RemoveLastParentAttribute()
        {
            // Same rule as for items: each removal undoes the latest AddParentAttribute, and an
            // empty list throws.
            ParentAttributes.RemoveAt(ParentAttributes.Count - 1);
        }
    }
}
