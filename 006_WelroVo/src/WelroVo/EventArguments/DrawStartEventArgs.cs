namespace WelroVo.EventArguments
{
    /// <summary>Provides information regarding the start of a Draw operation</summary>
    public class DrawStartEventArgs
    {
        bool cancelPaint;

        /// <summary>Default constructor</summary>
        public DrawStartEventArgs()
        {
            // Painting proceeds unless a handler sets CancelPaint to true.
            CancelPaint = false;
        }

        /// <summary>Optionally cancels the draw operation before it starts</summary>
        public bool CancelPaint { get { return cancelPaint; } set { cancelPaint = value; } }
    }
}
