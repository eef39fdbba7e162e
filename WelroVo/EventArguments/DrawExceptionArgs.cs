/*
 * Reports an exception raised while drawing in a DicomViewer, along with an index. The viewer,
 * exception and index are fixed, and DrawExceptionOnViewer is the only value a handler can change.
 */
namespace WelroVo.EventArguments
{
  using System;

  public class DrawExceptionArgs
  {
    private readonly DicomViewer viewer;

    private readonly Exception exception;

    private readonly int index;

    private bool drawExceptionOnViewer;

    internal DrawExceptionArgs(DicomViewer viewer, int index, Exception e)
    {
      this.viewer = viewer;
      this.exception = e;
      // Defaults to true, so the flag stays set unless a handler clears it.
      this.DrawExceptionOnViewer = true;
      this.index = index;
    }

    public DicomViewer Viewer
    {
      get
      {
        return this.viewer;
      }
    }

    public Exception Exception
    {
      get
      {
        return this.exception;
      }
    }

    public int Index
    {
      get
      {
        return this.index;
      }
    }

    public bool DrawExceptionOnViewer
    {
      get
      {
        return this.drawExceptionOnViewer;
      }

      set
      {
        this.drawExceptionOnViewer = value;
      }
    }
  }
}
