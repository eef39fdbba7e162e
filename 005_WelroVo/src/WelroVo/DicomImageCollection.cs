using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Media3D;
using WelroVo.Enums;

namespace WelroVo {
	/// <summary>
	/// Represents a collection of DICOM image objects.
	/// </summary>
	public class DicomImageCollection : Collection<DicomImage>, ICollection, ICloneable, IDisposable {
		internal delegate void DataChangedHandler(object sender, int count, bool appended);
		internal delegate void DisplayChangedHandler(object sender, DicomImage image, RectangleF area, DicomLabel label, bool flag1, bool flag2);

		private object _tag;
		private DataChangedHandler _datachanged;
		private DisplayChangedHandler _displaychanged;
		/// <summary>
		/// Instantiates a new collection.
		/// </summary>
		public DicomImageCollection() {
			Tag = null;
		}

		/// <summary>
		/// Instantiates a new collection, initialising it with a collection of DICOM images.
		/// </summary>
		/// <param name="Images">An enumarable collection of DICOM images</param>
		public DicomImageCollection(IEnumerable<DicomImage> Images) {
			Tag = null;
			Add(Images);
		}

		/// <summary>
		/// Allows arbitrary user data to be attached to the collection.
		/// </summary>
		public object Tag {
			get {
				return _tag;
			}
			set {
				_tag = value;
			}
		}

		/// <summary>
		/// Gets the first image with the specified SOP instance UID. Returns NULL if not found.
		/// </summary>
		public DicomImage this[string InstanceUID] {
			get {
				// Returns the first image whose UID matches, or null when none does.
				DicomImage result = null;
				lock(SyncRoot) {
					foreach(DicomImage image in this)
						if(image.InstanceUID == InstanceUID)
							return image;
				}
				return result;
			}
		}

		/// <summary>
		/// Makes a new copy of the collection. The objects in the collection are re-referenced rather than copied.
		/// </summary>
		/// <returns>A new collection</returns>
		public virtual object Clone() {
			lock(this) {
				DicomImageCollection copy = new DicomImageCollection();
				foreach(DicomImage image in this)
					copy.Add(image);
				return copy;
			}
		}

		/// <summary>
		/// Returns the SyncRoot object used for thread synchronisation of the collection.
		/// </summary>
		public object SyncRoot {
			get {
				return this;
			}
		}

		/// <summary>
		/// Disposes the collection.
		/// </summary>
		public void Dispose() {
		}

		/// <summary>
		/// Inserts an item into the collection at the specified index
		/// </summary>
		protected override void InsertItem(int index, DicomImage item) {
			lock(SyncRoot) {
				base.InsertItem(index, item);
			}
			item.Invalidate += RelayDisplayChanged;
			// After the insert, an item is appended exactly when it lands at the last index. For
			// example, inserting at 3 into 3 items gives Count 4, so appended is true. The event
			// is raised outside the lock.
			RaiseDataChanged(Count, index == Count - 1);
		}

		/// <summary>
		/// Removes all items from the collection.
		/// </summary>
		protected override void ClearItems() {
			// Takes a snapshot before clearing so the removed images can still be unsubscribed
			// once the underlying list is empty.
			DicomImageCollection copy = Clone() as DicomImageCollection;
			lock(SyncRoot) {
				base.ClearItems();
			}
			foreach(DicomImage image in copy) {
				image.Invalidate -= RelayDisplayChanged;
				image.c(true);
			}
			// Reports a count of zero and no append.
			RaiseDataChanged(0, false);
		}

		/// <summary>
		/// Removes the item at the specified index
		/// </summary>
		protected override void RemoveItem(int index) {
			// The outgoing image is unsubscribed before it leaves the list, so it can no longer
			// relay display changes to this collection.
			DicomImage image = this[index];
			image.Invalidate -= RelayDisplayChanged;
			image.c(false);
			lock(SyncRoot) {
				base.RemoveItem(index);
			}
			RaiseDataChanged(Count, false);
		}

		/// <summary>
		/// Sets an item at the specified index
		/// </summary>
		protected override void SetItem(int index, DicomImage item) {
			// The replaced image is unsubscribed before the new one takes its slot, and the new
			// one is subscribed afterwards.
			DicomImage image = this[index];
			image.Invalidate -= RelayDisplayChanged;
			image.c(false);
			lock(SyncRoot) {
				base.SetItem(index, item);
			}
			item.Invalidate += RelayDisplayChanged;
			RaiseDataChanged(Count, false);
		}

		/// <summary>
		/// Moves an image in the collection from one index to another.
		/// </summary>
		/// <param name="From">The initial index</param>
		/// <param name="To">The final index</param>
		public void Move(int From, int To) {
			DicomImageCollection collection = this;
			// SyncRoot is this collection and Monitor locks are re-entrant, so the nested locks in
			// RemoveAt and Insert do not block. A move raises DataChanged twice, once for the
			// removal and once for the insert.
			lock(collection) {
				DicomImage image = this[From];
				RemoveAt(From);
				Insert(To, image);
			}
		}

		internal event DataChangedHandler DataChanged {
			add {
				DataChangedHandler previous, combined;
				// A lock-free subscription: it retries until no other thread has changed the
				// delegate between the read and the swap.
				do {
					previous = _datachanged;
					combined = (DataChangedHandler)Delegate.Combine(previous, value);
				}
				while(Interlocked.CompareExchange(ref _datachanged, combined, previous) != previous);
			}
			remove {
				DataChangedHandler previous, combined;
				do {
					previous = _datachanged;
					combined = (DataChangedHandler)Delegate.Remove(previous, value);
				}
				while(Interlocked.CompareExchange(ref _datachanged, combined, previous) != previous);
			}
		}

		internal void RaiseDataChanged(int count, bool appended) {
			// Copies the delegate to a local first, so a concurrent unsubscribe cannot null it
			// between the check and the call.
			DataChangedHandler handler = _datachanged;
			if(handler != null) handler(this, count, appended);
		}

		internal event DisplayChangedHandler DisplayChanged {
			add {
				DisplayChangedHandler previous, combined;
				do {
					previous = _displaychanged;
					combined = (DisplayChangedHandler)Delegate.Combine(previous, value);
				}
				while(Interlocked.CompareExchange(ref _displaychanged, combined, previous) != previous);
			}
			remove {
				DisplayChangedHandler previous, combined;
				do {
					previous = _displaychanged;
					combined = (DisplayChangedHandler)Delegate.Remove(previous, value);
				}
				while(Interlocked.CompareExchange(ref _displaychanged, combined, previous) != previous);
			}
		}

		internal void RaiseDisplayChanged(DicomImage image, RectangleF area, DicomLabel label, bool flag1, bool flag2) {
			// Copies the delegate to a local first, so a concurrent unsubscribe cannot null it
			// between the check and the call.
			DisplayChangedHandler handler = _displaychanged;
			if(handler != null) handler(this, image, area, label, flag1, flag2);
		}

		internal void RelayDisplayChanged(object sender, DicomImage image, RectangleF area, DicomLabel label, bool flag1, bool flag2) {
			RaiseDisplayChanged(image, area, label, flag1, flag2);
		}

		/// <summary>
		/// Copies an enumerable list of DICOM images into the collection.
		/// </summary>
		/// <param name="value">The list of DICOM images</param>
		public void Add(IEnumerable<DicomImage> value) {
			foreach(DicomImage image in value)
				base.Add(image);
		}

		/// <summary>
		/// Copies an enumerable list of DICOM datasets into the collection.
		/// </summary>
		/// <param name="value">The list of DICOM datasets</param>
		public void Add(IEnumerable<DicomDataSet> value) {
			foreach(DicomDataSet dataSet in value)
				base.Add(new DicomImage(dataSet));
		}

		/// <summary>
		/// Copies a file into the collection
		/// </summary>
		/// <param name="FileName">The file name to be opened and added</param>
		/// <returns>The DICOM image added to the collection</returns>
		public DicomImage Read(string FileName) {
			DicomImage image = new DicomImage(FileName);
			base.Add(image);
			return image;
		}

		/// <summary>
		/// Copies a byte array into the collection
		/// </summary>
		/// <param name="Array">The byte array to be added to the collection</param>
		/// <returns>The DICOM image added to the collection</returns>
		public DicomImage Read(byte[] Array) {
			DicomImage image = new DicomImage(Array);
			base.Add(image);
			return image;
		}

		/// <summary>
		/// Copies a list of files into the collection in parallel
		/// </summary>
		/// <param name="FileNames">An enumerable list of filenames to be read</param>
		public void Read(IEnumerable<string> FileNames) {
			// The list is keyed by each file's position in the input, so the images are added in
			// input order whatever order the threads finish in.
			SortedList<long, DicomImage> ImageList = new SortedList<long, DicomImage>();
			Parallel.ForEach(FileNames, (fileName, state, position) => {
				DicomImage image = new DicomImage(fileName);
				// SortedList is not thread-safe, so parallel workers must lock it before adding.
				lock(ImageList) ImageList.Add(position, image);
			});
			// Images join the collection only after every file has loaded, so if any file fails,
			// Parallel.ForEach throws and none are added.
			Add(ImageList.Values);
		}

		/// <summary>
		/// Copies a data stream into the collection
		/// </summary>
		/// <param name="Stream">The stream to be opened and added</param>
		/// <returns>The DICOM image added to the collection</returns>
		public DicomImage Read(System.IO.Stream Stream) {
			DicomImage image = new DicomImage(Stream);
			base.Add(image);
			return image;
		}

		/// <summary>
		/// Sends the collection to a remote node.
		/// </summary>
		/// <param name="Node">The network destination (workstation or IP address)</param>
		/// <param name="Port">The network port.</param>
		/// <param name="CallingAE">The application entity title of this DICOM application</param>
		/// <param name="CalledAE">The application entity title of the destination workstation</param>
		/// <returns>Returns an array of status codes indicating the outcome of each receipt.</returns>
		public int[] Send(string Node, int Port, string CallingAE, string CalledAE) {
			int[] result = default(int[]);
			// The temporary dataset collection is disposed once the send returns.
			using(DicomDataSetCollection dataSets = new DicomDataSetCollection(this)) result = dataSets.Send(Node, Port, CallingAE, CalledAE);
			return result;
		}

		/// <summary>
		/// Combines every image into one dataset based on a deep clone of the first image. It
		/// throws 402 when the collection is empty and 704 when the slice sizes differ. For
		/// example, three 512x512 slices give NumberOfFrames "3".
		/// </summary>
		internal DicomDataSet BuildCombinedDataSet(bool remove) {
			DicomImageCollection collection = this;
			lock(collection) {
				int count = Count;
				if(count > 0) {
					DicomImage first = this[0];
					DicomDataSet dataSet = first.DataSet.Clone(true) as DicomDataSet;
					dataSet.Add(WelroVo.Enums.Keyword.NumberOfFrames, count.ToString());
					dataSet.DecodedFrameCount = 0;
					var frames = new Array[Count];
					// Gives the combined image its own instance UID so that it never shares the
					// UID of its first slice.
					dataSet.Add(WelroVo.Enums.Keyword.SOPInstanceUID, DicomGlobal.NewUID());
					int index = 0;
					System.Drawing.Size size = System.Drawing.Size.Empty;
					int frame = 1;
					while(frame <= count) {
						DicomImage image = this[index];
						if(size == System.Drawing.Size.Empty)
							size = image.Size;
						else if(size != image.Size)
							throw new DicomException(704);
						frames[frame - 1] = image.DataSet.Pixels.t(1, image.DataSet, null, true).v();
						// When removing, the next slice always moves to index 0, so index stays at
						// 0. Otherwise index advances alongside frame.
						if(remove)
							RemoveAt(0);
						else
							index++;
						frame++;
					}
					// The frame arrays are stored as uncompressed implicit VR little endian.
					dataSet.AddPixelData(frames, (string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
					dataSet.Add(WelroVo.Enums.Keyword.PhotometricInterpretation, first.DataSet.UncompressedPI);
					return dataSet;
				}else
					throw new DicomException(402);
			}
		}

		/// <summary>
		/// Converts a multislice DICOM file into an enhanced multiframe DICOM image. All the multislice images must have consistent attributes.
		/// </summary>
		/// <param name="Remove">If true, removes non-essential attributes which might be inconsistent</param>
		/// <returns>The new multiframe image</returns>
		public DicomImage MakeEnhancedMultiFrame(bool Remove) {
			// Requires at least one image, because this[0] is read before any count check.
			string ModalityName = this[0][Keyword.Modality].ToString();
			DicomDataSetCollection SFG = new DicomDataSetCollection(), PFG = new DicomDataSetCollection();
			SFG.Add(new DicomDataSet());
			int FG = 0;
			// Adds one per-frame functional group item per image, in collection order.
			while(FG < Count) {
				PFG.Add(new DicomDataSet());
				FG++;
			}
			foreach(br.b group in br.zv) {
				if(!group.e(ModalityName)) continue;
				bool present = false;
				foreach(br.a item in group.a)
					present |= this[0][item.d()].Exists;
				if(!present) continue;
				List<DicomDataSetCollection> groupItems = new List<DicomDataSetCollection>();
				// A group starts shared unless it is flagged per-frame. It becomes per-frame as
				// soon as any image holds a value that differs from the first image in null-ness,
				// length or any byte.
				bool perFrame = group.f();
				foreach(DicomImage image in this) {
					DicomDataSet DataSet = image.DataSet;
					DicomDataSetCollection FunctionalGroupCollection = new DicomDataSetCollection();
					groupItems.Add(FunctionalGroupCollection);
					DicomDataSet groupItem = new DicomDataSet();
					FunctionalGroupCollection.Add(groupItem);
					foreach(br.a item in group.a) {
						if(!DataSet[item.d()].Exists)
							continue;
						groupItem.Add(item.e(), DataSet[item.d()]);
						if(perFrame)
							continue;
						byte[] firstData = this[0][item.d()].RawData as byte[];
						byte[] data = DataSet[item.d()].RawData as byte[];
						if(firstData == null && data == null)
							continue;
						if(firstData == null || data == null || firstData.Length != data.Length) {
							perFrame = true;
							continue;
						}
						// For example, the values {1,2} and {1,3} differ at index 1, so the group
						// is stored per frame.
						for(int i = 0; i < firstData.Length; i++)
							perFrame |= firstData[i] != data[i];
					}
				}
				if(perFrame) {
					for(int frame = 0; frame < Count; frame++)
						PFG[frame].Add(group.e(), groupItems[frame]);
				}else
					SFG[0].Add(group.e(), groupItems[0]);
			}
			// Runs after the groups are gathered, because with Remove set it empties this
			// collection.
			DicomDataSet dataSet = BuildCombinedDataSet(Remove);
			dataSet.Add(Keyword.SharedFunctionalGroupsSequence, SFG);
			dataSet.Add(Keyword.PerFrameFunctionalGroupsSequence, PFG);
			// These attributes are removed from the top level because they now live inside the
			// functional group sequences.
			foreach(br.b group in br.zv)
				foreach(br.a item in group.a)
					dataSet.Remove(item.d());
			foreach(br.a item in br.zw)
				dataSet.Remove(item.d());
			return new DicomImage(dataSet);
		}

		/// <summary>
		/// Converts a multislice DICOM file into a single equivalent multiframe image. All the multislice images must have consistent attributes.
		/// The spacing between the slices is calculated from the positions of the first two slices.
		/// </summary>
		/// <param name="remove">If true, removes non-essential attributes which might be inconsistent</param>
		/// <returns>The new multiframe image</returns>
		public DicomImage MakeMultiFrame(bool remove) {
			DicomImageCollection collection = this;
			lock(collection) {
				double? spacing = null;
				// Spacing is set only when both of the first two slices have an
				// ImagePositionPatient. It is the straight-line distance between them, so (0,0,0)
				// and (0,0,2.5) give 2.5. It is computed before combining, since remove empties
				// the collection.
				if(Count >= 2) {
					DicomImage first = this[0], second = this[1];
					DicomAttribute firstPosition = first[WelroVo.Enums.Keyword.ImagePositionPatient], secondPosition = second[WelroVo.Enums.Keyword.ImagePositionPatient];
					if(firstPosition.ExistsWithValue)
						if(secondPosition.ExistsWithValue) {
							Vector3D firstVector = firstPosition.GetVector3D(1), secondVector = secondPosition.GetVector3D(1), difference = firstVector - secondVector;
							spacing = difference.Length;
						}
				}
				DicomDataSet dataSet = BuildCombinedDataSet(remove);
				dataSet.SetFrameTiming(10f);
				if(spacing != null)
					dataSet.Add(WelroVo.Enums.Keyword.SpacingBetweenSlices, spacing);
				return new DicomImage(dataSet);
			}
		}
	}
}
