/// <summary>
/// Keeps the resource cache passed to its constructor. The constructor sets nothing else, so the
/// page count and the float layout fields keep their zero defaults.
/// </summary>
internal class LayoutSettings {
    // Fields
    private int pageCount;
    private ResourceCache cache;
    private float left;
    private float top;
    private float right;
    private float bottom;
    private float width;
    private float height;
    private float scaleX;
    private float scaleY;
    private float offsetX;
    private float offsetY;
    private float spacing;
    private float zoom;
    private float resolution;

    // Methods
    internal LayoutSettings(ResourceCache cache) {
        this.cache = cache;
    }
}
