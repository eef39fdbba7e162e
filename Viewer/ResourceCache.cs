/*
 * Cache of disposable resources stored in an array by index. A queue holds indices in cache order,
 * and a list holds pinned indices that Trim must keep. Trim evicts from the front of the queue and
 * sends pinned entries to the back. Dispose releases every cached item.
 */
using ceTe.BelleTor.Viewer;
using System;
using System.Diagnostics;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

internal partial class ResourceCache : IDisposable {
    // Fields
    private CachedResource[] items;
    private RenderState renderState;
    private PageLoader loader;
    private int capacity;
    private int count;
    private Process process;
    private Queue<int> order;
    private List<int> pinned;

    // Methods
    [return: MarshalAs(UnmanagedType.U1)]
    internal bool IsCached(int index) {
        return this.items[index] != null;
    }

    internal void Unpin(int index) {
        // The pinned list is changed under the lock on this instance; unpinning an index that is
        // not pinned does nothing.
        Monitor.Enter(this);
        if (this.pinned.Contains(index)) {
            this.pinned.Remove(index);
        }
        Monitor.Exit(this);
    }

    private void ReleaseUnmanaged() {
    }

    private void ReleaseAll() {
        for (int i = 0; i < this.items.Length; i++) {
            if (this.items[i] != null) {
                IDisposable disposable = this.items[i];
                if (disposable != null) {
                    disposable.Dispose();
                }
                this.items[i] = null;
            }
        }
    }

    private void Trim() {
        int processed = 0;
        // Runs only while the queue has more entries than there are pins, and looks at no more
        // than 10 entries per call. Unpinned entries are disposed and their slot nulled, and
        // already-empty slots are dropped. Example: with queue [3,5,7] and pinned [5], 3 is
        // evicted, 5 is re-queued and 7 is evicted. That leaves [5], and the loop stops because 1
        // <= 1.
        if (this.order.Count > this.pinned.Count) {
            while (processed < 10) {
                int index = this.order.Dequeue();
                if (this.items[index] != null) {
                    if (this.pinned.Contains(index)) {
                        this.order.Enqueue(index);
                    } else {
                        CachedResource item = this.items[index];
                        this.items[index] = null;
                        if (item != null) {
                            item.Dispose();
                        }
                    }
                }
                processed++;
                if (this.order.Count <= this.pinned.Count) {
                    break;
                }
            }
        }
    }

    [HandleProcessCorruptedStateExceptions]
    protected virtual void DisposeCore([MarshalAs(UnmanagedType.U1)] bool disposing) {
        if (disposing) {
            this.ReleaseAll();
        } else {
            this.ReleaseUnmanaged();
        }
    }

    public void Dispose() {
        // ReleaseAll disposes each cached item and nulls its slot; SuppressFinalize then skips the
        // finalizer.
        this.DisposeCore(true);
        GC.SuppressFinalize(this);
    }
}
