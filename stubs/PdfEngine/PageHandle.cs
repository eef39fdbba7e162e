// Stand-in for the PDF engine's device context handle: it holds the Graphics of the device, set to
// work in device pixels, in place of a native device context.
using System;
using System.Drawing;
using System.Runtime.InteropServices;

internal struct PageHandle {
    // Fields
    private IntPtr graphics;

    // Methods
    /// <summary>
    /// The handle keeps the Graphics alive until Free is called.
    /// </summary>
    internal PageHandle(Graphics graphics) {
        graphics.PageUnit = GraphicsUnit.Pixel;
        this.graphics = GCHandle.ToIntPtr(GCHandle.Alloc(graphics));
    }

    internal void Free() {
        GCHandle.FromIntPtr(this.graphics).Free();
    }

    // Properties
    internal Graphics Graphics {
        get {
            return (Graphics)GCHandle.FromIntPtr(this.graphics).Target;
        }
    }
}
