namespace WelroVo.EventArguments
{
   /// <summary>
   /// Used for the argument that is passed on to the label or text object creation when generating a
   /// presentation state
   /// </summary>
   public class PSLabelCreatedArgs
   {
      /// <summary>
      /// All three properties are plain fields, null until they are set. Nothing is validated or
      /// copied on assignment.
      /// </summary>
      private DicomLabel m_Label;
      private DicomDataSet m_PresentationState;
      private DicomDataSet m_PresentationStateItem;

      /// <summary>
      /// Gets and sets the label/textobject that will be created in the presentation state
      /// </summary>
      public DicomLabel Label
      {
         get { return m_Label; }
         set { m_Label = value; }
      }

      /// <summary>
      /// Gets the root dataset of the presentation state being created
      /// </summary>
      public DicomDataSet PresentationState
      {
         get { return m_PresentationState; }
         set { m_PresentationState = value; }
      }

      /// <summary>
      /// Gets and or sets the dataset representing the label/textobject
      /// </summary>
      /// <remarks>
      /// 
      /// Attributes that should be set by the client code is the following based on the respective command
      ///    Text - TextValue
      ///    VOITextObject - BodyPartExamined, Laterality, AnatomicStructureSpaceOrRegionSequence, AnatomicRegionModifierSequence
      ///    
      /// Please see each attribute in the dataset for description of each attribute
      /// </remarks>
      public DicomDataSet PresentationStateItem
      {
         get { return m_PresentationStateItem; }
         // The handler may replace the whole item dataset or edit the one it was given.
         set { m_PresentationStateItem = value; }
      }
   }
}
