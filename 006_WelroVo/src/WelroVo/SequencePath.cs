/*
 * Tracks a position inside nested DICOM sequences of one data set as two parallel stacks: the
 * attributes entered and the item index chosen within each. The internal add and remove methods
 * push and pop these in step while a walk descends and returns, and Format renders the current
 * path.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WelroVo
{
   public class SequencePath
   {
      private readonly DicomDataSet dataSet;
      private readonly List<DicomAttribute> parentAttributes;
      private readonly List<int> parentSequenceItems;
      internal SequencePath (DicomDataSet dataSet)
      {
         this.dataSet = dataSet;
         this.parentAttributes = new List<DicomAttribute>();
         this.parentSequenceItems = new List<int>();
      }

      public DicomDataSet DataSet
      {
         get
         {
            return this.dataSet;
         }
      }

      public List<DicomAttribute> ParentAttributes
      {
         get
         {
            return this.parentAttributes;
         }
      }

      public List<int> ParentSequenceItems
      {
         get
         {
            return this.parentSequenceItems;
         }
      }

      /// <summary>
      /// The newest attribute is the one pointed at; this throws if no attribute has been added
      /// yet.
      /// </summary>
      public DicomAttribute TargetAttribute
      {
         get
         {
            return ParentAttributes.Last<DicomAttribute>();
         }
      }

      /// <summary>
      /// Basic takes {0}–{3} as patient, study, series and instance IDs. Parents is applied once
      /// per item index with {0} the tag and {1} the index. Bottom takes {0} as the target tag.
      /// With attributes A, B and item 3, it prints A with 3, then B as the target.
      /// </summary>
      public string Format(string Basic, string Parents, string Bottom)
      {
          StringBuilder sb = new StringBuilder();
          sb.AppendFormat(Basic, DataSet.PatientID, DataSet.StudyUID, DataSet.SeriesUID, DataSet.InstanceUID);
          for (int i = 0; i < ParentSequenceItems.Count; ++i)
          {
              sb.AppendFormat(Parents, ParentAttributes[i].GetTag(), ParentSequenceItems[i]);
          }
          sb.AppendFormat(Bottom, TargetAttribute.GetTag());
         return sb.ToString();
      }

      internal void AddParentAttribute (DicomAttribute attribute)
      {
         ParentAttributes.Add(attribute);
      }

      internal void AddSequenceItem (int item)
      {
         ParentSequenceItems.Add(item);
      }

      /// <summary>
      /// Throws on an empty stack, so each call must follow a matching add.
      /// </summary>
      internal void RemoveLastSequenceItem ()
      {
         ParentSequenceItems.RemoveAt(ParentSequenceItems.Count - 1);
      }

      internal void RemoveLastParentAttribute ()
      {
         ParentAttributes.RemoveAt(ParentAttributes.Count - 1);
      }
   }
}
