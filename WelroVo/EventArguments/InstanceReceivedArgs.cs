/*
 * C-STORE arguments that expose the request data set as the received instance.
 */
namespace WelroVo.EventArguments
{
  using Enums;

  public class InstanceReceivedArgs : OperationBaseArgs
  {
    internal InstanceReceivedArgs(DicomAssociation assoc, DicomCommand request, int status)
      : base(assoc, DicomOperation.C_STORE, request, status)
    {
    }

    public DicomDataSet Instance
    {
      get
      {
        return this.Request;
      }
    }

    /// <summary>
    /// Reaches through Request to Incoming.DataSet.IdentifierDataSet, so it needs a command with a
    /// data set, and returns that data set's filePath.
    /// </summary>
    public string ReceivedFilename
    {
      get
      {
        return this.Instance.filePath;
      }
    }
  }
}
