/*
 * Drives cine playback of a multi-frame image and converts points between image, screen and world
 * coordinates. A millisecond event feeds OnMilliSecondTick, which calls CineTimer once per
 * interval from CurrentCineInterval. CineTimer picks the next index, either from wall-clock time
 * since cineStartTime or by stepping CineIndex, then clamps or wraps it by mode and shows the
 * frame through SetFrame. The CineMode setter subscribes and unsubscribes the tick handler and
 * resets timing, and CineRate reapplies the mode. The coordinate methods use the origin, axes and
 * spacings from GetPositionInfo together with the display matrix.
 */
using System;
using System.Windows.Media.Media3D;

namespace WelroVo;

public partial class DicomImage : IDisposable
{
	/// <summary>
	/// With CineFramesToDisplay null, CineIndex is resynced from Frame and every frame cycles;
	/// otherwise CineIndex indexes that list and frameCount is its length.
	/// </summary>
	private void CineTimer(object state)
	{
		int frameCount;
		if (CineFramesToDisplay == null)
		{
			CineIndex = Frame - 1;
			frameCount = FrameCount;
		}
		else
		{
			frameCount = CineFramesToDisplay.Length;
		}
		// Without a ColorConverter or in static mode the tick does nothing further, though the
		// CineIndex resync above has already happened.
		if (this.ColorConverter == null)
		{
			return;
		}
		if (cineMode == Enums.CineMode.doCineStatic)
		{
			return;
		}
		// Reverse modes always step backwards; oscillate steps backwards only while cineReversing
		// is set.
		bool reverse = cineMode == Enums.CineMode.doCineReverse || cineMode == Enums.CineMode.doCineRepeatReverse || (cineMode == Enums.CineMode.doCineOscillate && cineReversing);
		int index;
		if (RealTimeCine)
		{
			// Real-time playback derives the index from elapsed wall-clock time, so slow rendering
			// skips frames rather than slowing playback; 450 ms at a 100 ms interval gives 4.
			int elapsedFrames = (int)((DateTime.Now - cineStartTime).TotalMilliseconds / (double)CurrentCineInterval);
			if (cineMode == Enums.CineMode.doCineOscillate)
			{
				// Odd passes count down: with frameCount 10 and elapsedFrames 13, 13/10 is 1
				// (odd), so index is 10-3-1 = 6.
				index = (elapsedFrames / frameCount % 2 == 1) ? (frameCount - elapsedFrames % frameCount - 1) : elapsedFrames;
			}
			else if (cineMode == Enums.CineMode.doCineForward)
			{
				index = Math.Min(elapsedFrames, frameCount - 1);
			}
			else if (cineMode == Enums.CineMode.doCineReverse)
			{
				index = Math.Max(frameCount - elapsedFrames, 0);
			}
			else
			{
				index = reverse ? (frameCount - elapsedFrames) : elapsedFrames;
			}
			index %= frameCount;
		}
		else
		{
			// Non-real-time playback moves exactly one frame per tick from the current CineIndex.
			int step = (reverse ? (-1) : 1);
			index = CineIndex + step;
		}
		switch (cineMode)
		{
		// One-shot modes stop at the last or first frame by switching to static, which ends the
		// tick subscription at the bottom.
		case Enums.CineMode.doCineForward:
			if (index >= frameCount - 1)
			{
				index = frameCount - 1;
				CineMode = Enums.CineMode.doCineStatic;
			}
			break;
		case Enums.CineMode.doCineReverse:
			if (index <= 0)
			{
				index = 0;
				CineMode = Enums.CineMode.doCineStatic;
			}
			break;
		case Enums.CineMode.doCineRepeat:
		case Enums.CineMode.doCineRepeatReverse:
			// Negative steps wrap to the end, e.g. -1 with 5 frames becomes 4; overshoot past the
			// end is wrapped by the modulo below.
			while (index < 0)
			{
				index += frameCount;
			}
			break;
		case Enums.CineMode.doCineOscillate:
			// cineReversing flips at either end, so the next tick heads back the other way.
			if (cineReversing && index <= 0)
			{
				index = 0;
				cineReversing = false;
			}
			if (!cineReversing && index >= frameCount - 1)
			{
				index = frameCount - 1;
				cineReversing = true;
			}
			break;
		}
		CineIndex = index % frameCount;
		if (CineFramesToDisplay == null)
		{
			// SetFrame takes 1-based frame numbers, hence the +1; its last argument is true only
			// when stepping rather than in real time.
			SetFrame(CineIndex + 1, true, !RealTimeCine);
		}
		else
		{
			SetFrame(CineFramesToDisplay[CineIndex], true, !RealTimeCine);
		}
		if (cineMode == Enums.CineMode.doCineStatic)
		{
			DicomGlobal.MilliSecondEvent -= OnMilliSecondTick;
		}
	}

	public int CineIndex
	{
		get
		{
			return cineIndex;
		}
		set
		{
			cineIndex = value;
		}
	}

	/// <summary>
	/// baseScale marks where the current interval began. With baseScale 1000 and interval 100, a
	/// tick of 1101 moves baseScale to 1100 and shows a frame.
	/// </summary>
	private void OnMilliSecondTick(int milliseconds)
	{
		float nextTick = CurrentCineInterval + baseScale;
		if (milliseconds > nextTick)
		{
			baseScale += CurrentCineInterval;
			CineTimer(null);
		}
	}

	internal float CurrentCineInterval
	{
		get
		{
			// Uses the interval stored at CineIndex, or the first entry when the list is shorter
			// than CineIndex. If neither is positive it falls back to 100 ms.
			float interval = 0f;
			if (cineFrameRates != null && global::System.Linq.Enumerable.Count(cineFrameRates) > 0)
			{
				if (global::System.Linq.Enumerable.Count(cineFrameRates) > CineIndex)
				{
					interval = global::System.Linq.Enumerable.ElementAt(cineFrameRates, CineIndex);
				}
				else
				{
					interval = global::System.Linq.Enumerable.FirstOrDefault(cineFrameRates);
				}
			}
			if (interval > 0f)
			{
				return interval;
			}
			return 100f;
		}
	}

	public Enums.CineMode CineMode
	{
		get
		{
			return cineMode;
		}
		set
		{
			// Setting the same mode again is a no-op. The CineRate setter clears the field first
			// so that its reassignment restarts playback.
			if (cineMode == value)
			{
				return;
			}
			// Captured before the change so the current frame is shown again unless a start frame
			// applies below.
			int frame = Frame;
			cineMode = value;
			if (cineFrameRates != null)
			{
				// Removing the handler first keeps it from being added twice when switching
				// between two playing modes.
				DicomGlobal.MilliSecondEvent -= OnMilliSecondTick;
			}
			if (cineMode != Enums.CineMode.doCineStatic && contrast > 0f)
			{
				// Timing only runs when contrast, the CineRate value, is positive. Data-set frame
				// times pass through UnscaleZoom, and baseScale restarts from the global tick
				// count.
				cineFrameRates = global::System.Linq.Enumerable.Select(DataSet.GetFrameTimes(), new Func<float, float>(UnscaleZoom));
				DicomGlobal.MilliSecondEvent += OnMilliSecondTick;
				baseScale = DicomGlobal.ElapsedMillseconds;
			}
			if (cineMode == Enums.CineMode.doCineForward && bitDepth == FrameCount)
			{
				frame = 1;
			}
			if (cineMode == Enums.CineMode.doCineReverse && bitDepth == 1)
			{
				frame = FrameCount;
			}
			// Anchors the real-time index calculation in CineTimer.
			cineStartTime = DateTime.Now;
			if (value != Enums.CineMode.doCineStatic)
			{
				SetFrame(frame, true, !RealTimeCine);
				// The Thumbnail2 flag is removed from CacheMode whenever playback starts.
				CacheMode &= ~Enums.CacheTypes.Thumbnail2;
			}
		}
	}

	public float CineRate
	{
		get
		{
			return contrast;
		}
		set
		{
			contrast = value;
			Enums.CineMode mode = cineMode;
			cineMode = Enums.CineMode.doCineStatic;
			CineMode = mode;
		}
	}

	/// <summary>
	/// Each display setting from here through MaskRanges clears the display buffers, so the next
	/// render is rebuilt with the new value.
	/// </summary>
	public float UnsharpEnhancement
	{
		get
		{
			return downSampleRatio;
		}
		set
		{
			downSampleRatio = value;
			ClearDisplayBuffers();
		}
	}

	public Enums.FilterMode MagnificationMode
	{
		get
		{
			return filterMode;
		}
		set
		{
			filterMode = value;
			ClearDisplayBuffers();
		}
	}

	public Enums.FilterMode MinificationMode
	{
		get
		{
			return filterMode2;
		}
		set
		{
			filterMode2 = value;
			ClearDisplayBuffers();
		}
	}

	public int FilterLength
	{
		get
		{
			return filterLength;
		}
		set
		{
			filterLength = value;
			ClearDisplayBuffers();
		}
	}

	public int UnsharpLength
	{
		get
		{
			return bitsPerSample;
		}
		set
		{
			bitsPerSample = value;
			ClearDisplayBuffers();
		}
	}

	public DicomMaskRange[] MaskRanges
	{
		get
		{
			return maskRanges;
		}
		set
		{
			maskRanges = value;
			ClearDisplayBuffers();
		}
	}

	public void SetSimpleMasking(int[] Frames, Enums.MaskMode mode)
	{
		// Replaces any existing mask ranges with one range and goes through MaskRanges so that the
		// buffers are cleared.
		MaskRanges = new DicomMaskRange[1]
		{
			new DicomMaskRange
			{
				MaskFrames = Frames,
				Mode = mode
			}
		};
	}

	public void SetSimpleMasking(int Frame, Enums.MaskMode mode)
	{
		SetSimpleMasking(new int[1] { Frame }, mode);
	}

	public virtual Point3D? ImageToWorld(global::System.Drawing.PointF ImageLocation, DicomViewer Viewer = null)
	{
		// Without a viewer the image's own Size is used; otherwise its cell size in that viewer.
		return this.ImageToWorld(ImageLocation, (Viewer == null) ? Size : CellSize(Viewer));
	}

	internal virtual Point3D? ImageToWorld(global::System.Drawing.PointF ImageLocation, global::System.Drawing.Size Size)
	{
		ImagePlaneMapping mapping = GetPositionInfo(Size, Frame);
		// Returns null whenever the mapping's IsFlipped flag is false.
		if (!mapping.IsFlipped)
		{
			return default(Point3D?);
		}
		double spacingX = mapping.Angle2;
		double spacingY = mapping.Distance;
		// Origin plus Axis1 scaled by Angle2 and x, plus Axis2 scaled by Distance and y; x = 10
		// with Angle2 0.5 moves 5 units along Axis1.
		Point3D val = mapping.Origin + mapping.Axis1 * spacingX * (double)ImageLocation.X + mapping.Axis2 * spacingY * (double)ImageLocation.Y;
		return val;
	}

	public Point3D? ScreenToWorld(global::System.Drawing.PointF ScreenLocation, DicomViewer Viewer)
	{
		// Screen points are first made relative to this image's cell.
		ScreenLocation -= new global::System.Drawing.Size(CellLocation(Viewer));
		return this.ScreenToWorld(ScreenLocation, CellSize(Viewer));
	}

	internal virtual Point3D? ScreenToWorld(global::System.Drawing.PointF ScreenLocation, global::System.Drawing.Size Size)
	{
		// Inverting the display matrix for this size turns a cell point back into image pixels.
		global::System.Drawing.PointF val = global::MatrixExtensions.TransformPoint(global::MatrixExtensions.GetGdiInverse(Matrix((global::System.Drawing.SizeF)Size)), ScreenLocation);
		return this.ImageToWorld(val, Size);
	}

	public virtual global::System.Drawing.PointF? ScreenToImage(global::System.Drawing.PointF ScreenLocation, DicomViewer Viewer)
	{
		// Uses the viewer's matrix for this image's position in its Images list.
		return global::MatrixExtensions.TransformPoint(global::MatrixExtensions.GetGdiInverse(Viewer.Matrix(Viewer.Images.IndexOf(this))), ScreenLocation);
	}

	public virtual global::System.Drawing.PointF? ImageToScreen(global::System.Drawing.PointF ImageCoordinates, DicomViewer Viewer)
	{
		return global::MatrixExtensions.TransformPoint(Viewer.Matrix(Viewer.Images.IndexOf(this)), ImageCoordinates);
	}

	public virtual float? DistanceFromPoint(Point3D Point, int Frame)
	{
		Plane3D? plane = ImagePlane(Frame);
		// Null when there is no plane or when Frame is outside 1..FrameCount.
		if (!plane.HasValue || Frame <= 0 || Frame > FrameCount)
		{
			return default(float?);
		}
		return (float)plane.Value.GetDistance(Point);
	}

	public global::System.Drawing.PointF WorldToImage(Point3D WorldLocation, DicomViewer Viewer, int Frame)
	{
		return this.WorldToImage(WorldLocation, (Viewer == null) ? Size : CellSize(Viewer), Frame);
	}

	internal virtual global::System.Drawing.PointF WorldToImage(Point3D WorldLocation, global::System.Drawing.Size Size, int Frame)
	{
		ImagePlaneMapping mapping = GetPositionInfo(Size, Frame);
		// Projects onto each axis and divides by its spacing, reversing the scaling in
		// ImageToWorld; a projection of 5 with Angle2 0.5 gives x = 10.
		double projectionX = Vector3D.DotProduct(WorldLocation - mapping.Origin, mapping.Axis1);
		double projectionY = Vector3D.DotProduct(WorldLocation - mapping.Origin, mapping.Axis2);
		double spacingX = mapping.Angle2;
		double spacingY = mapping.Distance;
		return new global::System.Drawing.PointF
		{
			X = (float)(projectionX / spacingX),
			Y = (float)(projectionY / spacingY)
		};
	}

	public global::System.Drawing.PointF WorldToScreen(Point3D WorldLocation, DicomViewer Viewer)
	{
		return WorldToScreen(WorldLocation, CellSize(Viewer));
	}

	internal virtual global::System.Drawing.PointF WorldToScreen(Point3D WorldLocation, global::System.Drawing.Size Size)
	{
		// Uses the current Frame rather than a parameter, then applies the display matrix to reach
		// cell coordinates.
		ImagePlaneMapping mapping = GetPositionInfo(Size, Frame);
		double projectionX = Vector3D.DotProduct(WorldLocation - mapping.Origin, mapping.Axis1);
		double projectionY = Vector3D.DotProduct(WorldLocation - mapping.Origin, mapping.Axis2);
		double spacingX = mapping.Angle2;
		double spacingY = mapping.Distance;
		return global::MatrixExtensions.TransformPoint(Matrix((global::System.Drawing.SizeF)Size), new global::System.Drawing.PointF((float)(projectionX / spacingX), (float)(projectionY / spacingY)));
	}

	internal bool IsPresentationFeatureUsed(Enums.PresentationStateFeatures feature)
	{
		// True when any flag in feature is also set in PresentationStateFeaturesUsed.
		return (feature & PresentationStateFeaturesUsed) != 0;
	}
}
