/*
 * Operation arguments for a received N-EVENT-REPORT: the base records the association, command and
 * status, and this class adds the event ID.
 */
namespace WelroVo.EventArguments
{
  using System.ComponentModel;

  using Enums;

  public class N_Event_ReportArgs : OperationBaseArgs
  {
    private readonly int eventId;

    /// <summary>
    /// The operation is always N_EVENT_REPORT here, whatever the command holds.
    /// </summary>
    internal N_Event_ReportArgs(DicomAssociation assoc, int eventID, DicomCommand request, int status)
      : base(assoc, DicomOperation.N_EVENT_REPORT, request, status)
    {
      this.eventId = eventID;
    }

    public int EventID
    {
      get
      {
        return this.eventId;
      }
    }

    /// <summary>
    /// Returns the same data set as Request.
    /// </summary>
    [System.Obsolete("Please use Request instead")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public DicomDataSet Data
    {
      get
      {
        return this.Request;
      }
    }
  }
}
