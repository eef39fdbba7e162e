/*
 * Carries an owner panel reference and an index that starts at -1 until a caller sets Index.
 */
using ceTe.BelleTor.Viewer;
internal class SlotInfo {
    // Fields
    internal ViewerPanel owner;
    private int state;
    private int index;
    private int count;

    // Methods
    internal SlotInfo() {
        this.index = -1;
    }

    // Properties
    internal int Index {
        get {
            return this.index;
        }
        set {
            this.index = value;
        }
    }
}
