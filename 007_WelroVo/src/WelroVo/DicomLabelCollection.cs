/*
 * Holds the labels shown on a DICOM image and raises LabelsChanged whenever a label is inserted,
 * removed, replaced or cleared, or when a contained label fires its own Invalidate event. The
 * underlying list is only mutated inside lock(this), and notifications are raised after the lock
 * is released. AddShutterAttributes builds one RenderContext and walks every label flagged for the
 * presentation state. Shutter labels are written into a data set as shutter geometry, and all
 * other labels are laid out through a LabelRenderer. DrawLabels paints the labels that belong to
 * the current frame.
 */
using WelroVo.Enums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;

namespace WelroVo
{
	[Serializable]
	public class DicomLabelCollection : Collection<DicomLabel>, ICloneable
	{
		/// <summary>
		/// Per-call state shared by every LabelRenderer in one AddShutterAttributes pass; ItemIndex
		/// is passed by ref to AddLayerLabel, so a change made for one child carries over to the
		/// next child and the next label.
		/// </summary>
		private sealed class RenderContext
		{
			public DicomDataSetCollection SourceSet;

			public DicomDataSetCollection TargetSet;

			public bool IsPresentation;

			public int ItemIndex;

			public Rectangle Bounds;

			public DicomImage Image;

			public Size ImageSize;

			public Matrix[] Transforms;
		}

		private sealed class LabelRenderer
		{
			public DicomLabel Label;

			public GdiCanvas Graphics;

			public RenderContext Context;

			/// <summary>
			/// Callback handed to LayoutChildren: it first records the child's layer data from the
			/// shared context and the owning Label, then draws the child on Graphics with parent
			/// passed through, and returns the resulting bounds.
			/// </summary>
			internal TransformedBounds RenderLabel(DicomLabel parent, DicomLabel child, Matrix[] transforms)
			{
				child.AddLayerLabel(Context.SourceSet, Context.TargetSet, Context.IsPresentation, ref Context.ItemIndex, transforms, Context.Bounds, Context.Image, Context.ImageSize, Label, Context.Transforms);
				return child.DrawLabel((RenderSurface)Graphics, transforms, Context.Bounds, Context.Image, false, parent);
			}
		}

		internal delegate void LabelChangedEventHandler(object sender, DicomLabel label);

		private object m_Tag;

		/// <summary>
		/// Handlers are not serialized, so a deserialized collection has no subscribers until code
		/// subscribes again.
		/// </summary>
		[NonSerialized]
		private LabelChangedEventHandler labelsChanged;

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
		{
			m_Tag = null;
		}

		public DicomLabelCollection(IEnumerable<DicomLabel> Items)
		{
			m_Tag = null;
			Add(Items);
		}

		public virtual object Clone()
		{
			return Clone(Deep: false);
		}

		/// <summary>
		/// The CompareExchange loop retries whenever another thread replaced the delegate between
		/// the read and the swap, so concurrent subscribe and unsubscribe calls never drop each
		/// other's handlers.
		/// </summary>
		internal event LabelChangedEventHandler LabelsChanged
		{
			add
			{
				LabelChangedEventHandler current = labelsChanged;
				LabelChangedEventHandler original;
				do
				{
					original = current;
					LabelChangedEventHandler combined = (LabelChangedEventHandler)Delegate.Combine(original, value);
					current = Interlocked.CompareExchange(ref labelsChanged, combined, original);
				}
				while ((object)current != original);
			}
			remove
			{
				LabelChangedEventHandler current = labelsChanged;
				LabelChangedEventHandler original;
				do
				{
					original = current;
					LabelChangedEventHandler combined = (LabelChangedEventHandler)Delegate.Remove(original, value);
					current = Interlocked.CompareExchange(ref labelsChanged, combined, original);
				}
				while ((object)current != original);
			}
		}

		public void Add(IEnumerable<DicomLabel> Items)
		{
			using IEnumerator<DicomLabel> enumerator = Items.GetEnumerator();
			while (enumerator.MoveNext())
			{
				DicomLabel current = enumerator.Current;
				Add(current);
			}
		}

		public void Remove(IEnumerable<DicomLabel> Items)
		{
			using IEnumerator<DicomLabel> enumerator = Items.GetEnumerator();
			while (enumerator.MoveNext())
			{
				DicomLabel current = enumerator.Current;
				Remove(current);
			}
		}

		/// <summary>
		/// The signature matches DicomLabel.Invalidate so this method can be subscribed to it
		/// directly; the incoming sender is ignored and the collection is always reported as
		/// sender.
		/// </summary>
		internal void RaiseLabelsChanged(object sender, DicomLabel label)
		{
			labelsChanged?.Invoke(this, label);
		}

		/// <summary>
		/// The label is subscribed only after it is in the list, and the event is raised outside
		/// the lock so handlers never run while the collection is held.
		/// </summary>
		protected override void InsertItem(int index, DicomLabel item)
		{
			lock (this)
			{
				base.InsertItem(index, item);
			}
			item.Invalidate += RaiseLabelsChanged;
			RaiseLabelsChanged(this, item);
		}

		/// <summary>
		/// The label is unsubscribed before removal and then reported as the changed label.
		/// </summary>
		protected override void RemoveItem(int index)
		{
			DicomLabel item = base[index];
			item.Invalidate -= RaiseLabelsChanged;
			lock (this)
			{
				base.RemoveItem(index);
			}
			RaiseLabelsChanged(this, item);
		}

		/// <summary>
		/// A null label tells handlers that the whole collection changed rather than a single
		/// label.
		/// </summary>
		protected override void ClearItems()
		{
			lock (this)
			{
				base.ClearItems();
			}
			RaiseLabelsChanged(this, null);
		}

		/// <summary>
		/// Handlers see two notifications, first for the new label and then for the replaced one;
		/// setting the same label again leaves it subscribed exactly once.
		/// </summary>
		protected override void SetItem(int index, DicomLabel item)
		{
			DicomLabel item2 = base[index];
			item2.Invalidate -= RaiseLabelsChanged;
			lock (this)
			{
				base.SetItem(index, item);
			}
			item.Invalidate += RaiseLabelsChanged;
			RaiseLabelsChanged(this, item);
			RaiseLabelsChanged(this, item2);
		}

		/// <summary>
		/// A shallow clone shares the label instances, so both collections end up subscribed to the
		/// same labels; Tag is not copied.
		/// </summary>
		public virtual object Clone(bool Deep)
		{
			DicomLabelCollection dicomLabelCollection = new DicomLabelCollection();
			lock (this)
			{
				using IEnumerator<DicomLabel> enumerator = GetEnumerator();
				while (enumerator.MoveNext())
				{
					DicomLabel current = enumerator.Current;
					if (Deep)
					{
						((Collection<DicomLabel>)dicomLabelCollection).Add(current.Clone());
					}
					else
					{
						((Collection<DicomLabel>)dicomLabelCollection).Add(current);
					}
				}
				return dicomLabelCollection;
			}
		}

		/// <summary>
		/// Resets every label's state without taking the lock and without raising LabelsChanged.
		/// </summary>
		internal void InvalidateLabels(string reason)
		{
			for (int num = 0; num < Count; num++)
			{
				base[num].ResetState();
			}
		}

		/// <summary>
		/// Returns true at the first label whose pen color, or solid brush color, passes
		/// GeometryHelper.IsGray; with bitmapsOnly set, non-bitmap labels are skipped, and for
		/// non-solid brushes only the pen is checked.
		/// </summary>
		internal bool HasRenderableLabels(bool bitmapsOnly)
		{
			lock (this)
			{
				using IEnumerator<DicomLabel> enumerator = GetEnumerator();
				while (enumerator.MoveNext())
				{
					DicomLabel current = enumerator.Current;
					if (current.LabelType != LabelType.Bitmap && bitmapsOnly)
					{
						continue;
					}
					if (GeometryHelper.IsGray(ColorConverter.GetPenColor(current.Pen)))
					{
						return true;
					}
					if (current.Brush.GetType() == typeof(SolidBrush) && GeometryHelper.IsGray(((SolidBrush)current.Brush).Color))
					{
						return true;
					}
				}
				return false;
			}
		}

		internal void AddShutterAttributes(DicomDataSetCollection sourceSet, DicomDataSetCollection targetSet, DicomDataSet dataSet, bool isPresentation, DicomImage image, Size renderSize)
		{
			RenderContext context = new RenderContext();
			context.SourceSet = sourceSet;
			context.TargetSet = targetSet;
			context.IsPresentation = isPresentation;
			context.Image = image;
			context.ImageSize = renderSize;
			context.ItemIndex = 0;
			// Layout space starts at the origin and is sized to renderSize, with transforms
			// derived from the image matrix for that size.
			context.Bounds = new Rectangle(Point.Empty, context.ImageSize);
			context.Transforms = context.Image.CreateTransforms(context.Bounds, context.Image.Matrix(new SizeF(context.ImageSize)));
			lock (this)
			{
				List<string> list = new List<string>();
				for (int i = 0; i < Count; i++)
				{
					if (!base[i].IncludeInPresentationState)
					{
						continue;
					}
					LabelRenderer renderer = new LabelRenderer();
					renderer.Context = context;
					renderer.Label = base[i];
					if (renderer.Label.isShutter)
					{
						// A shutter must use doLabelScaleImage; any other mode throws before
						// anything is written for that label.
						if (renderer.Label.ScaleMode != ScaleMode.doLabelScaleImage)
						{
							throw new DicomException(546);
						}
						string shape = null;
						switch (renderer.Label.LabelType)
						{
						case LabelType.Rectangle:
						{
							RectangleF rectangleF = GeometryHelper.Normalize(renderer.Label.Area);
							dataSet.Add(Keyword.ShutterLeftVerticalEdge, rectangleF.Left);
							dataSet.Add(Keyword.ShutterRightVerticalEdge, rectangleF.Right);
							dataSet.Add(Keyword.ShutterUpperHorizontalEdge, rectangleF.Top);
							dataSet.Add(Keyword.ShutterLowerHorizontalEdge, rectangleF.Bottom);
							shape = "RECTANGULAR";
							break;
						}
						case LabelType.Ellipse:
						{
							if (renderer.Label.Area.Width != renderer.Label.Area.Height)
							{
								throw new DicomException(547);
							}
							Point point = Point.Round(GeometryHelper.GetCenter(renderer.Label.Area));
							// The center is stored row first, then column; the radius is half the
							// height rounded, so a 41-high area gives Math.Round(20.5) = 20.
							dataSet.Add(Keyword.CenterOfCircularShutter, new int[2] { point.Y, point.X });
							dataSet.Add(Keyword.RadiusOfCircularShutter, (int)Math.Round(renderer.Label.Area.Height / 2f));
							shape = "CIRCULAR";
							break;
						}
						case LabelType.Polygon:
						{
							// Vertices are flattened as Y,X pairs after rounding, so points
							// (1.4,2.6) and (5,7) give {3,1,7,5}.
							long num = renderer.Label.Points.Length;
							int[] array = new int[num * 2];
							for (int num2 = 0; num2 < num; num2++)
							{
								Point point = Point.Round(renderer.Label.Points[num2]);
								array[num2 * 2] = point.Y;
								array[num2 * 2 + 1] = point.X;
							}
							dataSet.Add(Keyword.VerticesOfThePolygonalShutter, array);
							shape = "POLYGONAL";
							break;
						}
						default:
							throw new DicomException(548);
						}
						// Each shutter shape may appear at most once, and a repeat throws. Any
						// values already added to dataSet for the repeated shape stay there.
						if (list.Contains(shape))
						{
							throw new DicomException(549, shape);
						}
						list.Add(shape);
					}
					else
					{
						// Non-shutter labels need a drawing surface for layout, so a Graphics from
						// a new Control is wrapped in a GdiCanvas, which the finally block
						// disposes.
						using (Graphics graphics = new System.Windows.Forms.Control().CreateGraphics())
						{
							try
							{
								renderer.Graphics = new GdiCanvas(graphics);
								RectangleF bounds = default(RectangleF);
								renderer.Label.LayoutChildren(renderer.RenderLabel, renderer.Context.Transforms, null, ref bounds);
							}
							finally
							{
								if (renderer.Graphics != null)
								{
									((IDisposable)renderer.Graphics).Dispose();
								}
							}
						}
					}
				}
				// ShutterShape is written only when at least one shutter was found, listing the
				// shapes in the order they were met.
				if (list.Count > 0)
				{
					dataSet.Add(Keyword.ShutterShape, list.ToArray());
				}
			}
		}

		/// <summary>
		/// The collection itself is not locked here, only each label while it draws. A label draws
		/// when its FrameList is empty or contains the image's frame. With a null image, only
		/// labels with empty frame lists draw, and they receive a null label image.
		/// </summary>
		internal void DrawLabels(RenderSurface surface, Matrix[] matrixList, Rectangle rect, DicomImage image)
		{
			for (int i = 0; i < Count; i++)
			{
				DicomLabel label = base[i];
				lock (label)
				{
					if (label != null && (label.FrameList.Count == 0 || (image != null && label.FrameList.Contains(image.Frame))))
					{
						label.Draw(surface, matrixList, rect, (image != null) ? image.LabelImage(label) : null);
					}
				}
			}
		}
	}
}
