/*
 * Immutable carrier for an informational message, its integer level and the association it
 * concerns, all set once by the internal constructor and read through get-only properties.
 */
namespace WelroVo.EventArguments
{
  public class InfoMessageArgs
  {
    private readonly string message;

    private readonly int level;

    private readonly DicomAssociation association;

    /// <summary>
    /// The level comes first and the message second, which is not the order the fields are declared
    /// in.
    /// </summary>
    internal InfoMessageArgs(int level, string message, DicomAssociation association)
    {
      this.message = message;
      this.level = level;
      this.association = association;
    }

    public string Message
    {
      get
      {
        return this.message;
      }
    }

    public int Level
    {
      get
      {
        return this.level;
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
