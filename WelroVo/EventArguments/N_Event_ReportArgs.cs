/*
 * Event arguments for an N-EVENT-REPORT: the base is always given DicomOperation.N_EVENT_REPORT,
 * and the only thing added is the caller's event identifier.
 */
using System;
using System.ComponentModel;
using WelroVo.Enums;

namespace WelroVo.EventArguments
{
   public class N_Event_ReportArgs : OperationBaseArgs
   {
      private readonly Int32 m_EventId;

      internal N_Event_ReportArgs(DicomAssociation Association, Int32 EventID, DicomCommand Incoming, Int32 Status)
         : base(Association, DicomOperation.N_EVENT_REPORT, Incoming, Status)
      {
         m_EventId = EventID;
      }

      /// <summary>
      /// Gets the event identifier
      /// </summary>
      public Int32 EventID
      {
         get { return m_EventId; }
      }

      /// <summary>
      /// Gets the requested data
      /// </summary>
      [EditorBrowsable(EditorBrowsableState.Never),
       Obsolete("Please use Request instead")]
      public DicomDataSet Data
      {
         // Forwards to Request, so this reads the identifier dataset nested inside the incoming
         // command's dataset.
         get { return Request; }
      }

   }
}
