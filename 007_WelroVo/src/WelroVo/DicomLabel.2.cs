/*
 * Computes a label's screen bounds and those of its child labels, copies labels together with
 * their drawing objects, and raises change events. LayoutChildren recurses through the ChildLabels
 * tree, passing each child matrices offset to the parent's anchor point and folding every visible
 * label into one shared bounds rectangle. Update, BatchUpdate and HandleLabelChanged route through
 * NotifyChanged, which only fires while DoUpdates is set.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using WelroVo.Delegates;
using WelroVo.Enums;
using WelroVo.EventArguments;

namespace WelroVo
{
	public partial class DicomLabel
	{
		internal void LayoutChildren(Func<DicomLabel, DicomLabel, Matrix[], TransformedBounds> transform, Matrix[] matrices, DicomLabel parent, ref RectangleF bounds)
		{
			// A null result ends the walk here, so this label's children are skipped as well.
			TransformedBounds transformed = transform(parent, this, matrices);
			if (transformed == null)
				return;
			RectangleF area = transformed.GetBoundsValue();
			// Pads the box so the pen stroke and selection handles fit inside it; for example, a
			// miter width of 1 in PointAndClick mode inflates each side by 3.
			float num = GeometryHelper.GetMiterWidth(Pen) + ((SelectMode == SelectMode.PointAndClick) ? 2f : 6f);
			area.Inflate(num, num);
			bounds = GeometryHelper.UnionNonEmpty(bounds, area);
			lock (ChildLabels)
			{
				foreach (DicomLabel item in ChildLabels)
				{
					// Each child is placed relative to the anchor point that matches its own
					// ChildAlignment, and this label becomes its parent in the recursive call.
					Matrix[] childMatrices = GeometryHelper.OffsetMatrices(matrices, transformed.GetAnchorPoint(item.ChildAlignment));
					item.LayoutChildren(transform, childMatrices, this, ref bounds);
				}
			}
		}

		internal void ResetState()
		{
		}

		private void HandleLabelChanged(object sender, DicomLabel label)
		{
			// Going through Update means a child's change only propagates while DoUpdates is set.
			Update();
		}

		public static DicomLabel Create3DLabel(RectangleF Area, Plane3D Plane)
		{
			// Sets the backing fields directly rather than going through the Area property.
			return new DicomLabel { m_ScaleMode = ScaleMode.Image3D, m_Area = Area, Plane = Plane };
		}

		/// <summary>
		/// This method will create a copy of the underlying label.
		/// </summary>
		/// <returns>Returns a copy of the underlying label.</returns>
		public virtual DicomLabel Clone()
		{
			return CloneCore(true);
		}

		private DicomLabel CloneCore(bool deep)
		{
			// The memberwise copy shares reference fields, so the GDI+ objects below are cloned
			// separately to give the copy its own brushes, pens, font, points and format.
			DicomLabel result = base.MemberwiseClone() as DicomLabel;
			if (backgroundBrush != null)
				result.backgroundBrush = (backgroundBrush.Clone() as Brush);
			if (m_Font != null)
				result.m_Font = (m_Font.Clone() as Font);
			if (defaultPen != null)
				result.defaultPen = (defaultPen.Clone() as Pen);
			if (m_Points != null)
				result.m_Points = (m_Points.Clone() as PointF[]);
			if (outlinePen != null)
				result.outlinePen = (outlinePen.Clone() as Pen);
			if (formatCache != null)
				result.formatCache = (formatCache.Clone() as StringFormat);
			if (backgroundBrush2 != null)
				result.backgroundBrush2 = (backgroundBrush2.Clone() as Brush);
			// Child labels are cloned with Clone(true) whatever the deep argument is.
			result.ChildLabels = (ChildLabels.Clone(true) as DicomLabelCollection);
			return result;
		}

		internal virtual DicomLabel TempClone()
		{
			return CloneCore(false);
		}

		internal event LabelChangedHandler Invalidate
		{
			add { invalidateHandler += value; }
			remove { invalidateHandler -= value; }
		}

		/// <summary>
		/// This event will be triggered when an overlay label changes.
		/// </summary>
		public event LabelChangedHandler LabelChanged
		{
			add { labelChangedCallback += value; }
			remove { labelChangedCallback -= value; }
		}

		public static event PSLabelCreatedHandler PSLabelCreated
		{
			add { psLabelCreatedHandler += value; }
			remove { psLabelCreatedHandler -= value; }
		}

		internal void RaisePSLabelCreated(object sender, DicomDataSet presentationState, DicomDataSet presentationStateItem)
		{
			// The label is marked as coming from a presentation state before handlers see it.
			m_fromPS = true;
			WelroVo.EventArguments.PSLabelCreatedArgs pSLabelCreatedArgs = new WelroVo.EventArguments.PSLabelCreatedArgs();
			pSLabelCreatedArgs.Label = this;
			pSLabelCreatedArgs.PresentationState = presentationState;
			pSLabelCreatedArgs.PresentationStateItem = presentationStateItem;
			psLabelCreatedHandler?.Invoke(pSLabelCreatedArgs);
		}

		internal void NotifyChanged()
		{
			// LabelChanged subscribers run before the internal Invalidate handlers, and each
			// receives this label as both sender and argument.
			labelChangedCallback?.Invoke(this, this);
			invalidateHandler?.Invoke(this, this);
		}

		/// <summary>
		///    This method is called to force the label to raise its change notifications.
		/// </summary>
		/// <remarks>
		///    The LabelChanged event is only fired while updates are enabled.
		/// </remarks>
		public void Update()
		{
			if (DoUpdates)
				NotifyChanged();
		}

		internal void BatchUpdate(Action action)
		{
			// Notifies both before and after the action, so listeners see the state on each side
			// of the change.
			Update();
			action();
			Update();
		}

		/// <summary>
		///    This method will clip the label to the visible area as specified by the Rectangle parameter.
		/// </summary>
		public void ClipTo(RectangleF Rectangle)
		{
			PointF location = Area.Location;
			// Clips the diagonal from the top-left to the bottom-right corner and rebuilds Area
			// from the two integer endpoints.
			Point[] array = ClipSegmentPoints(location, new PointF(Area.Right, Area.Bottom), Rectangle);
			Area = new RectangleF(array[0].X, array[0].Y, array[1].X - array[0].X, array[1].Y - array[0].Y);
		}

		private void DrawClippedLine(PointF start, PointF end, RectangleF clip)
		{
			Point[] array = ClipSegmentPoints(start, end, clip);
			// Equal endpoints mean nothing remains to draw, so the reversible line is skipped.
			if (array[0] != array[1])
				ControlPaint.DrawReversibleLine(array[0], array[1], ColorConverter.ToColor(Pen));
		}

		private PointF[] GetAreaCorners()
		{
			return ComputeVertices(Area);
		}
	}
}
