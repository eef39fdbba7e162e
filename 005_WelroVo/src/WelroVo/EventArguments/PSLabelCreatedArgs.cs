/*
 * Settable holder linking a created DicomLabel to two data sets, a presentation state and an item
 * of it; all three stay null until assigned.
 */
namespace WelroVo.EventArguments
{
  public class PSLabelCreatedArgs
  {
    private DicomLabel dicomLabel;

    private DicomDataSet image;

    private DicomDataSet psDataSet;

    public DicomLabel Label
    {
      get
      {
        return this.dicomLabel;
      }

      set
      {
        this.dicomLabel = value;
      }
    }

    /// <summary>
    /// Backed by the field named image, while PresentationStateItem uses psDataSet.
    /// </summary>
    public DicomDataSet PresentationState
    {
      get
      {
        return this.image;
      }

      set
      {
        this.image = value;
      }
    }

    public DicomDataSet PresentationStateItem
    {
      get
      {
        return this.psDataSet;
      }

      set
      {
        this.psDataSet = value;
      }
    }
  }
}
