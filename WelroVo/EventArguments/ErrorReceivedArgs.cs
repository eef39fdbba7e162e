/*
 * Immutable pairing of an exception with the DicomAssociation it arose on, both set by the
 * internal constructor.
 */
namespace WelroVo.EventArguments
{
  using System;

  public class ErrorReceivedArgs
  {
    private readonly Exception error;

    private readonly DicomAssociation association;

    /// <summary>
    /// Neither argument is checked, so either may be null.
    /// </summary>
    internal ErrorReceivedArgs(Exception error, DicomAssociation association)
    {
      this.error = error;
      this.association = association;
    }

    public Exception Error
    {
      get
      {
        return this.error;
      }
    }

    public DicomAssociation Association
    {
      get
      {
        return this.association;
      }
    }
  }
}
