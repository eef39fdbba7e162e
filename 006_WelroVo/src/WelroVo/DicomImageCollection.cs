/*
 * Keeps a list of DICOM images that passes each member image's Invalidate notifications on as its
 * own DisplayChanged event, and raises DataChanged after every insert, replace, remove or clear.
 * The overridden collection hooks subscribe an image when it enters and unsubscribe it and refresh
 * its viewers when it leaves, holding the SyncRoot lock only around the base list change. The
 * loading methods build images from files, bytes, streams or data sets and append them; a list of
 * files is parsed in parallel but appended in input order. The merge methods combine same-sized
 * images into one multi-frame image and can remove the sources.
 */
using System.Collections.Generic;
using System;
using System.Drawing;
using System.Collections;
using System.IO;
using WelroVo.Enums;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace WelroVo {
	public class DicomImageCollection : Collection<DicomImage>, ICollection, IEnumerable, ICloneable, IDisposable {
		object tag;
		internal delegate void DataChangedHandler(object sender, int Count, bool Add);
		internal delegate void DisplayChangedHandler(object sender, DicomImage Image, RectangleF Position, DicomLabel Label, bool Selected, bool CanBeMoved);

		public DicomImageCollection() {
			Tag = null;
		}
		public DicomImageCollection(IEnumerable<DicomImage> Images) {
			Tag = null;
			Add(Images);
		}
		public object Tag {
			get { return tag; }
			set { tag = value; }
		}
		/// <summary>
		/// Linear search under the lock that returns the first image whose InstanceUID matches, or
		/// null if none does, so any later duplicate is never returned.
		/// </summary>
		public DicomImage this[string InstanceUID] {
			get {
				lock (SyncRoot) {
					foreach (DicomImage DestinationImage in this) {
						if (DestinationImage.InstanceUID == InstanceUID)
							return DestinationImage;
					}
					return null;
				}
			}
		}
		/// <summary>
		/// Creates a new DicomImageCollection holding the same images.
		/// </summary>
		public virtual object Clone() {
			// The copy is shallow and holds the same image objects; adding them goes through
			// InsertItem, so the clone also subscribes to each image's Invalidate event.
			DicomImageCollection Clone;
			lock (this) {
				Clone = new DicomImageCollection();
				foreach (DicomImage Image in this)
					Clone.Add(Image);
			}
			return Clone;
		}
		/// <summary>
		/// Returns the collection itself, so lock(this) and lock(SyncRoot) take the same monitor,
		/// and the nested locks in Move and the merge methods re-enter it.
		/// </summary>
		public object SyncRoot {
			get {
				return this;
			}
		}
		public void Dispose() {
		}

		protected override void InsertItem(int index, DicomImage item) {
			lock (SyncRoot) { base.InsertItem(index, item); }
			item.Invalidate += RaiseDisplayChangedWithSender;
			// The Add flag is true only when the item landed at the end: inserting at index 3 into
			// three items gives Count 4, and 3 == 4 - 1; inserting at index 0 gives false.
			RaiseDataChanged(Count, index == Count - 1);
		}

		protected override void ClearItems() {
			// The snapshot is needed because the base clear empties the list that must still be
			// walked to unsubscribe each image and refresh its viewers.
			DicomImageCollection collection = Clone() as DicomImageCollection;
			lock (SyncRoot) {
				base.ClearItems();
			}
			foreach (DicomImage item in collection) {
				item.Invalidate -= RaiseDisplayChangedWithSender;
				item.RefreshViewers(true);
			}
			RaiseDataChanged(0, false);
		}

		protected override void RemoveItem(int index) {
			// The image is unsubscribed and its viewers refreshed before the removal, while this
			// index still points at the outgoing image.
			this[index].Invalidate -= RaiseDisplayChangedWithSender;
			this[index].RefreshViewers(false);
			lock (SyncRoot) { base.RemoveItem(index); }
			RaiseDataChanged(Count, false);
		}

		protected override void SetItem(int index, DicomImage item) {
			// The outgoing image is unsubscribed before the replacement; the new item is
			// subscribed after it.
			this[index].Invalidate -= RaiseDisplayChangedWithSender;
			this[index].RefreshViewers(false);
			lock (SyncRoot) { base.SetItem(index, item); }
			item.Invalidate += RaiseDisplayChangedWithSender;
			RaiseDataChanged(Count, false);
		}

		/// <summary>
		/// Change the position of item at From to To.
		/// </summary>
		public void Move(int From, int To) {
			// To indexes the list after the removal, and DataChanged fires twice. Moving From 0 To
			// 2 in [A,B,C] first gives [B,C], then [B,C,A].
			lock (this) {
				DicomImage Image = this[From];
				RemoveAt(From);
				Insert(To, Image);
			}
		}

		event DataChangedHandler _DataChanged;

		internal event DataChangedHandler DataChanged {
			add { _DataChanged += value; }
			remove { _DataChanged -= value; }
		}
		internal void RaiseDataChanged(int Count, bool Add) {
			_DataChanged?.Invoke(this, Count, Add);
		}

		event DisplayChangedHandler _DisplayChanged;
		internal event DisplayChangedHandler DisplayChanged {
			add { _DisplayChanged += value; }
			remove { _DisplayChanged -= value; }
		}
		internal void RaiseDisplayChanged(DicomImage Image, RectangleF Position, DicomLabel Label, bool Selected, bool CanBeMoved) {
			_DisplayChanged?.Invoke(this, Image, Position, Label, Selected, CanBeMoved);
		}
		/// <summary>
		/// Matches the image's Invalidate signature but drops the image's sender, so listeners
		/// receive the collection as sender.
		/// </summary>
		internal void RaiseDisplayChangedWithSender(object sender, DicomImage Image, RectangleF Position, DicomLabel Label, bool Selected, bool CanBeMoved) {
			RaiseDisplayChanged(Image, Position, Label, Selected, CanBeMoved);
		}

		/// <summary>
		/// Adds the elements of the specified collection to the end of the Images.
		/// </summary>
		public void Add(IEnumerable<DicomImage> value) {
			// Each base.Add runs through InsertItem, so every image is subscribed and raises its
			// own DataChanged.
			foreach (DicomImage Image in value)
				base.Add(Image);
		}
		/// <summary>
		/// Adds the elements of the specified collection to the end of the Images.
		/// </summary>
		/// <param name="value"></param>
		public void Add(IEnumerable<DicomDataSet> value) {
			foreach (DicomDataSet DataSet in value)
				base.Add(new DicomImage(DataSet));
		}
		/// <summary>
		/// Reads a DicomImage from a file specified by the FileName parameter.
		/// </summary>
		public DicomImage Read(string FileName) {
			DicomImage Image = new DicomImage(FileName);
			base.Add(Image);
			return Image;
		}
		/// <summary>
		/// Reads a DicomImage from a byte array.
		/// </summary>
		public DicomImage Read(byte[] Array) {
			DicomImage Image = new DicomImage(Array);
			base.Add(Image);
			return Image;
		}

		/// <summary>
		/// Performs a read operation on all the elements in the specified collection and add each result to the end of the Images object.
		/// </summary>
		/// <param name="FileNames">The collection whose elements should be added to the end of the Images object.</param>
		/// <exception cref="ArgumentNullException">filenames is null.</exception>
		public void Read(IEnumerable<string> FileNames) {
			// SourceIndex is each file's position in the input. Keying a SortedList by it restores
			// input order however the threads finish, and the lock guards the shared list. If any
			// file throws, Parallel.ForEach raises an AggregateException and nothing is added,
			// because Add only runs after the loop.
			SortedList<long, DicomImage> DestinationImages = new SortedList<long, DicomImage>();
			Parallel.ForEach(FileNames, (FileName, state, SourceIndex) => {
				DicomImage Image = new DicomImage(FileName);
				lock (DestinationImages) { DestinationImages.Add(SourceIndex, Image); }
			});
			Add(DestinationImages.Values);
		}
		/// <summary>
		/// Reads a DicomImage from a stream.
		/// </summary>
		public DicomImage Read(Stream Stream) {
			DicomImage Image = new DicomImage(Stream);
			base.Add(Image);
			return Image;
		}

		/// <summary>
		/// Sends DicomImages to a DICOM node using the C-STORE DIMSE service.
		/// </summary>
		/// <returns>An array of C-STORE status response codes (see DICOM Standard PS3.7).</returns>
		public int[] Send(string Node, int Port, string CallingAE, string CalledAE) {
			// The using block disposes the wrapping collection after its per-image status array is
			// returned.
			using (DicomDataSetCollection Send = new DicomDataSetCollection(this))
				return Send.Send(Node, Port, CallingAE, CalledAE);
		}
		/// <summary>
		/// Clones the first image's data set, sets NumberOfFrames to Count with a new SOP Instance
		/// UID, then gathers frame 1 of each image as a pixel array in order. Any image whose size
		/// differs from the first throws DicomException(704); an empty collection throws
		/// DicomException(402).
		/// </summary>
		internal DicomDataSet CreateMergedDataSet(bool Remove) {
			DicomImage First;
			lock (this) {
				int NumberOfFrames = Count;
				if (NumberOfFrames > 0) {
					First = this[0];
					var DataSet = First.DataSet.Clone(true) as DicomDataSet;
					DataSet.Add(Keyword.NumberOfFrames, NumberOfFrames.ToString());
					DataSet.CachedFrameCount = 0;
					var Pixels = new Array[Count];
					DataSet.Add(Keyword.SOPInstanceUID, DicomGlobal.NewUID());
					int n = 0;
					var Size = System.Drawing.Size.Empty;
					// With Remove, n stays 0 and index 0 is removed on each pass; otherwise n
					// advances, so the images are read in their original order either way. A size
					// mismatch partway through leaves the earlier images already removed.
					for (int NewFrame = 1; NewFrame <= NumberOfFrames; NewFrame++) {
						DicomImage Image = this[n];
						if (Size == System.Drawing.Size.Empty)
							Size = Image.Size;
						else if (Size != Image.Size)
							throw new DicomException(704);
						Pixels[NewFrame - 1] = Image.DataSet.Pixels.GetFrame(1, Image.DataSet, null, true).ToPixelArray();
						if (Remove)
							RemoveAt(0);
						else
							n++;
					}
					// The frames are stored as uncompressed Implicit VR Little Endian, so the
					// photometric interpretation is taken from the first image's UncompressedPI.
					DataSet.AddPixelData(Pixels, (string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
					DataSet.Add(Keyword.PhotometricInterpretation, First.DataSet.UncompressedPI);
					return DataSet;
				}
				throw new DicomException(402);
			}
		}

		/// <summary>
		/// Needs at least one image, since this[0] is read. A rule is applied only if it matches
		/// the first image's modality and at least one of its keywords exists in the first image;
		/// each image then gets a group item holding its attributes under the secondary keywords.
		/// </summary>
		public DicomImage MakeEnhancedMultiFrame(bool Remove) {
			string Modality = this[0][Keyword.Modality].ToString();
			var All = new DicomDataSetCollection();
			var Individual = new DicomDataSetCollection();
			All.Add(new DicomDataSet());
			for (int i = 0; i < Count; i++)
				Individual.Add(new DicomDataSet());
			foreach (FunctionalGroupMap.SequenceRule Rule in FunctionalGroupMap.SequenceRules) {
				if (!Rule.MatchesModality(Modality))
					continue;
				var AnyExist = false;
				foreach (FunctionalGroupMap.KeywordItem Element in Rule.Items)
					AnyExist |= this[0][Element.Keyword()].Exists;
				if (!AnyExist)
					continue;
				var Groups = new List<DicomDataSetCollection>();
				// PerFrame starts from IsRequired and otherwise turns true once any image's raw
				// bytes for a keyword differ from the first image's in presence, length or
				// content. A keyword missing from an image is skipped, so its absence alone does
				// not make the group per-frame.
				bool PerFrame = Rule.IsRequired();
				foreach (DicomImage Source in this) {
					DicomDataSet DataSet = Source.DataSet;
					var Nested = new DicomDataSetCollection();
					Groups.Add(Nested);
					var IndividualDataSet = new DicomDataSet();
					Nested.Add(IndividualDataSet);
					foreach (FunctionalGroupMap.KeywordItem Element in Rule.Items) {
						if (!DataSet[Element.Keyword()].Exists)
							continue;
						IndividualDataSet.Add(Element.SecondaryKeyword(), DataSet[Element.Keyword()]);
						if (PerFrame)
							continue;
						byte[] Bytes = this[0][Element.Keyword()].RawData as byte[];
						byte[] RawData = DataSet[Element.Keyword()].RawData as byte[];
						if (Bytes == null && RawData == null)
							continue;
						if (Bytes == null || RawData == null || Bytes.Length != RawData.Length) {
							PerFrame = true;
							continue;
						}
						for (int n = 0; n < Bytes.Length; n++)
							PerFrame |= Bytes[n] != RawData[n];
					}
				}
				// For a shared group, only the first image's item is stored. For a per-frame
				// group, each image's item goes into its own frame entry, aligned by index.
				if (!PerFrame)
					All[0].Add(Rule.SequenceKeyword(), Groups[0]);
				else {
					for (int i = 0; i < Count; i++)
						Individual[i].Add(Rule.SequenceKeyword(), Groups[i]);
				}
			}
			// The groups are built before the merge because Remove can empty the collection. The
			// rule keywords and slice-location keywords are then removed from the merged top
			// level.
			DicomDataSet Destination = CreateMergedDataSet(Remove);
			Destination.Add(Keyword.SharedFunctionalGroupsSequence, All);
			Destination.Add(Keyword.PerFrameFunctionalGroupsSequence, Individual);
			foreach (FunctionalGroupMap.SequenceRule Rule in FunctionalGroupMap.SequenceRules) {
				foreach (FunctionalGroupMap.KeywordItem Element in Rule.Items)
					Destination.Remove(Element.Keyword());
			}
			foreach (FunctionalGroupMap.KeywordItem Element in FunctionalGroupMap.SliceLocationKeywords)
				Destination.Remove(Element.Keyword());
			return new DicomImage(Destination);
		}
		/// <summary>
		/// The spacing is the Euclidean distance between the first two images' ImagePositionPatient
		/// vectors, for example (0,0,0) and (0,0,2.5) give 2.5. It is added only when both vectors
		/// have values; frame timing is set to 10.
		/// </summary>
		public DicomImage MakeMultiFrame(bool Remove) {
			lock (this) {
				int Slices = Count;
				DicomDataSet DataSet;
				double? Distances = null;
				if (Slices >= 2) {
					DicomImage Image = this[0];
					DicomImage NextImage = this[1];
					DicomAttribute PositionI = Image[Keyword.ImagePositionPatient];
					DicomAttribute PositionJ = NextImage[Keyword.ImagePositionPatient];
					if (PositionI.ExistsWithValue) {
						if (PositionJ.ExistsWithValue) {
							System.Windows.Media.Media3D.Vector3D PositionVectorI = PositionI.GetVector3D(1);
							System.Windows.Media.Media3D.Vector3D PositionVectorJ = PositionJ.GetVector3D(1);
							System.Windows.Media.Media3D.Vector3D Difference = PositionVectorI - PositionVectorJ;
							Distances = Difference.Length;
						}
					}
				}
				// The distance is measured before this call because Remove would drop the source
				// images.
				DataSet = CreateMergedDataSet(Remove);
				DataSet.SetFrameTiming(10f);
				if (Distances.HasValue)
					DataSet.Add(Keyword.SpacingBetweenSlices, Distances);
				return new DicomImage(DataSet);
			}
		}
	}
}
