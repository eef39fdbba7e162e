/*
 * Keeps an ordered list of labels and relays their changes as a single LabelsChanged event. It
 * subscribes to each label's Invalidate event when the label enters the list and unsubscribes when
 * it leaves, and it reports the affected area whenever the list changes. Cloning copies the list,
 * either sharing or cloning each label. Shutter export walks the labels flagged for the
 * presentation state: shutter labels become rectangular, circular or polygonal shutter attributes,
 * and every other label is drawn into the presentation-state collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelroVo.Enums;
using WelroVo.Delegates;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;


namespace WelroVo
{
	[Serializable]
	public class DicomLabelCollection : SortableCollection<DicomLabel>, ICloneable
	{

		object m_Tag;

		public DicomLabelCollection() : base()
		{
			this.m_Tag = null as object;
		}

		public object Tag
		{
			get
			{
				return this.m_Tag;
			}
			set
			{
				this.m_Tag = value;
			}
		}

		internal delegate void LabelsChangedCallback(object Sender, DicomLabel Label, RectangleF ImagePosition);

		/// <summary>
		/// The field target keeps event subscribers out of the serialized form.
		/// </summary>
		[field: NonSerialized]
		internal event LabelsChangedCallback LabelsChanged;

		/// <summary>
		/// The incoming Sender is ignored, so listeners always see this collection as the sender.
		/// </summary>
		internal void OnLabelChanged(object Sender, DicomLabel Label, RectangleF ImagePosition)
		{

			if(LabelsChanged != null)
				LabelsChanged(this, Label, ImagePosition);

		}

		protected override void InsertItem(int index, DicomLabel item)
		{
			base.InsertItem(index, item);
			// After insertion, the label is subscribed and its update area is reported so
			// listeners can redraw that region.
			item.Invalidate += new LabelChangedHandler(OnLabelChanged);
			OnLabelChanged(this, item, item.UpdateArea);
		}

		protected override void RemoveItem(int index)
		{
			DicomLabel l = this[index];
			// Delegate removal matches on target and method, so this new delegate removes the one
			// added at insertion.
			l.Invalidate -= new LabelChangedHandler(OnLabelChanged);
			base.RemoveItem(index);
			OnLabelChanged(this, l, l.UpdateArea);
		}

		protected override void ClearItems()
		{
			base.ClearItems();
			// Raised once with a null label and an empty area, so listeners must accept a null
			// label.
			OnLabelChanged(this, null, RectangleF.Empty);
		}

		protected override void SetItem(int index, DicomLabel item)
		{
			DicomLabel l = this[index];
			l.Invalidate -= new LabelChangedHandler(OnLabelChanged);
			base.SetItem(index, item);
			item.Invalidate += new LabelChangedHandler(OnLabelChanged);
			// Both the new label's area and the replaced label's area are reported, so both
			// regions get redrawn.
			OnLabelChanged(this, item, item.UpdateArea);
			OnLabelChanged(this, l, l.UpdateArea);
		}

		public virtual object Clone()
		{
			return this.Clone(false);
		}

		/// <summary>
		/// A shallow clone shares the label instances, and a deep clone copies each one.
		/// </summary>
		public virtual object Clone(bool Deep)
		{
			DicomLabelCollection l = new DicomLabelCollection();

			lock(this)
				foreach (DicomLabel item in this)
					if (Deep)
						l.Add((DicomLabel)item.Clone());
					else
						l.Add(item);

			return l;
		}

		public DicomLabel AddNew()
		{
			DicomLabel d = new DicomLabel();
			this.Add(d);
			return d;
		}

		/// <summary>
		/// When NoSolids is true, only bitmap labels are checked. The method returns true at the
		/// first chromatic pen colour or chromatic solid-brush colour it finds.
		/// </summary>
		internal bool HasSolidLabels(bool NoSolids)
		{
			lock (this)
			{
				foreach (DicomLabel l in this)
				{
					if (l.LabelType != LabelType.Bitmap && NoSolids)
						continue;
					if (DicomUtilities.IsChromatic(l.Pen.Color))
						return true;
					if ((l.Brush.GetType() == typeof(SolidBrush)) &&
							DicomUtilities.IsChromatic(((SolidBrush)l.Brush).Color))
						return true;
				}
			}
			return false;
		}

		internal void AddShutterAttributes(DicomDataSetCollection MainCollection, DicomDataSetCollection PresentationState, DicomDataSet ps, bool AnnotationUnits, DicomImage Image, Size OutputSize)
		{

			int id = 0;
			string shutterType = null;
			long shutterVerticesSize;
			int[] shutterVertices;
			int j;

			lock (this)
			{

				List<string> shutterShapes = new List<string>();
				for (int i = 0; i < this.Count; i++)
				{

					if (!this[i].IncludeInPresentationState)
						continue;

					DicomLabel label = this[i];

					if (label.isShutter)
					{

						// Shutters must scale with the image, or exception 546 is thrown.
						if (label.ScaleMode != ScaleMode.doLabelScaleImage)
							throw new DicomException(546);

						shutterType = null;
						switch (label.LabelType)
						{
							case LabelType.Rectangle:

								RectangleF area = DicomUtilities.Normalize(label.Area);
								ps.Add(Keyword.ShutterLeftVerticalEdge, area.Left);
								ps.Add(Keyword.ShutterRightVerticalEdge, area.Right);
								ps.Add(Keyword.ShutterUpperHorizontalEdge, area.Top);
								ps.Add(Keyword.ShutterLowerHorizontalEdge, area.Bottom);
								shutterType = "RECTANGULAR";

								break;
							case LabelType.Ellipse:

								// Only circles are accepted. For a height of 40 the radius is 20,
								// and the centre is written as row, then column.
								if (label.Area.Width != label.Area.Height)
									throw new DicomException(547);

								Point p = Point.Round(DicomUtilities.Center(label.Area));
								ps.Add(Keyword.CenterOfCircularShutter, new int[] { p.Y, p.X }); // (0018,1610)
								ps.Add(Keyword.RadiusOfCircularShutter, (int)Math.Round(label.Area.Height / 2f)); // (0018,1612)
								shutterType = "CIRCULAR";

								break;
							case LabelType.Polygon:

								shutterVerticesSize = label.Points.Length;
								// Vertices are flattened as row/column pairs, so points (5,7) and
								// (9,3) become [7,5,3,9].
								shutterVertices = new int[shutterVerticesSize * 2];

								for (j = 0; j < ((shutterVerticesSize)); j++)
								{
									Point pp = Point.Round(label.Points[j]);
									shutterVertices[j * 2] = pp.Y;
									shutterVertices[j * 2 + 1] = pp.X;
								}
								ps.Add(Keyword.VerticesOfThePolygonalShutter, shutterVertices); // (0018,1620)
								shutterType = "POLYGONAL";

								break;
							case LabelType.Line:
							case LabelType.PolyLine:
							default:
								throw new DicomException(548);

						}
						// Each shutter shape may appear at most once, and a second one throws 549.
						if (shutterShapes.Contains(shutterType))
							throw new DicomException(549, shutterType);
						shutterShapes.Add(shutterType);

					}
					else
					{

						// Non-shutter labels are rendered against output-sized bounds. The id is
						// passed by reference, so it keeps counting across labels.
						Rectangle bounds = new Rectangle(Point.Empty, Size.Round(OutputSize));
						Matrix[] transforms = Image.GetLabelTransforms(bounds, Image.Matrix(OutputSize), Point.Empty);

						using (Graphics g = new Control().CreateGraphics())
						{
							label.RenderLabel((l, m) =>
							{
								l.DrawLabel(MainCollection, PresentationState, AnnotationUnits, ref id, m, bounds, Image, OutputSize, label, transforms);
								return l.DrawLabel(g, m, bounds, Image, false);
							}, transforms, false);
						}

					}
				}
				// ShutterShape lists every shape collected and is written only when at least one
				// shutter was found.
				if (shutterShapes.Count > 0)
					ps.Add(Keyword.ShutterShape, shutterShapes.ToArray()); // (0018,1600)

			}

		}
	}
}
