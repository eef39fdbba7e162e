/// <summary>
/// Tree node built from a native handle. The constructor calls NativeMethods.GetText with a null
/// buffer to get a size and allocates that much native memory. It then reads the text into that
/// memory, copies it into Text as a UTF-16 string and frees the buffer.
/// </summary>
internal class NativeTreeNode : System.Windows.Forms.TreeNode {
    // Fields
    private unsafe void* handle;

    // Methods
    internal unsafe NativeTreeNode(void* handle) {
        this.handle = handle;
        void* buffer = null;
        int length = (int)NativeMethods.GetText(handle, null, 0);
        buffer = NativeMethods.AllocateMemory((uint)length);
        NativeMethods.GetText(this.handle, buffer, (uint)length);
        System.IntPtr ptr = new System.IntPtr(buffer);
        this.Text = System.Runtime.InteropServices.Marshal.PtrToStringUni(ptr);
        NativeMethods.FreeMemory(buffer);
    }

    // Properties
    internal unsafe void* NativeHandle {
        get {
            return this.handle;
        }
    }
}
