using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WelroVo
{
    /// <summary>
    /// Provides operations on <see cref="DicomDataSet"/>s for working with <see cref="DicomAttribute"/> sequences.
    /// </summary>
    public class SequencePath
    {
        private readonly DicomDataSet dataSet;
        private readonly List<DicomAttribute> parentAttributes;
        private readonly List<int> parentSequenceItems;

        internal SequencePath(DicomDataSet dataSet)
        {
            this.dataSet = dataSet;
            this.parentAttributes = new List<DicomAttribute>();
            this.parentSequenceItems = new List<int>();
        }

        /// <summary>
        /// The data set containing the sequence path
        /// </summary>
        public DicomDataSet DataSet
		{
			get
			{
                return this.dataSet;
			}
		}

        /// <summary>
        /// A list of the parent attributes for the target attribute.
        /// </summary>
		public List<DicomAttribute> ParentAttributes
		{
			get
			{
                // The live list is returned, so callers' changes alter the path itself.
                return this.parentAttributes;
			}
		}

        /// <summary>
        /// A list of the parent sequence item for the target attribute.
        /// </summary>
		public List<int> ParentSequenceItems
        {
			get
			{
                return this.parentSequenceItems;
			}
		}

        /// <summary>
        /// The final target attribute in the sequence tree
        /// </summary>
		public DicomAttribute TargetAttribute
		{
			get
			{
				// The target is the last pushed attribute, so ParentAttributes holds one more
				// entry than ParentSequenceItems once the path is complete. Last throws
				// InvalidOperationException when no attribute has been pushed.
				return this.ParentAttributes.Last<DicomAttribute>();
			}
        }

        /// <summary>
        /// Generate a formatted string representing the endpoint of the sequence search.  Items are represented by format strings.
        /// </summary>
        /// <param name="Basic">The format string for the patient ID, studyUID, seriesUID and instanceUID are provided in that order.
        /// "{0}\{1}\{2}\{3}" will produce something like "10101010\1.2.3.4.5.10.20.20.10\2.3.4.5.6.20.10.10.5\5.6.7.8.9.20.10.20.10"</param>
        /// <param name="Parents">The format string for the parent attribute's tag string and sequence item number.  
        /// "({0},{1})" will produce something like "(0008,1140) 10 (0008,1155) 12"</param>
        /// <param name="Bottom">The format string for the final single element value.  "(0008,0016) {0})" will produce something like "(0008,0016) 1.2.840.10008.6.10.109.109.8.109"</param>
        /// <returns>A string representation of the sequence path.</returns>
        public string Format(string Basic, string Parents, string Bottom)
		{
            StringBuilder STtbl = new StringBuilder();
            STtbl.AppendFormat(Basic, this.DataSet.PatientID, this.DataSet.StudyUID, this.DataSet.SeriesUID, this.DataSet.InstanceUID);
            // The loop counts items, not attributes, so with three attributes and two items it
            // writes two parent pairs and leaves the third attribute for Bottom. ParentAttributes
            // must have at least as many entries as ParentSequenceItems, or indexing throws.
            for (int index = 0; index < this.ParentSequenceItems.Count; index++) STtbl.AppendFormat(Parents, this.ParentAttributes[index].GetTagValue(), this.ParentSequenceItems[index]);
            // Bottom receives only the tag value as {0}; any higher placeholder throws
            // FormatException, as does anything above {1} in Parents or {3} in Basic.
            STtbl.AppendFormat(Bottom, this.TargetAttribute.GetTagValue());
            return STtbl.ToString();
		}

        internal void PushAttribute(DicomAttribute attribute)
        {
            this.ParentAttributes.Add(attribute);
        }

        internal void PushItem(int item)
        {
            this.ParentSequenceItems.Add(item);
        }

        /// <summary>
        /// Pops mirror pushes in reverse order; popping an empty list throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal void PopItem()
        {
            this.ParentSequenceItems.RemoveAt(this.ParentSequenceItems.Count - 1);
        }

        /// <summary>
        /// Same rule as PopItem: call only after a matching PushAttribute.
        /// </summary>
        internal void PopAttribute()
        {
            this.ParentAttributes.RemoveAt(this.ParentAttributes.Count - 1);
        }
    }
}
