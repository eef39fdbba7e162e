using System;
using System.ComponentModel;
using WelroVo.Enums;

namespace WelroVo.EventArguments
{
   /// <summary>
   /// Common base for operation event arguments. It holds the association, the operation, the
   /// incoming command, the status, a lazily created result dataset and an errors dataset.
   /// </summary>
   public class OperationBaseArgs : EventArgs
   {
      private DicomDataSet m_ResultDataSet;
      private DicomCommand m_Incoming;
      private readonly DicomAssociation m_RequestAssociation;
      private readonly DicomOperation m_Operation;
      private int m_Status;
      private readonly DicomDataSet m_Errors;

      internal OperationBaseArgs(DicomAssociation Association, DicomOperation Operation, DicomCommand Incoming, int Status)
      {
         this.Status = Status;
         m_RequestAssociation = Association;
         m_Operation = Operation;
         this.Incoming = Incoming;
         // The errors dataset is created with validation off, so handlers can add attributes to it
         // without checks. It is readonly; callers fill it but cannot replace it.
         m_Errors = new DicomDataSet(ValidationTypes.None);
      }

      internal DicomCommand Incoming
      {
         get { return m_Incoming; }
         set { m_Incoming = value; }
      }

      /// <summary>
      /// Gets the presentation context Id for the message received by the client
      /// </summary>
      public byte PresentationContextId
      {
         get { return Incoming.Priority; }
      }

      /// <summary>
      /// Gets a request side associaion object for the current association
      /// </summary>
      public DicomAssociation RequestAssociation
      {
         get { return m_RequestAssociation; }
      }

      /// <summary>
      /// Gets the the request dataset
      /// </summary>
      public DicomDataSet Request
      {
         // Throws if Incoming or its DataSet is null, because there is no null check here.
         get { return Incoming.DataSet.IdentifierDataSet; }
      }


      /// <summary>
      /// Gets the Command dataset associated with the service
      /// </summary>
      public DicomDataSet Command
      {
         get { return Incoming.DataSet; }
      }

      /// <summary>
      /// Kept only as an alias for RequestAssociation, and hidden from IntelliSense.
      /// </summary>
      [Obsolete("Please use RequestAssociation instead"),
      EditorBrowsable(EditorBrowsableState.Never)]
      public DicomAssociation Association
      {
         get { return RequestAssociation;}
      }

      /// <summary>
      /// Gets the currently executing operation
      /// </summary>
      public DicomOperation Operation
      {
         get { return m_Operation; }
      }

      /// <summary>
      /// Gets and sets the operation status
      /// </summary>
      /// <remarks>
      /// 
      /// Please refer to PS 3.7, Table 9-17 - General Status Codes and Annex C for the list of statuses that
      /// may be returned for each of the DICOM Command Requests
      /// 
      /// </remarks>
      public int Status
      {
         get { return m_Status; }
         // There is no range check, so any int is stored as given and passed on as the status.
         set { m_Status = value; }
      }

      /// <summary>
      /// Gets and sets the result dataset, which is created on first access
      /// </summary>
      public DicomDataSet ResultDataSet
      {
         get
         {
            // Created on first read, so reading this property never returns null. Setting it to
            // null only makes the next read build a new, empty dataset.
            if (m_ResultDataSet == null)
               m_ResultDataSet = new DicomDataSet();

            return m_ResultDataSet;
         }
         set
         {
            m_ResultDataSet = value;
         }
      }

      /// <summary>
      /// Gets the errors dataset
      /// </summary>
      public DicomDataSet Errors
      {
         get { return m_Errors; }
      }
   }
}
