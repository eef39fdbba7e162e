// Stand-in for the PDF engine's native helpers: the device capabilities of a PageHandle, and the
// text of a native item (a GCHandle to its string here) copied into memory the caller frees.
using System;
using System.Drawing;
using System.Runtime.InteropServices;

internal static class NativeMethods {
    /// <summary>
    /// Answers the GetDeviceCaps indexes the print code asks for: 8 and 10 the printable size and
    /// 110 and 111 the paper size in pixels, 88 and 90 the pixels per inch, and 0 for the rest,
    /// such as the hard margins 112 and 113, which this device does not have.
    /// </summary>
    internal static unsafe int GetDeviceCaps(PageHandle* page, int index) {
        Graphics graphics = page->Graphics;
        RectangleF area = graphics.VisibleClipBounds;
        switch (index) {
            case 8:
            case 110:
                return (int)area.Width;
            case 10:
            case 111:
                return (int)area.Height;
            case 88:
                return (int)graphics.DpiX;
            case 90:
                return (int)graphics.DpiY;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Returns the bytes the text needs with its terminating null, and copies at most size bytes
    /// of it when a buffer is given.
    /// </summary>
    internal static unsafe uint GetText(void* item, void* buffer, uint size) {
        string text = (string)GCHandle.FromIntPtr((IntPtr)item).Target + "\0";
        uint needed = (uint)text.Length * 2;
        if (buffer != null) {
            fixed (char* chars = text) {
                Buffer.MemoryCopy(chars, buffer, size, Math.Min(size, needed));
            }
        }
        return needed;
    }

    internal static unsafe void* AllocateMemory(uint size) {
        return (void*)Marshal.AllocHGlobal((int)size);
    }

    internal static unsafe void FreeMemory(void* buffer) {
        Marshal.FreeHGlobal((IntPtr)buffer);
    }
}
