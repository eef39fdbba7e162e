/*
 * Keeps an ordered list of DicomLabel objects and raises the internal LabelsChanged event when a
 * label is inserted, removed, replaced or cleared, or when a label raises its own Invalidate
 * event. The insert, remove and set overrides change the underlying list inside a lock on the
 * collection. They then attach or detach OnLabelChanged on the label's Invalidate event and raise
 * the notification after the lock is released. WriteShutterAttributes writes the labels marked for
 * the presentation state into DICOM data sets. Ordinary labels go through their label tree, and
 * shutter labels become polygonal, rectangular or circular shutter attributes. RenderLabels draws
 * only the labels whose frame list matches the image's current frame.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using Matrix = System.Drawing.Drawing2D.Matrix;

namespace WelroVo {
	[Serializable]
	public class DicomLabelCollection : Collection<DicomLabel>, ICloneable
	{
		private object m_Tag = null;
		public object Tag
		{
			get
			{
				return m_Tag;
			}
			set
			{
				m_Tag = value;
			}
		}

		public DicomLabelCollection()
			: base()
		{
		}

		public DicomLabelCollection(IEnumerable<DicomLabel> Items)
			: base()
		{
			// Each label goes through InsertItem, so every one is hooked and raises its own
			// notification.
			Add(Items);
		}

		public virtual object Clone()
		{
			return Clone(false);
		}

		internal delegate void LabelChangedCallback(object Sender, DicomLabel Label);

		/// <summary>
		/// Handlers are not serialized, so after binary deserialization the field is null until
		/// something subscribes again.
		/// </summary>
		[NonSerialized()]
		private LabelChangedCallback OutlineChangedEvent;
		internal event LabelChangedCallback LabelsChanged
		{
			add
			{
				// Lock-free update: CompareExchange swaps in the combined delegate only if no
				// other thread changed the field since it was read, and otherwise retries with the
				// newer value.
				LabelChangedCallback Temp = OutlineChangedEvent;
				LabelChangedCallback Comparand;
				do {
					Comparand = Temp;
					Temp = Interlocked.CompareExchange(ref OutlineChangedEvent, (LabelChangedCallback)Delegate.Combine(Comparand, value), Comparand);
				} while ( object.ReferenceEquals(Temp, Comparand) == false );
			}
			remove
			{
				LabelChangedCallback Temp = OutlineChangedEvent;
				LabelChangedCallback Comparand;
				do {
					Comparand = Temp;
					Temp = Interlocked.CompareExchange(ref OutlineChangedEvent, (LabelChangedCallback)Delegate.Remove(Comparand, value), Comparand);
				} while ( object.ReferenceEquals(Temp, Comparand) == false );
			}
		}

		public void Add(IEnumerable<DicomLabel> Items)
		{
			foreach ( DicomLabel Item in Items ) {
				Add(Item);
			}
		}

		public void Remove(IEnumerable<DicomLabel> Items)
		{
			foreach ( DicomLabel Item in Items ) {
				Remove(Item);
			}
		}

		internal void OnLabelChanged(object Sender, DicomLabel Label)
		{
			// The Sender argument is ignored and the collection is always reported as sender; with
			// no subscribers nothing happens.
			OutlineChangedEvent?.Invoke(this, Label);
		}

		protected override void InsertItem(int index, DicomLabel item)
		{
			lock (this) {
				base.InsertItem(index, item);
			}
			item.Invalidate += this.OnLabelChanged;
			OnLabelChanged(this, item);
		}

		protected override void RemoveItem(int index)
		{
			// The label is read before removal so that it can still be unhooked and reported
			// afterwards.
			DicomLabel Item = this[index];
			Item.Invalidate -= this.OnLabelChanged;
			lock (this) {
				base.RemoveItem(index);
			}
			OnLabelChanged(this, Item);
		}

		protected override void ClearItems()
		{
			lock (this) {
				base.ClearItems();
			}
			// A clear reports a null label, so handlers must accept null.
			OnLabelChanged(this, null);
		}

		protected override void SetItem(int index, DicomLabel item)
		{
			// Subscribers are notified twice, first with the new label and then with the replaced
			// one.
			DicomLabel Item = this[index];
			Item.Invalidate -= this.OnLabelChanged;
			lock (this) {
				base.SetItem(index, item);
			}
			item.Invalidate += this.OnLabelChanged;
			OnLabelChanged(this, item);
			OnLabelChanged(this, Item);
		}

		public virtual object Clone(bool Deep)
		{
			// A shallow clone shares the same label instances, and Tag is not copied.
			DicomLabelCollection Result = new DicomLabelCollection();
			lock (this) {
				foreach ( DicomLabel Entry in this ) {
					if ( Deep ) {
						Result.Add(Entry.Clone());
					} else {
						Result.Add(Entry);
					}
				}
			}
			return Result;
		}

		internal void DumpTree(string Indent)
		{
			// Each level of the tree is indented two more spaces than its parent.
			for ( int I = 0; I <= Count - 1; I++ ) {
				this[I].OnTextChanged(Indent + "  ");
			}
		}

		internal bool AllLabelsSolid(bool BitmapsOnly)
		{
			lock (this) {
				foreach ( DicomLabel Item in this ) {
					if ( Item.LabelType != Enums.LabelType.Bitmap && BitmapsOnly ) {
						continue;
					}
					// Returns true at the first checked label whose pen colour, or solid-brush
					// colour, is grayish; an empty collection yields false.
					if ( ImageUtilities.IsGrayish(GraphicsExtensions.GetPenColor(Item.Pen)) ) {
						return true;
					}
					if ( Item.Brush.GetType() == typeof(System.Drawing.SolidBrush) ) {
						if ( ImageUtilities.IsGrayish(((System.Drawing.SolidBrush)Item.Brush).Color) ) {
							return true;
						}
					}
				}
			}
			return false;
		}

		internal void WriteShutterAttributes(DicomDataSetCollection DataSets, DicomDataSetCollection PresentationState, DicomDataSet Shutter, bool IncludeGraphics, DicomImage Image, Size ImageSize)
		{
			int Index = 0;
			List<string> Shapes = new List<string>();
			Rectangle Image_Area = new Rectangle(Point.Empty, ImageSize);
			// The transforms are built once for the whole image area and reused for every label.
			Matrix[] Transforms = Image.BuildTransforms(Image_Area, Image.Matrix(ImageSize));
			lock (this) {
				for ( int I = 0; I <= Count - 1; I++ ) {
					DicomLabel Item = this[I];
					if ( Item.IncludeInPresentationState == false ) {
						continue;
					}
					if ( Item.isShutter == false ) {
						// A temporary Control supplies the Graphics for the renderer; each tree
						// node first writes its data-set entries, advancing Index by reference,
						// and is then rendered.
						using ( Graphics Graphics = new Control().CreateGraphics() ) {
							using ( GdiRenderer Graphics_ = new GdiRenderer(Graphics) ) {
								RectangleF User_Area = default(RectangleF);
								Item.VisitLabelTree((Parent, Child, Matrices) => {
									Child.RenderLabel(DataSets, PresentationState, IncludeGraphics, ref Index, Matrices, Image_Area, Image, ImageSize, Item, Transforms);
									return Child.RenderLabel(Graphics_, Matrices, Image_Area, Image, false, Parent);
								}, Transforms, null, ref User_Area);
							}
						}
						continue;
					}
					if ( Item.ScaleMode != Enums.ScaleMode.doLabelScaleImage ) {
						throw new DicomException(546);
					}
					string Shape;
					switch ( Item.LabelType ) {
						case Enums.LabelType.Polygon:
							int PointCount = Item.Points.Length;
							int[] Points = new int[PointCount * 2];
							for ( int J = 0; J <= PointCount - 1; J++ ) {
								Point Vertex = Point.Round(Item.Points[J]);
								// Vertices are stored as row then column: a point (10.4, 20.6)
								// rounds to (10, 21) and is written as 21, 10.
								Points[J * 2] = Vertex.Y;
								Points[J * 2 + 1] = Vertex.X;
							}
							Shutter.Add(Enums.Keyword.VerticesOfThePolygonalShutter, Points);
							Shape = "POLYGONAL";
							break;
						case Enums.LabelType.Rectangle:
							// Normalizing ensures Left is not greater than Right and Top is not
							// greater than Bottom, even when the area has negative width or
							// height.
							RectangleF Area = ImageUtilities.NormalizeRectangle(Item.Area);
							Shutter.Add(Enums.Keyword.ShutterLeftVerticalEdge, Area.Left);
							Shutter.Add(Enums.Keyword.ShutterRightVerticalEdge, Area.Right);
							Shutter.Add(Enums.Keyword.ShutterUpperHorizontalEdge, Area.Top);
							Shutter.Add(Enums.Keyword.ShutterLowerHorizontalEdge, Area.Bottom);
							Shape = "RECTANGULAR";
							break;
						case Enums.LabelType.Ellipse:
							// Only circles are allowed; for a 100 by 100 area at (10, 20), the
							// centre (60, 70) is written as 70, 60 and the radius is 50.
							if ( Item.Area.Width != Item.Area.Height ) {
								throw new DicomException(547);
							}
							Point Point_ = Point.Round(ImageUtilities.RectangleCenter(Item.Area));
							Shutter.Add(Enums.Keyword.CenterOfCircularShutter, new int[]{ Point_.Y, Point_.X });
							Shutter.Add(Enums.Keyword.RadiusOfCircularShutter, (int)Math.Round(Item.Area.Height / 2f));
							Shape = "CIRCULAR";
							break;
						default:
							throw new DicomException(548);
					}
					// Each shutter shape may appear once; a second label of the same shape throws.
					if ( Shapes.Contains(Shape) ) {
						throw new DicomException(549, Shape);
					}
					Shapes.Add(Shape);
				}
				// ShutterShape lists the shapes in the order they were met and is written only if
				// at least one shutter was found.
				if ( Shapes.Count > 0 ) {
					Shutter.Add(Enums.Keyword.ShutterShape, Shapes.ToArray());
				}
			}
		}

		internal void RenderLabels(IGraphicsContext Graphics, Matrix[] Matrix, Rectangle Area, DicomImage Image)
		{
			for ( int I = 0; I <= Count - 1; I++ ) {
				DicomLabel Item = this[I];
				lock (Item) {
					// An empty frame list means the label is drawn on every frame; when the image
					// is null, only those labels are drawn, with a null label image.
					if ( (Item.FrameList.Count == 0) || (Image != null && Item.FrameList.Contains(Image.Frame)) ) {
						Item.ProcessLabels(Graphics, Matrix, Area, Image == null ? null : Image.LabelImage(Item));
					}
				}
			}
		}
	}
}
