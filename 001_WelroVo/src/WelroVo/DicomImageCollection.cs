/*
 * Keeps an ordered set of DICOM images and turns the collection's own insert, remove, replace and
 * clear operations into change notifications. Each image held has its Invalidate event routed
 * through OnImageInvalidated to the collection's DisplayChanged event, and every change in
 * membership raises DataChanged with the new count. Read and ReadEncrypted load images from files,
 * byte arrays or streams, and the array overloads gather the results in a separate collection
 * before adding them here. MakeMultiFrame and MakeEnhancedMultiFrame merge all images into one
 * multi-frame image through BuildMultiFrameDataSet, which can empty this collection along the way.
 */
namespace WelroVo {
  using WelroVo;
  using WelroVo.Enums;
  using System;
  using System.Drawing;
  using System.Windows.Media.Media3D;
  using System.Collections.Generic;
  using System.Collections;

    // A collection of dicom images.
    public class DicomImageCollection : SortableCollection<DicomImage>, System.Collections.ICollection, System.Collections.IEnumerable, ICloneable, IDisposable {
        /// <summary>
        /// Holds whatever object callers set through Tag; it starts as null and the collection
        /// never reads it.
        /// </summary>
        private object staticKey;

        public DicomImageCollection() {
            staticKey = null;
        }
        public object SyncRoot => this;
        public object Tag {
            get {
                return staticKey;
            }
            set {
                staticKey = value;
            }
        }
        /// <summary>
        /// Scans the images in order and returns the first one whose InstanceUID matches, or null
        /// when none does; it locks this, the same object SyncRoot returns.
        /// </summary>
        public DicomImage this [string InstanceUID] {
            get {
                lock (this) {
                    foreach (DicomImage dicomImage in this) {
                        if (dicomImage.InstanceUID == InstanceUID) return dicomImage;
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// After the insert Count has grown by one, so index == Count - 1 means the item went to
        /// the end. For example, adding to a list of 3 inserts at index 3, Count becomes 4, and
        /// appended is true.
        /// </summary>
        protected override void InsertItem(int index, DicomImage item) {
            lock (SyncRoot) {
                base.InsertItem(index, item);
            }
            // Subscribing here means any repaint request from this image reaches DisplayChanged
            // listeners for as long as it stays in the collection.
            item.Invalidate += OnImageInvalidated;
            RaiseDataChanged(Count, index == Count - 1);
        }

        protected override void ClearItems() {
            // Each image is unsubscribed and detached before the list empties; after
            // base.ClearItems the images could no longer be reached to do this.
            foreach (DicomImage image in this) {
                image.Invalidate -= OnImageInvalidated;
                image.DetachViewers(true);
            }
            lock (SyncRoot) {
                base.ClearItems();
            }
            RaiseDataChanged(0, false);
        }

        protected override void RemoveItem(int index) {
            // The outgoing image is unhooked while it can still be read at this index, so its
            // later invalidations are no longer forwarded.
            base[index].Invalidate -= OnImageInvalidated;
            base[index].DetachViewers(false);
            lock (SyncRoot) {
                base.RemoveItem(index);
            }
            RaiseDataChanged(Count, false);
        }

        protected override void SetItem(int index, DicomImage item) {
            // The image being replaced is unhooked and detached first, and the new one is hooked
            // after the swap, so only the current occupant of each slot forwards events.
            base[index].Invalidate -= OnImageInvalidated;
            base[index].DetachViewers(false);
            lock (SyncRoot) {
                base.SetItem(index, item);
            }
            item.Invalidate += OnImageInvalidated;
            RaiseDataChanged(Count, false);
        }

 /// <summary>
 /// Moves an item within the list
 /// </summary>
 public void Move(int From, int To) {
          // To is taken as an index after the removal. For example, with A,B,C, Move(0,2) removes
          // A to give B,C and then inserts at 2 to give B,C,A. This raises DataChanged twice.
          lock (this) {
              DicomImage dicomImage = this[From];
              RemoveAt(From);
              Insert(To, dicomImage);
          }
        }

        /// <summary>
        /// The copy holds the same DicomImage instances rather than new ones, and each image is now
        /// subscribed by both collections.
        /// </summary>
        public virtual object Clone() {
            DicomImageCollection result = default(DicomImageCollection);
            lock (this) {
                result = new DicomImageCollection();
                foreach (DicomImage dicomImage in this) {
                    result.Add(dicomImage);
                }
            }
            return result;
        }

        public DicomImage AddNew() {
            DicomImage result = new DicomImage();
            Add(result);
            return result;
        }

        internal event ItemsChangedHandler DataChanged;

        /// <summary>
        /// count is the Count after the change, and appended is true only for an insert at the end.
        /// </summary>
        internal void RaiseDataChanged(int count, bool appended) {
            if (DataChanged != null) {
                DataChanged(this, count, appended);
            }
        }

        internal event DisplayChangedHandler DisplayChanged;

        internal void RaiseDisplayChanged(DicomImage image, RectangleF imageArea, DicomLabel label, RectangleF labelArea, bool redraw, bool recalculate) {
            if (DisplayChanged != null) {
                DisplayChanged(this, image, imageArea, label, labelArea, redraw, recalculate);
            }
        }

        /// <summary>
        /// Re-raises an image's invalidation with this collection as the sender instead of the
        /// image's own sender.
        /// </summary>
        internal void OnImageInvalidated(object sender, DicomImage image, RectangleF imageArea, DicomLabel label, RectangleF labelArea, bool redraw, bool recalculate) {
            RaiseDisplayChanged(image, imageArea, label, labelArea, redraw, recalculate);
        }

        public void Add(DicomImageCollection value) {
            using (IEnumerator<DicomImage> enumerator = value.GetEnumerator()) {
                while (enumerator.MoveNext()) {
                    DicomImage current = enumerator.Current;
                    Add(current);
                }
            }
        }

        /// <summary>
        /// Wraps each data set in a new DicomImage, so the images added here are new objects even
        /// though they come from existing data sets.
        /// </summary>
        public void Add(DicomDataSetCollection value) {
            using (IEnumerator<DicomDataSet> enumerator = value.GetEnumerator()) {
                while (enumerator.MoveNext()) {
                    DicomDataSet current = enumerator.Current;
                    Add(new DicomImage(current));
                }
            }
        }

        /// <summary>
        ///   Reads a dicom file and adds the results to this collection, returns
        ///   the image.
        ///   <p>
        ///     HELP:readfile.htm
        ///   </p>
        /// </summary>
        public DicomImage Read(string FileName) {
            DicomImage result = new DicomImage(FileName);
            Add(result);
            return result;
        }

        /// <summary>
        ///   Reads an encrypted dicom file and adds results to this collection, 
        ///   returns the image.
        ///   <p>
        ///     HELP:readfile.htm
        ///   </p>
        /// </summary>
        public DicomImage ReadEncrypted(string FileName, string Password) {
            DicomImage result = new DicomImage(FileName, Password);
            Add(result);
            return result;
        }

        public DicomImage Read(byte[] Array) {
            DicomImage result = new DicomImage(Array);
            Add(result);
            return result;
        }

        public DicomImage ReadEncrypted(byte[] Array, string Password) {
            DicomImage result = new DicomImage(Array, Password);
            Add(result);
            return result;
        }

        /// <summary>
        /// Files are read one by one into a new collection, and only then is it added here in
        /// order. If a read throws partway, none of the new images reach this collection. The
        /// returned collection holds only the newly read images, which are also members of this
        /// one.
        /// </summary>
        public DicomImageCollection Read(string[] FileNames) {
            DicomImageCollection dicomImageCollection = default(DicomImageCollection);
            dicomImageCollection = new DicomImageCollection();
            string[] array = FileNames;
            int num = 0;
            while (num < array.Length) {
                string fileName = array[num];
                dicomImageCollection.Read(fileName);
                num++;
            }
            Add(dicomImageCollection);
            return dicomImageCollection;
        }

        /// <summary>
        /// Follows Read(string[]), with the same password used for every file.
        /// </summary>
        public DicomImageCollection ReadEncrypted(string[] FileNames, string Password) {
            DicomImageCollection dicomImageCollection = default(DicomImageCollection);
            dicomImageCollection = new DicomImageCollection();
            string[] array = FileNames;
            int num = 0;
            while (num < array.Length) {
                string fileName = array[num];
                dicomImageCollection.ReadEncrypted(fileName, Password);
                num++;
            }
            Add(dicomImageCollection);
            return dicomImageCollection;
        }

        public DicomImage Read(System.IO.Stream Stream) {
            DicomImage result = new DicomImage(Stream);
            Add(result);
            return result;
        }

        public DicomImage ReadEncrypted(System.IO.Stream Stream, string Password) {
            DicomImage result = new DicomImage(Stream, Password);
            Add(result);
            return result;
        }

        /// <summary>
        /// Send the images by network to the node specified.
        /// <p>
        ///   HELP:network.htm
        /// </p>
        /// </summary>
        public int[] Send(string Node, int Port, string CallingAE, string CalledAE) {
            int[] result = null;
            // The images are wrapped in a data set collection only for the transfer. The finally
            // block disposes it whether Send returns or throws, and the returned array is whatever
            // that collection's Send produced.
            DicomDataSetCollection dicomDataSetCollection = new DicomDataSetCollection(this);
            try {
                result = dicomDataSetCollection.Send(Node, Port, CallingAE, CalledAE);
            } finally {
                if (dicomDataSetCollection != null) dicomDataSetCollection.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Clones the first image's data set as the template, then sets the frame count and a new
        /// SOP instance UID. It then collects one pixel stream per image in collection order.
        /// </summary>
        internal DicomDataSet BuildMultiFrameDataSet(bool Remove) {
            lock (this) {
                int count = Count;
                // An empty collection cannot form a multi-frame set and raises
                // DicomException(402).
                if (count <= 0) throw new DicomException(402);
                DicomImage dicomImage = base[0];
                DicomDataSet dicomDataSet = dicomImage.DataSet.Clone(true) as DicomDataSet;
                dicomDataSet.Add(Keyword.NumberOfFrames, count.ToString());
                Array[] array = new Array[Count];
                dicomDataSet.Add(Keyword.SOPInstanceUID, DicomGlobal.NewUID());
                int num = 0;
                for (int frame = 1; frame <= count; frame++) {
                    // With Remove true, each RemoveAt(0) shifts the next image to index 0, so num
                    // stays 0. With Remove false, num advances, so both ways read images 0 to
                    // count-1 in order.
                    DicomImage dicomImage2 = base[num];
                    array[frame - 1] = dicomImage2.DataSet.Pixels.GetPixelStream(1, dicomImage2.DataSet, null).Data;
                    if (Remove) {
                        RemoveAt(0);
                    } else {
                        num++;
                    }
                }
                dicomDataSet.AddPixelData(array, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
                // Uses the first image's uncompressed photometric interpretation, since the frames
                // are stored uncompressed by AddPixelData.
                dicomDataSet.Add(Keyword.PhotometricInterpretation, dicomImage.DataSet.UncompressedPI);
                return dicomDataSet;
            }
        }

        public DicomImage MakeEnhancedMultiFrame(bool Remove) {
            // Base[0] is read before any check, so the first image sets the modality used to pick
            // the functional group macros.
            string modality = base[0][Keyword.Modality].ToString();
            DicomDataSetCollection sharedGroups = new DicomDataSetCollection();
            DicomDataSetCollection perFrameGroups = new DicomDataSetCollection();
            sharedGroups.AddNew();
            for (int num = 0; num < Count; num++) {
                perFrameGroups.AddNew();
            }
            // A macro is used only if it applies to the modality and at least one of its source
            // attributes exists in the first image. Each image then gets its own one-item sequence
            // holding the target copies of the source attributes it has.
            foreach (FunctionalGroups.SharedEntry group in FunctionalGroups.Macros) {
                if (!group.AppliesTo(modality)) continue;
                bool present = false;
                foreach (FunctionalGroups.PerFrameEntry entry in group.Entries) {
                    present |= base[0][entry.SourceKeyword()].Exists;
                }
                if (!present) continue;
                List<DicomDataSetCollection> items = new List<DicomDataSetCollection>();
                // The group starts as per-frame if the macro requires it. Otherwise it becomes
                // per-frame as soon as an image's raw bytes for an attribute differ from the first
                // image's in presence, length or any byte. Values whose RawData is not a byte
                // array on both sides count as equal.
                bool perFrame = group.AlwaysPerFrame();
                foreach (DicomImage image in this) {
                    DicomDataSet dataSet = image.DataSet;
                    DicomDataSetCollection sequence = new DicomDataSetCollection();
                    items.Add(sequence);
                    DicomDataSet item = sequence.AddNew();
                    foreach (FunctionalGroups.PerFrameEntry entry in group.Entries) {
                        if (!dataSet[entry.SourceKeyword()].Exists) continue;
                        item.Add(entry.TargetKeyword(), dataSet[entry.SourceKeyword()]);
                        if (perFrame) continue;
                        byte[] firstData = base[0][entry.SourceKeyword()].RawData as byte[];
                        byte[] frameData = dataSet[entry.SourceKeyword()].RawData as byte[];
                        if (firstData == null && frameData == null) continue;
                        if (firstData == null || frameData == null || firstData.Length != frameData.Length) {
                            perFrame = true;
                            continue;
                        }
                        for (int i = 0; i < firstData.Length; i++) {
                            perFrame |= firstData[i] != frameData[i];
                        }
                    }
                }
                // Per-frame groups put each image's sequence in that frame's item. Shared groups
                // keep only the first image's sequence, since all images matched it.
                if (perFrame) {
                    for (int i = 0; i < Count; i++) {
                        perFrameGroups[i].Add(group.SequenceKeyword(), items[i]);
                    }
                } else {
                    sharedGroups[0].Add(group.SequenceKeyword(), items[0]);
                }
            }
            // This runs after the scan, because with Remove true BuildMultiFrameDataSet empties
            // the images that the loops above read.
            DicomDataSet dicomDataSet = BuildMultiFrameDataSet(Remove);
            dicomDataSet.Add(Keyword.SharedFunctionalGroupsSequence, sharedGroups);
            dicomDataSet.Add(Keyword.PerFrameFunctionalGroupsSequence, perFrameGroups);
            // Source attributes of every macro, used or not, are stripped from the top level
            // together with the listed removed attributes. Values kept for this image survive only
            // inside the functional group sequences.
            foreach (FunctionalGroups.SharedEntry group in FunctionalGroups.Macros) {
                foreach (FunctionalGroups.PerFrameEntry entry in group.Entries) {
                    dicomDataSet.Remove(entry.SourceKeyword());
                }
            }
            foreach (FunctionalGroups.PerFrameEntry entry in FunctionalGroups.RemovedAttributes) {
                dicomDataSet.Remove(entry.SourceKeyword());
            }
            return new DicomImage(dicomDataSet);
        }

        public DicomImage MakeMultiFrame(bool remove) {
            lock (this) {
                int count = Count;
                DicomDataSet dicomDataSet;
                double? num = null;
                // The spacing is the distance between the patient positions of the first two
                // images and is found before the build, which may remove them. For example,
                // positions (0,0,0) and (0,0,2.5) give 2.5. With fewer than two images, or a
                // missing position, no spacing is written.
                if (count >= 2) {
                    DicomImage dicomImage = base[0];
                    DicomImage dicomImage2 = base[1];
                    DicomAttribute dicomAttribute = dicomImage[Keyword.ImagePositionPatient];
                    DicomAttribute dicomAttribute2 = dicomImage2[Keyword.ImagePositionPatient];
                    if (dicomAttribute.ExistsWithValue && dicomAttribute2.ExistsWithValue) {
                        Vector3D vector3D = dicomAttribute.GetVector3D(1) - dicomAttribute2.GetVector3D(1);
                        num = vector3D.Length;
                    }
                }
                dicomDataSet = BuildMultiFrameDataSet(remove);
                dicomDataSet.SetFrameTime(10f);
                if (num.HasValue) {
                    dicomDataSet.Add(Keyword.SpacingBetweenSlices, num);
                }
                return new DicomImage(dicomDataSet);
            }
        }

        public void Dispose() {
        }

        /// <summary>
        /// Signature of DataChanged, with the collection's new count and whether the change was an
        /// append.
        /// </summary>
        internal delegate void ItemsChangedHandler(object sender, int count, bool appended);

        /// <summary>
        /// Signature of DisplayChanged, passing on an image's invalidation arguments unchanged.
        /// </summary>
        internal delegate void DisplayChangedHandler(object sender, DicomImage image, RectangleF imageArea, DicomLabel label, RectangleF labelArea, bool redraw, bool recalculate);
    }

}
