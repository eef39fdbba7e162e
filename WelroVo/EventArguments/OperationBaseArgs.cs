/*
 * Common state for a received DICOM operation: the association, the operation kind, the incoming
 * command and a status, set by the internal constructor. Request, Command and
 * PresentationContextId are read from the incoming command, not stored separately, so they follow
 * any later change to Incoming. Status, Incoming and ResultDataSet can change after construction,
 * while the association, operation and Errors data set stay fixed.
 */
namespace WelroVo.EventArguments
{
  using System;
  using System.ComponentModel;

  using Enums;

  public class OperationBaseArgs : EventArgs
  {
    private DicomDataSet resultDataSet;

    private DicomCommand arguments;

    private readonly DicomAssociation association;

    private readonly DicomOperation operation;

    private int status;

    private readonly DicomDataSet errors;

    internal OperationBaseArgs(DicomAssociation assoc, DicomOperation operation, DicomCommand arg, int operationStatus)
    {
      this.Status = operationStatus;
      this.association = assoc;
      this.operation = operation;
      this.Incoming = arg;
      // Errors is created here with ValidationTypes.None and never replaced, so every read returns
      // this same non-null instance.
      this.errors = new DicomDataSet(ValidationTypes.None);
    }

    internal DicomCommand Incoming
    {
      get
      {
        return this.arguments;
      }

      set
      {
        this.arguments = value;
      }
    }

    /// <summary>
    /// Reads the command's Priority byte; this throws if Incoming is null.
    /// </summary>
    public byte PresentationContextId
    {
      get
      {
        return this.Incoming.Priority;
      }
    }

    public DicomAssociation RequestAssociation
    {
      get
      {
        return this.association;
      }
    }

    /// <summary>
    /// The request data set is the command data set's identifier data set, not a separate field.
    /// </summary>
    public DicomDataSet Request
    {
      get
      {
        return this.Incoming.DataSet.IdentifierDataSet;
      }
    }

    public DicomDataSet Command
    {
      get
      {
        return this.Incoming.DataSet;
      }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [System.Obsolete("Please use RequestAssociation instead")]
    public DicomAssociation Association
    {
      get
      {
        return this.RequestAssociation;
      }
    }

    public DicomOperation Operation
    {
      get
      {
        return this.operation;
      }
    }

    public int Status
    {
      get
      {
        return this.status;
      }

      set
      {
        this.status = value;
      }
    }

    public DicomDataSet ResultDataSet
    {
      get
      {
        // An empty data set is created on the first read, and again after null is assigned, so
        // this getter never returns null.
        if (this.resultDataSet == null)
        {
          this.resultDataSet = new DicomDataSet();
        }

        return this.resultDataSet;
      }

      set
      {
        this.resultDataSet = value;
      }
    }

    public DicomDataSet Errors
    {
      get
      {
        return this.errors;
      }
    }
  }
}
