using System;
using System.Collections.Generic;
using System.ComponentModel;
using WelroVo.Enums;

namespace WelroVo.EventArguments
{
   /// <summary>
   /// Arguments for query and retrieve requests. The progress counters start at 0 and are only
   /// changed by the handler.
   /// </summary>
   public class QueryReceivedArgs : OperationBaseArgs
   {
      private Boolean m_ModificationsDone;
      private RetrieveType m_RetrieveType;
      private DicomAssociation m_InstanceAssociation;
      private readonly QueryRoot m_Root;
      private readonly QueryLevel m_Level;
      private Int32 m_NumberRemaining;
      private Int32 m_NumberFailed;
      private Int32 m_NumberWarning;
      private Int32 m_NumberCompleted;

      internal QueryReceivedArgs(DicomAssociation Association, QueryRoot Root, QueryLevel Level, DicomOperation Operation, RetrieveType RetrieveType, DicomCommand Incoming, Int32 Status)
         : base(Association, Operation, Incoming, Status)
      {
         // Defaults to the request association. A handler may swap it, but RequestAssociation
         // stays the one that responses go through.
         InstanceAssociation = Association;
         m_Root = Root;
         m_Level = Level;
         // Assigned through the setter so the handler can later override the value passed in here.
         this.RetrieveType = RetrieveType;
      }

      /// <summary>
      /// Query modifications is done by attaching to the QueryReceived event. Since this event is raised only once for the
      /// requested level, even when return is more than one instance, it is up to the query server to indicate when modification
      /// of the keys are completed. This is what this flag is used for.
      /// </summary>
      /// <remarks>
      /// This flag should be set AFTER all modifications have been done once
      /// </remarks>
      public Boolean ModificationsDone
      {
         get { return m_ModificationsDone; }
         set { m_ModificationsDone = value; }
      }

      /// <summary>
      /// If this query is a move server, this read only property returns the content of the 'Move Destination'
      /// tag from the request
      /// </summary>
      public String Destination
      {
         // Throws if Incoming or its DataSet is null. An absent tag yields whatever the
         // attribute's String returns.
         get { return Incoming.DataSet.GetAttributeByKeyword(Keyword.MoveDestination).String; }
      }

      /// <summary>
      /// Gets and sets whether ot not the query is a true move; i.e. instances are removed
      /// from the current database, or a copy that retains the original in the 
      /// originating data store
      /// </summary>
      /// <remarks>Only applicable for Move servers</remarks>
      public RetrieveType RetrieveType
      {
         get { return m_RetrieveType; }
         set { m_RetrieveType = value; }
      }

      /// <summary>
      /// This read/write property can be used to substitute the current 'live' association
      /// with a dummy entity 
      /// </summary>
      public DicomAssociation InstanceAssociation
      {
         get { return m_InstanceAssociation; }
         set { m_InstanceAssociation = value; }
      }

      /// <summary>
      /// Gets the requested Query/Retrieve root in a query/move operation
      /// </summary>
      public QueryRoot Root
      {
         get { return m_Root; }
      }

      /// <summary>
      /// Gets the query/move level for this operation
      /// </summary>
      public QueryLevel Level
      {
         get { return m_Level; }
      }

      /// <summary>
      /// Gets the result dataset of a query operation
      /// </summary>
      [EditorBrowsable(EditorBrowsableState.Never),
      Obsolete("This attribute has been replaced by ResultDataSet, as future uses include also successes")]
      public DicomDataSet Failures
      {
         // Same object as ResultDataSet, so reading this also creates that dataset on first
         // access.
         get { return ResultDataSet; }
      }

      /// <summary>
      /// Current number of instances remaining in the result for the current query
      /// </summary>
      public Int32 NumberRemaining
      {
         get { return m_NumberRemaining; }
         // These counters are neither checked nor kept consistent with each other. For example,
         // Remaining 5, Completed 3 and Failed 1 are all stored exactly as set.
         set { m_NumberRemaining = value; }
      }

      /// <summary>
      /// Determines the number of failed deliveries in the query result
      /// </summary>
      /// <remarks>
      /// 
      /// This value is initialiezd to 0 and should maintained by the client code
      /// 
      /// </remarks>
      public Int32 NumberFailed
      {
         get { return m_NumberFailed; }
         set { m_NumberFailed = value; }
      }

      /// <summary>
      /// Determines the number of warnings in the query result
      /// </summary>
      /// <remarks>
      /// 
      /// This value is initialiezd to 0 and should maintained by the client code
      /// 
      /// </remarks>
      public Int32 NumberWarning
      {
         get { return m_NumberWarning; }
         set { m_NumberWarning = value; }
      }

      /// <summary>
      /// Determines the number of completed deliveries in the query result
      /// </summary>
      /// <remarks>
      /// 
      /// This value is initialiezd to 0 and should maintained by the client code
      /// 
      /// </remarks>
      public Int32 NumberCompleted
      {
         get { return m_NumberCompleted; }
         set { m_NumberCompleted = value; }
      }

      /// <summary>
      /// Allows sending a response dataset for the query in progress, such as the result of a query
      /// operation or the current image being sent for a C-Move operation
      /// </summary>
      /// <param name="Data">Collection of dicom datasets in the response</param>
      /// <param name="Status">The response status of the operation</param>
      public void SendResponse(IEnumerable<DicomDataSet> Data, Int32 Status)
      {
         // Every response uses the request association and the original command, even if
         // InstanceAssociation was replaced.
         RequestAssociation.SendResponses(Incoming, Data, Status);
      }

      /// <summary>
      /// Allows sending a response dataset for the query in progress, such as the result of a query
      /// operation or the current image being sent for a C-Move operation
      /// </summary>
      /// <param name="Data">The response dataset</param>
      /// <param name="Status">The response status of the operation</param>
      public void SendResponse(DicomDataSet Data, Int32 Status)
      {
         RequestAssociation.SendSingleResponse(Incoming, Data, Status);
      }

      /// <summary>
      /// Sends a pending response
      /// </summary>
      /// <remarks>
      /// 
      /// Unlike the SendResponse(), this command sends a pending response with no accompanied dataset.
      /// The purpose of sending a pending message is to notify the service user that the operation is 
      /// still in progress.
      /// </remarks>
      public void SendPending()
      {
         // 65280 is 0xFF00, the DICOM pending status. No dataset and no error data are attached.
         RequestAssociation.SendStatus(65280, Incoming, null, null);
      }

      #region Private base implementation methods

      /// <summary>
      /// Appends one UID to the Failed SOP Instance UID List in ResultDataSet, creating that
      /// dataset if needed.
      /// </summary>
      internal void AddFailedInstance(UidString SOPInstanceUID)
      {
         DicomAttribute SOPInstanceList = ResultDataSet.GetAttributeByKeyword(Keyword.FailedSOPInstanceUIDList);
         ValidationTypes Level = ResultDataSet.ValidationTypes;
         // Validation is switched off while the value is rewritten, so a growing multi-value
         // string is not rejected. The previous level is restored afterwards.
         ResultDataSet.ValidationTypes = ValidationTypes.None;
         if (SOPInstanceList.ExistsWithValue)
         {
            // Values are joined with a backslash, the DICOM multi-value separator. For example,
            // "1.2.3" followed by "1.2.4" gives "1.2.3\1.2.4". Duplicate UIDs are appended again,
            // not merged.
            ResultDataSet.AddStringAttribute(Keyword.FailedSOPInstanceUIDList, SOPInstanceList.String + "\\" + UidString.ToStringValue(SOPInstanceUID)); 
         }
         else
         {
            ResultDataSet.AddStringAttribute(Keyword.FailedSOPInstanceUIDList, UidString.ToStringValue(SOPInstanceUID));
         }
         // This line is skipped if AddStringAttribute throws, which leaves validation switched
         // off.
         ResultDataSet.ValidationTypes = Level;
      }
      #endregion
   }
}
