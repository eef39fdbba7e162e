/// <summary>
/// Tracks cache items through weak references, so they can be looked up by comparison without the
/// list keeping them alive. Adding, clearing and searching all lock ItemCache's shared root. Adding
/// an item and a successful lookup both call Touch on it.
/// </summary>
internal class WeakReferenceList<T> : ItemCache<T> where T : CacheItem2, System.IComparable<T> {

    public WeakReferenceList(int maxCount) {
        this.entries = new System.Collections.Generic.List<System.WeakReference>();
        this.maxCount = maxCount;
    }

    [System.Runtime.CompilerServices.SpecialName]
    protected override bool CanEvict() {
        return true;
    }

    public void RemoveItem(T item) {
        lock (ItemCache<T>.GetSyncRoot()) {
            this.entries.Add(new System.WeakReference(item));
            this.Touch(item);
        }
    }

    public void TotalSize() {
        lock (ItemCache<T>.GetSyncRoot()) {
            this.entries.Clear();
            this.ClearItems();
        }
    }

    public T FindItem(T key) {
        lock (ItemCache<T>.GetSyncRoot()) {
            T item = null;
            System.Collections.Generic.List<System.WeakReference>.Enumerator enumerator = this.entries.GetEnumerator();
            try {
                while (enumerator.MoveNext()) {
                    // Target is null once the item has been collected, so such entries are skipped
                    // but stay in the list.
                    item = enumerator.Current.Target as T;
                    if (item != null) {
                        // The scan is linear, and the first entry that compares equal to key is
                        // returned.
                        if (item.CompareTo(key) == 0) {
                            this.Touch(item);
                            return item;
                        }
                    }
                }
            } finally {
                enumerator.Dispose();
            }
            return null;
        }
    }
}
