/*
 * Holds a single CancelPaint flag. The constructor sets it to false, so it reads false until
 * someone sets it to true.
 */
namespace WelroVo.EventArguments
{
    public class DrawStartEventArgs
    {
        private bool _cancelpaint;

        public DrawStartEventArgs()
        {
            this.CancelPaint = false;
        }
        public bool CancelPaint
        {
            get { return _cancelpaint; }
            set { _cancelpaint = value; }
        }
    }
}
