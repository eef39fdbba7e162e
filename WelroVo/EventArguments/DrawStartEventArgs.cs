/*
 * Lets a handler ask for painting to be skipped by setting CancelPaint, which starts false.
 */
namespace WelroVo.EventArguments
{
  public class DrawStartEventArgs
  {
    private bool cancelPaint;

    public DrawStartEventArgs()
    {
      this.CancelPaint = false;
    }

    public bool CancelPaint
    {
      get
      {
        return this.cancelPaint;
      }

      set
      {
        this.cancelPaint = value;
      }
    }
  }
}
