/*
 * Event payload given to handlers when an association closes, exposing that association through a
 * read-only property.
 */
namespace WelroVo.EventArguments
{
  public class AssociationClosedArgs
  {
    private readonly DicomAssociation association;

    internal AssociationClosedArgs(DicomAssociation association)
    {
      this.association = association;
    }

    public DicomAssociation Association
    {
      get { return association; }
    }
  }
}
