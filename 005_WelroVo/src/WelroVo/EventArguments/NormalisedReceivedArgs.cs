/*
 * Adds nothing to the base except letting the caller pick the operation.
 */
namespace WelroVo.EventArguments
{
  using WelroVo.Enums;

  public class NormalisedReceivedArgs : OperationBaseArgs
  {
    /// <summary>
    /// Status comes before operation here, unlike in the base constructor.
    /// </summary>
    internal NormalisedReceivedArgs(DicomAssociation assoc, int status, DicomOperation operation, DicomCommand arg)
      : base(assoc, operation, arg, status)
    {
    }
  }
}
