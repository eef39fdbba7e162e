/*
 * Holds an ordered, lockable list of DICOM images and combines them into single multi-frame
 * images. Every insert, replace, remove or clear goes through the overridden Collection hooks.
 * These hooks subscribe or unsubscribe each image's Invalidate event, detach viewers from images
 * leaving the list and raise DataChanged with the new count. Loading methods build images from
 * files, byte arrays, streams or data sets and append them through the same hooks. The multi-frame
 * builders read attributes and pixels from the held images and can empty the collection as they
 * go.
 */
namespace WelroVo
{
	using WelroVo.Enums;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Drawing;
	using System.Threading.Tasks;
	using System.Windows.Media.Media3D;

	public class DicomImageCollection : Collection<DicomImage>, ICollection, ICloneable, IDisposable
	{
		object tag;
		internal delegate void DataChangedHandler(object sender, int count, bool last);
		internal delegate void DisplayChangedHandler(object sender, DicomImage image, RectangleF bounds, DicomLabel label, bool first, bool last);
		internal event DataChangedHandler DataChanged;
		internal event DisplayChangedHandler DisplayChanged;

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
		/// Scans linearly under the lock and returns the first image whose InstanceUID matches, or
		/// null when none does.
		/// </summary>
		public DicomImage this[string InstanceUID]
		{
			get
			{
				DicomImage I = null;

				lock (SyncRoot)
				{
					foreach (DicomImage J in this)
					{
						if (J.InstanceUID == InstanceUID)
						{
							I = J;
							break;
						}
					}
				}

				return (I);
			}
		}

		/// <summary>
		/// Shallow copy: the new collection holds the same DicomImage objects, added one by one
		/// through InsertItem, so each image also gains the clone's Invalidate subscription.
		/// </summary>
		public virtual object Clone()
		{
			DicomImageCollection Images = new DicomImageCollection();

			lock (this)
				foreach (DicomImage Image in this)
					Images.Add(Image);

			return (Images);
		}

		/// <summary>
		/// Returns the collection itself, so lock(SyncRoot) and lock(this) in this class take the
		/// same monitor.
		/// </summary>
		public object SyncRoot
		{
			get
			{
				return (this);
			}
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// Last is true only when the item was appended at the end: inserting into 3 items at index
		/// 3 gives Count 4 and 3 == 3, while inserting at index 0 gives false.
		/// </summary>
		protected override void InsertItem(int index, DicomImage item)
		{
			lock (SyncRoot)
				base.InsertItem(index, item);

			item.Invalidate += new DicomImage.CineClock(RaiseDataChanged);
			RaiseDataChanged(Count, index == Count - 1);
		}

		protected override void ClearItems()
		{
			// The snapshot is taken before clearing because afterwards the collection is empty and
			// the handlers could no longer be found to detach them.
			DicomImageCollection Images = Clone() as DicomImageCollection;

			lock (SyncRoot)
				base.ClearItems();

			foreach (DicomImage Image in Images)
			{
				Image.Invalidate -= RaiseDataChanged;
				Image.DetachViewers();
			}

			RaiseDataChanged(0, false);
		}

		protected override void RemoveItem(int index)
		{
			DicomImage image = base[index];
			image.Invalidate -= RaiseDataChanged;

			lock (SyncRoot)
				base.RemoveItem(index);

			// Detached once removed, so a viewer that still shows the image keeps its control.
			image.DetachViewers();

			RaiseDataChanged(Count, false);
		}

		protected override void SetItem(int index, DicomImage item)
		{
			DicomImage image = base[index];
			image.Invalidate -= RaiseDataChanged;

			lock (SyncRoot)
				base.SetItem(index, item);

			image.DetachViewers();

			// The replaced image loses its subscription and viewers above, and the incoming item
			// is subscribed here so its Invalidate still reaches DataChanged.
			item.Invalidate += new DicomImage.CineClock(RaiseDataChanged);
			RaiseDataChanged(Count, false);
		}

		/// <summary>
		/// Removing and reinserting fires both hooks, so listeners see two DataChanged events for
		/// one move.
		/// </summary>
		public void Move(int From, int To)
		{
			lock (this)
			{
				DicomImage Image = base[From];

				RemoveAt(From);
				Insert(To, Image);
			}
		}

		internal void RaiseDataChanged(int Count, bool Last)
		{
			DataChanged?.Invoke(this, Count, Last);
		}

		internal void RaiseDisplayChanged(DicomImage I, RectangleF R, DicomLabel L, bool First, bool Last)
		{
			DisplayChanged?.Invoke(this, I, R, L, First, Last);
		}

		/// <summary>
		/// Drops the sender so the method matches a sender-first handler shape; listeners always
		/// receive this collection as sender.
		/// </summary>
		internal void RaiseDisplayChanged(object O, DicomImage I, RectangleF R, DicomLabel L, bool First, bool Last)
		{
			RaiseDisplayChanged(I, R, L, First, Last);
		}

		public void Add(IEnumerable<DicomImage> value)
		{
			foreach (DicomImage Image in value)
				base.Add(Image);
		}

		/// <summary>
		/// Each data set is wrapped in a new DicomImage and appended through InsertItem.
		/// </summary>
		public void Add(IEnumerable<DicomDataSet> value)
		{
			foreach (DicomDataSet DataSet in value)
				base.Add(new DicomImage(DataSet));
		}

		public DicomImage Read(string FileName, ReadBehaviours ReadBehaviour = null)
		{
			DicomImage I = new DicomImage(FileName, ReadBehaviour);

			base.Add(I);

			return (I);
		}

		public DicomImage Read(byte[] Array, ReadBehaviours ReadBehaviour = null)
		{
			DicomImage I = new DicomImage(Array, ReadBehaviour);

			base.Add(I);

			return (I);
		}

		/// <summary>
		/// Images are built in parallel, and the loop index is used as the sorted key so Values
		/// comes back in the order of FileNames. The lock is needed because SortedList is not
		/// thread-safe.
		/// </summary>
		public void Read(IEnumerable<string> FileNames, ReadBehaviours ReadBehaviour = null)
		{
			SortedList<long, DicomImage> Images = new SortedList<long, DicomImage>();

			Parallel.ForEach(FileNames, (F, PLS, I) => { DicomImage Image = new DicomImage(F, ReadBehaviour); lock (Images) Images.Add(I, Image); } );

			Add(Images.Values);
		}

		public DicomImage Read(System.IO.Stream Stream, ReadBehaviours ReadBehaviour = null)
		{
			DicomImage I = new DicomImage(Stream, ReadBehaviour);

			base.Add(I);

			return (I);
		}

		/// <summary>
		/// The temporary data set collection is disposed once Send returns its result array.
		/// </summary>
		public int[] Send(string Node, Int32 Port, string CallingAE, string CalledAE)
		{
			using (DicomDataSetCollection Datasets = new DicomDataSetCollection(this))
				return (Datasets.Send(Node, Port, CallingAE, CalledAE));
		}

		/// <summary>
		/// Builds one data set from a clone of the first image, with a new SOP Instance UID and one
		/// pixel frame per image. An empty collection or any image whose size differs from the
		/// first throws.
		/// </summary>
		internal DicomDataSet BuildMultiFrameDataSet(bool Remove)
		{
			lock (this)
			{
				int Count = base.Count;

				if (Count <= 0)
					throw new DicomException(402);

				DicomImage First = base[0];
				DicomDataSet G = First.DataSet.Clone(true) as DicomDataSet;

				G.Add(Keyword.NumberOfFrames, Count.ToString());
				G.CachedFrameCount = 0;

				Array[] Frames = new Array[Count];

				G.Add(Keyword.SOPInstanceUID, DicomGlobal.NewUID());

				int F = 0;
				System.Drawing.Size FrameSize = System.Drawing.Size.Empty;

				// With Remove set, index F stays 0 and each pass takes and removes the current
				// head, so the list ends up empty; otherwise F walks forward over the images.
				for (int i = 1; i <= Count; i++)
				{
					DicomImage A = base[F];

					if (FrameSize == System.Drawing.Size.Empty)
						FrameSize = A.Size;
					else if (A.Size != FrameSize)
						throw new DicomException(704);

					Frames[i - 1] = A.DataSet.Pixels.GetFramePixels(1, A.DataSet, null, true).ToArray();

					if (Remove)
						RemoveAt(0);
					else
						F++;
				}

				G.AddPixelData(Frames, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
				G.Add(Keyword.PhotometricInterpretation, First.DataSet.UncompressedPI);
				return G;
			}
		}

		/// <summary>
		/// For each macro that applies to the first image's modality and has an attribute present
		/// in it, every image gets a sequence item with its own values of those attributes. The
		/// group goes to the shared sequence when all raw values equal the first image's, and per
		/// frame when the macro is per-frame or any value differs.
		/// </summary>
		public DicomImage MakeEnhancedMultiFrame(bool Remove)
		{
			string Modality = base[0][Keyword.Modality].ToString();
			DicomDataSetCollection Shared = new DicomDataSetCollection();
			DicomDataSetCollection PerFrame = new DicomDataSetCollection();
			Shared.Add(new DicomDataSet());

			// PerFrame is sized from Count now, before BuildMultiFrameDataSet may remove the
			// images.
			for (int f = 0; f < Count; f++)
				PerFrame.Add(new DicomDataSet());

			foreach (EnhancedMacros.Macro Group in EnhancedMacros.Macros)
			{
				if (!Group.AppliesTo(Modality))
					continue;

				bool Present = false;

				foreach (EnhancedMacros.MacroAttribute A in Group.Attributes)
					Present |= base[0][A.GetKeyword()].Exists;

				if (!Present)
					continue;

				List<DicomDataSetCollection> Sequences = new List<DicomDataSetCollection>();
				bool Varies = Group.IsPerFrame();

				foreach (DicomImage I in this)
				{
					DicomDataSet G = I.DataSet;

					DicomDataSetCollection Sequence = new DicomDataSetCollection();
					Sequences.Add(Sequence);

					DicomDataSet Item = new DicomDataSet();
					Sequence.Add(Item);

					foreach (EnhancedMacros.MacroAttribute A in Group.Attributes)
					{
						if (!G[A.GetKeyword()].Exists)
							continue;

						Item.Add(A.GetTag(), G[A.GetKeyword()]);

						if (Varies)
							continue;

						byte[] FirstData = base[0][A.GetKeyword()].RawData as byte[];
						byte[] ThisData = G[A.GetKeyword()].RawData as byte[];

						if (FirstData == null && ThisData == null)
							continue;

						// A null on one side only or a length mismatch already counts as a
						// difference, which keeps the byte loop below within both arrays.
						if (FirstData == null || ThisData == null || FirstData.Length != ThisData.Length)
						{
							Varies = true;
							continue;
						}

						for (int i = 0; i < FirstData.Length; i++)
							Varies |= FirstData[i] != ThisData[i];
					}
				}

				if (Varies)
				{
					for (int f = 0; f < Count; f++)
						PerFrame[f].Add(Group.GetSequenceKeyword(), Sequences[f]);
				}
				else
					Shared[0].Add(Group.GetSequenceKeyword(), Sequences[0]);
			}

			DicomDataSet DataSet = BuildMultiFrameDataSet(Remove);

			DataSet.Add(Keyword.SharedFunctionalGroupsSequence, Shared);
			DataSet.Add(Keyword.PerFrameFunctionalGroupsSequence, PerFrame);

			// Attributes now held in functional groups are removed from the top level, together
			// with the listed removed attributes.
			foreach (EnhancedMacros.Macro Group in EnhancedMacros.Macros)
				if (Group.AppliesTo(Modality))
					foreach (EnhancedMacros.MacroAttribute A in Group.Attributes)
						DataSet.Remove(A.GetKeyword());

			foreach (EnhancedMacros.MacroAttribute A in EnhancedMacros.RemovedAttributes)
				DataSet.Remove(A.GetKeyword());

			return (new DicomImage(DataSet));
		}

		public DicomImage MakeMultiFrame(bool remove)
		{
			lock (this)
			{
				DicomDataSet DataSet = null;
				double? Spacing = null;

				// Spacing is the distance between the first two image positions, for example
				// (0,0,0) and (0,0,2.5) give 2.5. It is read before building because removal can
				// empty the collection.
				if (Count >= 2)
				{
					DicomAttribute PositionA = base[0][Keyword.ImagePositionPatient];
					DicomAttribute PositionB = base[1][Keyword.ImagePositionPatient];

					if (PositionA.ExistsWithValue && PositionB.ExistsWithValue)
					{
						Vector3D C = PositionA.GetVector(1);
						Vector3D D = PositionB.GetVector(1);
						Vector3D E = C - D;

						Spacing = E.Length;
					}
				}

				DataSet = BuildMultiFrameDataSet(remove);
				// Every built multi-frame gets the same fixed frame time of 10.
				DataSet.SetFrameTime(10f);

				if (Spacing.HasValue)
					DataSet.Add(Keyword.SpacingBetweenSlices, Spacing);

				return (new DicomImage(DataSet));
			}
		}
	}
}
