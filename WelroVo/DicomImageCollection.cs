/*
 * Keeps an ordered list of DICOM images, hooks each image's Invalidate event to the collection's
 * own DisplayChanged event, and raises DataChanged after every insert, replace, remove or clear.
 * The Read overloads build images from a file, byte array, stream or a set of files and append
 * them. ToMultiFrameDataSet joins same-size images into one multi-frame dataset, and
 * MakeMultiFrame and MakeEnhancedMultiFrame build on it. Changes to the underlying list are locked
 * on SyncRoot, the collection itself, while multi-step operations lock collectionLock; both are
 * reentrant monitors, so a step holding collectionLock can still call members that take SyncRoot.
 */
namespace WelroVo;
using WelroVo.Enums;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Media3D;

public class DicomImageCollection : System.Collections.ObjectModel.Collection<DicomImage>, System.Collections.ICollection, ICloneable, IDisposable
{
    private object tag;
    private DataChangedHandler dataChanged;
    private DisplayChangedHandler displayChanged;
    /// <summary>
    /// Separate from SyncRoot so multi-step work like Clone, Move and frame merging can hold one
    /// lock across several list changes.
    /// </summary>
    private readonly object collectionLock = new object();

    public DicomImageCollection()
    {
        Tag = null;
    }
    public DicomImageCollection(IEnumerable<DicomImage> Images)
    {
        Tag = null;

        Add(Images);
    }
    public DicomImageCollection(IEnumerable<DicomDataSet> DataSets)
    {
        Tag = null;

        Add(DataSets);
    }
    public object Tag
    {
        get
        {
            return tag;
        }

        set
        {
            tag = value;
        }
    }
    /// <summary>
    /// Linear search under SyncRoot that returns the first image whose InstanceUID matches, or null
    /// when none does.
    /// </summary>
    public DicomImage this[string InstanceUID]
    {
        get
        {
            DicomImage Image = default, result = default;
            lock (SyncRoot)
            {
                foreach (DicomImage tempLoopVar_Image in this)
                {
                    Image = tempLoopVar_Image;
                    if (Image.InstanceUID == InstanceUID)
                    {
                        result = Image;
                        return result;
                    }
                }

                result = null;
            }

            return result;
        }
    }
    /// <summary>
    /// Shallow copy that holds the same image objects. Each one goes through the clone's
    /// InsertItem, so its Invalidate event is also hooked to the clone.
    /// </summary>
    public virtual object Clone()
    {
        object result = default;
        lock (collectionLock)
        {
            DicomImageCollection im = new DicomImageCollection();
            foreach (DicomImage Image in this)
                im.Add(Image);
            result = im;
        }

        return result;
    }
    /// <summary>
    /// Returns the collection itself, so outside code that locks on it shares the lock used around
    /// base list changes.
    /// </summary>
    public object SyncRoot
    {
        get
        {
            return this;
        }
    }
    /// <summary>
    /// Only clears Tag. Images stay in the list and stay hooked.
    /// </summary>
    public void Dispose()
    {
        Tag = null;
    }

    /// <summary>
    /// isLast is true only for an append. With 3 items, inserting at index 3 makes Count 4, and 3
    /// == 4 - 1 gives true. Inserting at index 0 gives false.
    /// </summary>
    protected override void InsertItem(int index, DicomImage item)
    {
        lock (SyncRoot)
            base.InsertItem(index, item);

        item.Invalidate += ForwardDisplayChanged;
        RaiseDataChanged(Count, index == Count - 1);
    }
    protected override void ClearItems()
    {
        // Snapshot taken before clearing, because the base list is empty afterwards and the images
        // are needed to detach handlers and viewer controls.
        DicomImageCollection clone = Clone() as DicomImageCollection;
        lock (SyncRoot)
            base.ClearItems();

        foreach (var Image in clone)
        {
            Image.Invalidate -= ForwardDisplayChanged;
            Image.RemoveViewerControls();
        }

        RaiseDataChanged(0, false);
    }
    protected override void RemoveItem(int index)
    {
        // The outgoing image is read and unhooked before removal, so its later Invalidate calls no
        // longer reach this collection.
        DicomImage image = base[index];
        image.Invalidate -= ForwardDisplayChanged;

        lock (SyncRoot)
            base.RemoveItem(index);

        // Removed first, so a viewer that still shows the image keeps its control.
        image.RemoveViewerControls();

        RaiseDataChanged(Count, false);
    }
    protected override void SetItem(int index, DicomImage item)
    {
        // The replaced image is unhooked and loses its viewer controls, while the new item is
        // hooked. DataChanged reports isLast false even when the last slot is replaced.
        DicomImage image = base[index];
        image.Invalidate -= ForwardDisplayChanged;

        lock (SyncRoot)
            base.SetItem(index, item);

        image.RemoveViewerControls();

        item.Invalidate += ForwardDisplayChanged;
        RaiseDataChanged(Count, false);
    }
    /// <summary>
    /// To is an index in the list after the removal. With 5 items, Move(0, 4) leaves 4 items, then
    /// inserts at 4, which is the end. DataChanged fires twice, once for the removal and once for
    /// the insert.
    /// </summary>
    public void Move(int From, int To)
    {
        lock (collectionLock)
        {
            DicomImage Image = this[From];
            RemoveAt(From);
            Insert(To, Image);
        }

    }

    /// <summary>
    /// Lock-free subscribe and unsubscribe: read the current delegate, build the combined one, and
    /// store it only if no other thread changed the field in between, otherwise retry.
    /// </summary>
    internal event DataChangedHandler DataChanged
    {
        add
        {
            DataChangedHandler y = default;
            DataChangedHandler x;
            do
            {
                x = dataChanged;
                y = (DataChangedHandler)Delegate.Combine(x, value);
            }
            while (Interlocked.CompareExchange(ref dataChanged, y, x) != x);
        }

        remove
        {
            DataChangedHandler y = default;
            DataChangedHandler x;
            do
            {
                x = dataChanged;
                y = (DataChangedHandler)Delegate.Remove(x, value);
            }
            while (Interlocked.CompareExchange(ref dataChanged, y, x) != x);
        }
    }

    internal void RaiseDataChanged(int count, bool isLast)
    {
        // The null-conditional call reads the field once, so a handler removed concurrently cannot
        // cause a null call.
        dataChanged?.Invoke(this, count, isLast);
    }

    internal event DisplayChangedHandler DisplayChanged
    {
        add
        {
            DisplayChangedHandler y = default;
            DisplayChangedHandler x;
            do
            {
                x = displayChanged;
                y = (DisplayChangedHandler)Delegate.Combine(x, value);
            }
            while (Interlocked.CompareExchange(ref displayChanged, y, x) != x);
        }

        remove
        {
            DisplayChangedHandler y = default;
            DisplayChangedHandler x;
            do
            {
                x = displayChanged;
                y = (DisplayChangedHandler)Delegate.Remove(x, value);
            }
            while (Interlocked.CompareExchange(ref displayChanged, y, x) != x);
        }
    }

    internal void RaiseDisplayChanged(DicomImage image, RectangleF area, DicomLabel label, bool option1, bool option2)
    {
        displayChanged?.Invoke(this, image, area, label, option1, option2);
    }

    /// <summary>
    /// Re-raises an image's Invalidate with this collection as sender, so listeners subscribe once
    /// instead of per image.
    /// </summary>
    internal void ForwardDisplayChanged(object sender, DicomImage image, RectangleF area, DicomLabel label, bool option1, bool option2)
    {
        RaiseDisplayChanged(image, area, label, option1, option2);
    }
    /// <summary>
    /// base.Add still goes through InsertItem, so each image is hooked and raises its own
    /// DataChanged as an append.
    /// </summary>
    public void Add(IEnumerable<DicomImage> value)
    {
        foreach (var image in value)
            base.Add(image);
    }
    public void Add(IEnumerable<DicomDataSet> value)
    {
        foreach (var ds in value)
            base.Add(new DicomImage(ds));
    }
    public DicomImage Read(string FileName, ReadBehaviours ReadBehaviour = null)
    {
        DicomImage Image = new DicomImage(FileName, ReadBehaviour);
        Add(Image);
        return Image;
    }
    public DicomImage Read(byte[] Array, ReadBehaviours ReadBehaviour = null)
    {
        DicomImage Image = new DicomImage(Array, ReadBehaviour);
        Add(Image);
        return Image;
    }
    /// <summary>
    /// Parallel.ForEach passes each file's position in FileNames as index. The SortedList keyed on
    /// it restores input order whatever order the loads finish in. Images are added only after
    /// every load has finished. If any load throws, Parallel.ForEach throws an AggregateException
    /// and none are added.
    /// </summary>
    public void Read(IEnumerable<string> FileNames, ReadBehaviours ReadBehaviour = null)
    {
        FileLoadState loadState = new FileLoadState();
        loadState.Behaviour = ReadBehaviour;
        loadState.Images = new SortedList<long, DicomImage>();
        Parallel.ForEach(FileNames, loadState.LoadFile);
        Add(loadState.Images.Values);
    }
    public DicomImage Read(Stream Stream, ReadBehaviours ReadBehaviour = null)
    {
        DicomImage Image = new DicomImage(Stream, ReadBehaviour);
        Add(Image);
        return Image;
    }
    public int[] Send(string Node, int Port, string CallingAE, string CalledAE)
    {
        int[] result = default;
        // The temporary dataset collection is disposed after sending, and its per-dataset result
        // array is returned.
        using (var coll = new DicomDataSetCollection(this))
            result = coll.Send(Node, Port, CallingAE, CalledAE);
        return result;
    }

    /// <summary>
    /// Builds one dataset from a clone of the first image's dataset, with one frame per image. If
    /// remove is true, the source images are taken out of the collection as they are consumed.
    /// </summary>
    internal DicomDataSet ToMultiFrameDataSet(bool remove)
    {
        DicomImage image;
        DicomDataSet ds;
        Array[] pds;
        int j;
        Size sz;
        int i;
        DicomImage Image;
        DicomDataSet result = default;
        lock (collectionLock)
        {
            int cnt = Count;
            // An empty collection is rejected before base[0] is read.
            if (cnt <= 0)
                throw new DicomException(402);

            image = base[0];
            ds = image.DataSet.Clone(true) as DicomDataSet;
            ds.Add(Keyword.NumberOfFrames, cnt.ToString());
            ds.CachedFrameCount = 0;
            pds = new Array[Count];
            // The merged dataset gets a fresh SOPInstanceUID, so it is not confused with the first
            // source image.
            ds.Add(Keyword.SOPInstanceUID, DicomGlobal.NewUID());
            j = 0;
            sz = Size.Empty;

            i = 1;
            while (i <= cnt)
            {
                // j stays 0 when removing, because RemoveAt(0) shifts the next image to index 0.
                // Otherwise j advances with i.
                Image = base[j];
                // The first image's size becomes the reference, and any later image of another
                // size aborts the merge.
                if (sz == Size.Empty)
                    sz = Image.Size;
                else if (sz != Image.Size)
                    throw new DicomException(704);

                pds[i - 1] = Image.DataSet.Pixels.CreateFrame(1, Image.DataSet, null, true).Pixels;
                if (!remove)
                    j += 1;
                else
                    RemoveAt(0);
                i += 1;
            }
            // Pixel data is always written as implicit VR little endian, with the first image's
            // uncompressed photometric interpretation.
            ds.AddPixelData(pds, (string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
            ds.transferSyntax = (string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian;
            ds.Add(Keyword.PhotometricInterpretation, image.DataSet.UncompressedPI);
            result = ds;
        }

        return result;
    }
    public DicomImage MakeEnhancedMultiFrame(bool Remove)
    {
        List<FunctionalGroupTemplates.SharedEntry> sourceMacros;
        DicomDataSet result;
        // Custom macros are used only when set and non-empty. Otherwise the built-in templates
        // apply.
        if (DicomGlobal.CustomEnhancedMultiFramesMacros is object && DicomGlobal.CustomEnhancedMultiFramesMacros.Any())
            sourceMacros = DicomGlobal.CustomEnhancedMultiFramesMacros;
        else
            sourceMacros = FunctionalGroupTemplates.SequenceTemplates;
        // Modality is read from the first image only, and it selects which macros are considered
        // for the whole set.
        string Modality = this[0][Keyword.Modality].ToString();
        DicomDataSetCollection sfg = new DicomDataSetCollection();
        DicomDataSetCollection pff = new DicomDataSetCollection();
        // Shared groups need a single item, while per-frame groups need one item per image, in
        // list order.
        sfg.Add(new DicomDataSet());

        int i = 0;
        while (i < Count)
        {
            pff.Add(new DicomDataSet());
            i += 1;
        }

        foreach (var m in sourceMacros)
        {
            // Check if macro applies to this class of images
            if (!m.MatchesModality(Modality))
                continue;

            // A macro applies if any of its keywords exists in the first image.
            bool applies = false;
            foreach (var element in m.KeywordEntries)
                applies |= base[0][element.PrimaryKeyword].Exists;

            if (applies)
            {
                // perFrame is filled in the same order as the images, so perFrame[item] lines up
                // with pff[item] below.
                var perFrame = new List<DicomDataSetCollection>();
                bool perFrameOnly = m.IsPerFrame;
                foreach (var image in this)
                {
                    var ds = image.DataSet;
                    DicomDataSetCollection df = new DicomDataSetCollection();
                    perFrame.Add(df);
                    DicomDataSet dr = new DicomDataSet();
                    df.Add(dr);

                    foreach (var element in m.KeywordEntries)
                    {
                        if (!ds[element.PrimaryKeyword].Exists)
                            continue;

                        dr.Add(element.ContextKeyword, ds[element.PrimaryKeyword]);
                        if (perFrameOnly)
                            continue;

                        // Find if a data element with different value exists
                        var first = base[0][element.PrimaryKeyword].RawData as byte[];
                        var current = ds[element.PrimaryKeyword].RawData as byte[];
                        if (first == null && current == null)
                            continue;

                        // Null against non-null, or a different length, makes the macro per-frame.
                        // Otherwise the bytes are compared one by one: first {1,2} against current
                        // {1,3} differs at j = 1 and sets perFrameOnly.
                        if (first == null || current == null || first.Length != current.Length)
                            perFrameOnly = true;
                        else
                        {
                            var j = 0;
                            while (j < first.Length)
                            {
                                perFrameOnly |= first[j] != current[j];
                                j = j + 1;
                            }
                        }
                    }
                }

                // Add as shared or perframe item
                if (!perFrameOnly)
                    sfg[0].Add(m.SequenceKeyword, perFrame[0]);
                else
                {
                    var item = 0;
                    while (item < Count)
                    {
                        pff[item].Add(m.SequenceKeyword, perFrame[item]);
                        item += 1;
                    }
                }
            }
        }

        // The macro scan is done before merging, because ToMultiFrameDataSet may empty the
        // collection when Remove is true.
        result = ToMultiFrameDataSet(Remove);
        result.Add(Keyword.SharedFunctionalGroupsSequence, sfg);
        result.Add(Keyword.PerFrameFunctionalGroupsSequence, pff);
        foreach (var m in sourceMacros)
        {
            // Macros that do not apply to this modality were not moved, so their values stay.
            if (!m.MatchesModality(Modality))
                continue;
            foreach (var element in m.KeywordEntries)
                result.Remove(element.PrimaryKeyword);
        }

        // Slice keywords are always removed from the top level, whatever macros applied.
        foreach (var element in FunctionalGroupTemplates.SliceKeywords)
            result.Remove(element.PrimaryKeyword);

        return new DicomImage(result);
    }
    public DicomImage MakeMultiFrame(bool @remove)
    {
        DicomDataSet ds;
        lock (collectionLock)
        {
            double? z = null;
            // Spacing is the straight-line distance between the first two ImagePositionPatient
            // vectors. Positions (0,0,0) and (0,0,2.5) give 2.5. It is computed before merging,
            // since removal may empty the list.
            if (Count >= 2)
            {
                var image1 = this[0];
                var image2 = this[1];
                var p1 = image1[Keyword.ImagePositionPatient];
                var p2 = image2[Keyword.ImagePositionPatient];
                if (p1.ExistsWithValue && p2.ExistsWithValue)
                {
                    var v1 = p1.ReadVector3D(1);
                    var v2 = p2.ReadVector3D(1);
                    var vector = v1 - v2;
                    z = vector.Length;
                }
            }

            ds = ToMultiFrameDataSet(@remove);
            // Frame time is fixed at 10, and SpacingBetweenSlices is added only when both
            // positions had values.
            ds.SetFrameTime(10f);
            if (z.HasValue)
                ds.Add(Keyword.SpacingBetweenSlices, z);

            return new DicomImage(ds);
        }
    }
    /// <summary>
    /// Returns true only when at least two slices could be built and all share the first sorted
    /// slice's row and column direction, component by component.
    /// </summary>
    public bool IsParallel()
    {
        var state = new ParallelCompareState();
        state.Owner = this;
        state.Items = new List<ImageSlice>();
        state.FirstImage = this.FirstOrDefault();
        state.IsSingle = Count == 1;
        state.Errors = new ConcurrentQueue<Exception>();
        // Slices are built in parallel, with failures queued instead of thrown, so any bad image
        // yields false rather than an exception.
        Parallel.For(0, Count, state.CompareAt);
        if (state.Errors.Any())
            return false;
        state.Items.Sort();
        int count = state.Items.Count;
        // Zero or one slice gives false, so a single image is never reported as parallel.
        if (count < 2)
            return false;
        for (int j = 1; j < count; j++)
        {
            for (int k = 0; k <= 2; k++)
            {
                if (DicomHelpers.FloatsDiffer(state.Items[j].RowDirection[k], state.Items[0].RowDirection[k]))
                    return false;
                if (DicomHelpers.FloatsDiffer(state.Items[j].ColumnDirection[k], state.Items[0].ColumnDirection[k]))
                    return false;
            }
        }

        return true;
    }
    /// <summary>
    /// Carries the read options and the shared output list into the Parallel.ForEach callback.
    /// </summary>
    private sealed class FileLoadState
    {
        public ReadBehaviours Behaviour;
        public SortedList<long, DicomImage> Images;
        public FileLoadState()
        {
        }

        internal void LoadFile(string fileName, ParallelLoopState loopState, long index)
        {
            var image = new DicomImage(fileName, this.Behaviour);
            // SortedList is not thread-safe, so concurrent loads serialise their inserts.
            lock (this.Images)
                this.Images.Add(index, image);
        }
    }

    private sealed class ParallelCompareState
    {
        public List<ImageSlice> Items;
        public bool IsSingle;
        public DicomImage FirstImage;
        public DicomImageCollection Owner;
        public ConcurrentQueue<Exception> Errors;


        public ParallelCompareState()
        {
        }

        /// <summary>
        /// When IsSingle is set, the first image is used instead of an indexed lookup. Items is
        /// locked because List is not thread-safe.
        /// </summary>
        internal void CompareAt(int index)
        {
            try
            {
                var slice = new ImageSlice((this.IsSingle) ? this.FirstImage : Owner[index], this.IsSingle, index);
                lock (this.Items)
                    this.Items.Add(slice);
            }
            catch (Exception e)
            {
                this.Errors.Enqueue(e);
            }
        }
    }

    /// <summary>
    /// count is the collection's Count after the change. isLast is as set by InsertItem, and false
    /// for every other change.
    /// </summary>
    internal delegate void DataChangedHandler(object sender, int count, bool isLast);

    internal delegate void DisplayChangedHandler(object sender, DicomImage image, RectangleF area, DicomLabel label, bool option1, bool option2);
}
