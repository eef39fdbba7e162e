using System;

using System.Collections.Generic;

using System.Collections.ObjectModel;

using System.Threading;

using System.Drawing;

using System.Drawing.Drawing2D;

using System.Windows.Forms;

using System.Collections;

using WelroVo.Enums;



namespace WelroVo

{

	/// <summary>

	/// A collection of annotations.

	/// </summary>

	[Serializable()]

	public class DicomLabelCollection : Collection<DicomLabel>, ICloneable

	{

		#region fields

		//-------------------------------------------------------------------------

		private Object InternalTag = null;

		private readonly Object lockObj = new Object();

		internal delegate void LabelsChangedHandler(Object Sender, DicomLabel Label);

		[NonSerialized]

		private LabelsChangedHandler LabelsChangedEvent = null;

		#endregion

		//-------------------------------------------------------------------------

		/// <summary>

		/// Initializes a new instance of the <see cref="DicomLabelCollection"/> class.

		/// </summary>

		public DicomLabelCollection()

		{

			Tag = null;

		}

		//-------------------------------------------------------------------------

		/// <summary>

		/// Initializes a new instance of the <see cref="DicomLabelCollection"/> class and adds a <see cref="DicomLabel"/>.

		/// </summary>

		public DicomLabelCollection(IEnumerable<DicomLabel> Items)

		{

			Tag = null;



			Add(Items);



		}

		//-------------------------------------------------------------------------

		/// <summary>

		/// Programmer defined extra data (default=null)

		/// </summary>

		public Object Tag

		{

			get

			{

				return this.InternalTag;

			}

			set

			{

				this.InternalTag = value;

			}

		}

		//-------------------------------------------------------------------------

		internal event LabelsChangedHandler LabelsChanged

		{

			add

			{

				LabelsChangedHandler Current;

				LabelsChangedHandler Original;



				// Lock-free add: read the current delegate, build the combined one, and retry if
				// another thread replaced the field in between. Without the retry a concurrent
				// subscribe could be lost.
				do

				{

					Original = this.LabelsChangedEvent;

					Current = (LabelsChangedHandler)Delegate.Combine(Original, value);

				} while (Original != Interlocked.CompareExchange(ref this.LabelsChangedEvent, Current, Original));

			}

			remove

			{

				LabelsChangedHandler Current;

				LabelsChangedHandler Original;



				// Same retry loop as add, so a concurrent subscribe or unsubscribe is never
				// overwritten.
				do

				{

					Original = this.LabelsChangedEvent;

					Current = (LabelsChangedHandler)Delegate.Remove(Original, value);

				} while (Original != Interlocked.CompareExchange(ref this.LabelsChangedEvent, Current, Original));

			}

		}

		//-------------------------------------------------------------------------

		/// <summary>

		/// Add multiple annotations

		/// </summary>

		public void Add(IEnumerable<DicomLabel> Items)

		{

			foreach (DicomLabel Item in Items)

			{

				this.Add(Item);

			}

		}

		//-------------------------------------------------------------------------

		/// <summary>

		/// Remove multiple annotations

		/// </summary>

		public void Remove(IEnumerable<DicomLabel> Items)

		{

			foreach (DicomLabel Item in Items)

			{

				this.Remove(Item);

			}

		}

		//-------------------------------------------------------------------------

		internal void RaiseLabelsChanged(Object Sender, DicomLabel Label)

		{

			// Listeners always receive this collection as sender, whatever Sender was passed in. A
			// label's own Invalidate is forwarded here, so it appears to come from the collection.
			if (this.LabelsChangedEvent != null) LabelsChangedEvent(this, Label);

		}

		//-------------------------------------------------------------------------

		/// <summary>

		/// Inserts an element into the collection at the specified index.

		/// </summary>

		/// <param name="item">The object to insert. The value can be null for reference types.</param>

		/// <param name="index">The zero-based index at which item should be inserted.</param>

		/// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is less than zero.-or-<paramref name="index"/> is greater than <see cref="System.Collections.ObjectModel.Collection{T}.Count"/>.</exception>

		protected override void InsertItem(int index, DicomLabel item)

		{

			lock (lockObj)

			{

				base.InsertItem(index, item);

			}

			// Subscribing after the insert means a label change raised from here on is forwarded
			// to collection listeners.
			item.Invalidate += new WelroVo.Delegates.LabelChangedHandler(this.RaiseLabelsChanged);

			this.RaiseLabelsChanged(this, item);

		}

		//-------------------------------------------------------------------------

		/// <summary>

		/// Removes the element at the specified index.

		/// </summary>

		/// <param name="index">The zero-based index of the element to remove.</param>

		/// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is less than zero.-or- <paramref name="index"/> is equal to or greater than <see cref="System.Collections.ObjectModel.Collection{T}.Count"/>.</exception>

		protected override void RemoveItem(int index)

		{

			DicomLabel Item = base[index];

			// Unsubscribe before removal so the removed label no longer reports changes through
			// this collection.
			Item.Invalidate -= new WelroVo.Delegates.LabelChangedHandler(this.RaiseLabelsChanged);



			lock (lockObj)

			{

				base.RemoveItem(index);

			}

			// Listeners get the removed label, which is no longer in the collection.
			this.RaiseLabelsChanged(this, Item);

		}

		//-------------------------------------------------------------------------

		/// <summary>

		/// Removes all elements from the collection.

		/// </summary>

		protected override void ClearItems()

		{

			// Unsubscribe first so the removed labels no longer report changes through this
			// collection.
			foreach (DicomLabel Item in this)
				Item.Invalidate -= new WelroVo.Delegates.LabelChangedHandler(this.RaiseLabelsChanged);

			lock (lockObj)

			{

				base.ClearItems();

			}

			// A null label tells listeners that the whole collection changed.
			this.RaiseLabelsChanged(this, null);

		}

		//-------------------------------------------------------------------------

		/// <summary>

		/// Replaces the element at the specified index.

		/// </summary>

		/// <param name="index">The zero-based index of the element to replace.</param>

		/// <param name="item">The new value for the element at the specified index. The value can be null for reference types.</param>

		protected override void SetItem(int index, DicomLabel item)

		{

			// The old label is unhooked and the new one hooked, so only labels in the collection
			// forward changes.
			DicomLabel Removed = base[index];

			Removed.Invalidate -= new WelroVo.Delegates.LabelChangedHandler(this.RaiseLabelsChanged);



			lock (lockObj)

			{

				base.SetItem(index, item);

			}

			// notify insert and remove

			item.Invalidate += new WelroVo.Delegates.LabelChangedHandler(this.RaiseLabelsChanged);

			// Two notifications are raised, the new label first and then the replaced one.
			this.RaiseLabelsChanged(this, item);

			this.RaiseLabelsChanged(this, Removed);



		}

		#region internal

		//-------------------------------------------------------------------------

		/// <summary>

		/// Performs a deep clone of the object

		/// </summary>

		/// <returns>A new Cloned object</returns>

		public virtual Object Clone()

		{

			return Clone(false);

		}

		//-------------------------------------------------------------------------

		/// <summary>

		/// Performs either a deep or shallow clone of the collection.

		/// </summary>

		/// <param name="Deep">False=create a new collection that references any contained items. True=create a new collection of cloned contained items.</param>

		/// <returns>A new collection which is either a shallow or deep copy.</returns>

		public virtual Object Clone(Boolean Deep)

		{

			// The copy starts with no listeners and a null Tag, and neither is carried over.
			DicomLabelCollection NewItems = new DicomLabelCollection();



			lock (lockObj)

			{

				foreach (DicomLabel Item in this)

				{

					if (Deep == true)

					{

						NewItems.Add(Item.Clone());

					}

					else

					{

						NewItems.Add(Item);

					}

				}

			}



			return NewItems;

		}

		#endregion

		#region internals

		internal void RefreshLabels(String Name)

		{

			for (int Index = 0; Index < this.Count; Index++)

			{

				this[Index].Reset();

			}

		}

		//-------------------------------------------------------------------------

		internal bool HasDrawableLabels(Boolean BitmapOnly)

		{

			lock (lockObj)

			{

				foreach (DicomLabel Label in this)

				{

					// With BitmapOnly set, only bitmap labels are checked. Otherwise every label
					// is checked.
					if (Label.LabelType != LabelType.Bitmap && BitmapOnly == true) continue;



					if (DicomHelpers.IsColored(GraphicsExtensions.PenColor(Label.Pen)))

					{

						return true;

					}



					// Only solid brushes have a single colour to test. Other brush types never
					// make this true.
					if (Label.Brush is SolidBrush && DicomHelpers.IsColored(((SolidBrush)Label.Brush).Color))

					{

						return true;

					}

				}

				return false;

			}

		}

		//-------------------------------------------------------------------------

		internal void AddShutterAttributes(DicomDataSetCollection Parent, DicomDataSetCollection psDefinitionFileList, DicomDataSet Root, Boolean RenderOverlays, DicomImage Image, Size ImageSize)

		{

			Int32 LayerIndex = 0;

			Rectangle ClippingArea = new Rectangle(Point.Empty, ImageSize);

			// Shutter coordinates come straight from label areas and points, so shutter labels
			// must be in image scale mode.
			Matrix[] Matrices = Image.CreateTransforms(ClippingArea, Image.Matrix(ImageSize));



			lock (lockObj)

			{

				List<String> ShapeKeywords = new List<String>();



				for (int LabelIndex = 0; LabelIndex < this.Count; LabelIndex++)

				{

					if (this[LabelIndex].IncludeInPresentationState == false) continue;



					DicomLabel Label = this[LabelIndex];



					// Shutters are written as attributes on Root, not drawn, and only labels
					// marked for the presentation state get here.
					if (Label.isShutter == true)

					{

						if (Label.ScaleMode != ScaleMode.doLabelScaleImage)

						{

							// A shutter in any other scale mode is rejected.
							throw new DicomException(546);

						}



						String FGShapeKeyword = null;



						switch (Label.LabelType)

						{

							case LabelType.Rectangle:

							{

								// Normalizing makes left/top the smaller edge even when the area
								// has a negative width or height.
								RectangleF r = DicomHelpers.Normalize(Label.Area);



								Root.Add(Keyword.ShutterLeftVerticalEdge, r.Left);

								Root.Add(Keyword.ShutterRightVerticalEdge, r.Right);

								Root.Add(Keyword.ShutterUpperHorizontalEdge, r.Top);

								Root.Add(Keyword.ShutterLowerHorizontalEdge, r.Bottom);



								FGShapeKeyword = "RECTANGULAR";

								break;

							}

							case LabelType.Ellipse:

							{

								// Only a true circle can be written as a circular shutter, so an
								// ellipse whose width differs from its height is rejected.
								if (Label.Area.Width != Label.Area.Height)

								{

									throw new DicomException(547);

								}

								Point Centre = Point.Round(DicomHelpers.GetCenter(Label.Area));

								// The centre is stored as row then column, that is Y before X.
								Root.Add(Keyword.CenterOfCircularShutter, new Int32[] { Centre.Y, Centre.X });

								// The radius is half the height, rounded. Math.Round rounds halves
								// to even, so a height of 101 gives 50.5 and then 50.
								Root.Add(Keyword.RadiusOfCircularShutter, (Int32)Math.Round((double)(Label.Area.Height / 2f)));



								FGShapeKeyword = "CIRCULAR";

								break;

							}

							case LabelType.Polygon:

							{

								Int64 PolygonCount = Label.Points.Length;



								// Vertices are interleaved row, column per point. Points (10,20)
								// and (30,40) give [20,10,40,30].
								Int32[] VerticesOfThePolygonalShutter = new Int32[PolygonCount * 2];



								for (int PolygonIndex = 0; PolygonIndex < PolygonCount; PolygonIndex++)

								{

									Point P = Point.Round(Label.Points[PolygonIndex]);



									VerticesOfThePolygonalShutter[PolygonIndex * 2] = P.Y;

									VerticesOfThePolygonalShutter[PolygonIndex * 2 + 1] = P.X;

								}

								Root.Add(Keyword.VerticesOfThePolygonalShutter, VerticesOfThePolygonalShutter);



								FGShapeKeyword = "POLYGONAL";

								break;

							}

							// Only rectangles, circles and polygons can be shutters. Any other
							// shutter label type throws.
							default:

								throw new DicomException(548);

						}



						// Each shutter shape may appear once, so a second rectangle, circle or
						// polygon throws with the shape name.
						if (ShapeKeywords.Contains(FGShapeKeyword))

						{

							throw new DicomException(549, FGShapeKeyword);

						}

						ShapeKeywords.Add(FGShapeKeyword);

					}

					else

					{

						using (Control BitmapControl = new Control())
						using (Graphics BitmapGraphics = BitmapControl.CreateGraphics())

						{

							using (GdiRenderer Renderer = new GdiRenderer(BitmapGraphics))

							{

								RectangleF Bounds = default(RectangleF);

								// Each non-shutter label is traversed and rendered onto a
								// throwaway control's graphics so that AppendLayer runs for every
								// drawn item. LayerIndex is passed by reference, so layer
								// numbering keeps counting across all labels rather than
								// restarting per label.
								Label.VisitLabelTree((Target, Item, ItemMatrices) =>

								{

									Item.RenderLabel(Parent, psDefinitionFileList, RenderOverlays, ref LayerIndex, ItemMatrices, ClippingArea, Image, ImageSize, Label, Matrices);

									return Item.RenderLabel(Renderer, ItemMatrices, ClippingArea, Image, false, Target);

								}, Matrices, null, ref Bounds);

							}

						}

					}

				}

				if (ShapeKeywords.Count > 0)

				{

					// Shape names are listed in label order. The attribute is only written when at
					// least one shutter was found.
					Root.Add(Keyword.ShutterShape, ShapeKeywords.ToArray());

				}

			}

		}

		//-------------------------------------------------------------------------

		internal void DrawLabelOnFrame(IGraphicsContext Context, Matrix[] Matrices, Rectangle ClippingArea, DicomImage Image, Int32 Frame, Boolean Redraw)

		{

			for (int Index = 0; Index < this.Count; Index++)

			{

				DicomLabel Label = this[Index];



				// Each label is locked while it is tested and laid out, so the list is not locked
				// during drawing.
				lock (Label)

				{

					// An empty frame list means the label is drawn on every frame.
					if (Label.FrameList.Count == 0 || Label.FrameList.Contains(Frame))

					{

						Label.ProcessLabels(Context, Matrices, ClippingArea, Image != null ? Image.LabelImage(Label) : null);

					}

				}

			}

		}

		#endregion



	}

}
