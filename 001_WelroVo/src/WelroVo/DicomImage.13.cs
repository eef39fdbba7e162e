/*
 * Plays a multi-frame DICOM image as a cine loop, picks the mask range used for subtraction on
 * each frame, and tears down the image's event hooks and viewer controls. The CineMode setter
 * works out a tick interval from the frame time and cine rate and subscribes AwaitFrameTime to the
 * global millisecond event. That handler calls CineTimer once per interval, and CineTimer works
 * out the next index and calls ShowFrame. GetFrameTimeMilliseconds supplies the base delay both to
 * the interval and to the real-time index calculation. The rendering setters store their value and
 * rebuild the image.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Media.Media3D;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Uses only the first range that covers the frame and returns null when none does. A range
        /// whose ApplicableFrames is null matches every frame. Otherwise the frame must lie between
        /// that array's smallest and largest entry, inclusive, so gaps inside that span still
        /// match. ApplicableFrames, when set, must be non-empty, because Min and Max throw on an
        /// empty array.
        /// </summary>
        DicomMaskRange FindMaskRangeForFrame(int frame)
        {
            DicomMaskRange[] ranges;
            if (MaskRanges == null || FindFrameMask(frame) != null)
            {
                ranges = GetMaskRanges();
            }
            else
            {
                ranges = MaskRanges;
            }
            if (ranges == null)
            {
                return null;
            }

            for (int i = 0; i < ranges.Length; i++)
            {
                DicomMaskRange curr = ranges[i];
                if (curr.ApplicableFrames != null && (frame < curr.ApplicableFrames.Min() || frame > curr.ApplicableFrames.Max()))
                    continue;

                DicomMaskRange result = curr.Clone() as DicomMaskRange;
                if (curr.Mode == Enums.MaskMode.TimeDifference)
                {
                    // The array is copied before it is shifted, so the stored range's MaskFrames
                    // stay unchanged. Offsets become relative to the frame: mask frames {2,5} for
                    // frame 7 become {-5,-2}.
                    result.MaskFrames = (int[])curr.MaskFrames.Clone();
                    for (int maskIndex = 0; maskIndex < result.MaskFrames.Length; maskIndex++)
                        result.MaskFrames[maskIndex] -= frame;
                }
                // The returned range's contrast frame is always just the requested frame.
                result.ContrastFrames = DicomUtilities.AllocateInts(1);
                result.ContrastFrames[0] = frame;
                return result;
            }
            return null;
        }

        private DicomMaskRange[] GetMaskRanges()
        {
            return null;
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Only the disposing path does any work.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // Removing a freshly built delegate still detaches the handler, because
                    // delegate removal matches by target and method. Once it is detached, no more
                    // cine ticks reach this image.
                    DicomGlobal.MilliSecondEvent -= new DicomGlobal.MilliSecondHandler(AwaitFrameTime);
                    ClearCaches();
                    if (Labels != null)
                    {
                        Labels.LabelsChanged -= new DicomLabelCollection.LabelsChangedCallback(OnLabelsChanged);
                        Labels.Clear();
                    }
                    if (aviSource != null)
                    {
                        aviSource.Dispose();
                    }

                    // Dispose of controls created for this object
                    lock (viewerControls)
                    {
                        // Disposing and clearing while holding the lock on viewerControls keeps
                        // this loop and Clear from interleaving with other code that locks the
                        // same dictionary.
                        foreach (var control in viewerControls.Values)
                        {
                            control.Dispose();
                        }
                        viewerControls.Clear();
                    }
                }
                catch
                {
                }
            }
        }

        private void OnLabelsChanged(object sender, DicomLabel label, RectangleF area)
        {
            // A label change repaints only the label's area, and only while rendering is requested
            // and the image is not disposed.
            if (!RenderRequest)
                return;
            if (isDisposed)
                return;
            InvalidateLabel(label, area);
        }

        public System.Drawing.Color[] ColourTable {
            // The getter hands back the stored array itself, so changing its elements does not run
            // BuildImage; only assigning a table does.
            get {
                return ColourBuffer;
            }
            set {
                ColourBuffer = value;
                BuildImage();
            }
        }

        // Returns the delay between frames in ms, derived from RecommendedDisplayFrameRate,
        // CineRate, FrameTime or FrameTimeVector; 100 ms when none of these gives a value.
        int GetFrameTimeMilliseconds()
        {
            int delay = 0;

            DicomAttribute recommendeddelay = this[Enums.Keyword.RecommendedDisplayFrameRate];
            DicomAttribute cinerate = this[Enums.Keyword.CineRate];
            // For example, a rate of "25" gives 1000/25 = 40 ms. Integer division turns any rate
            // above 1000 into 0, which then falls back to 100 ms. int.Parse throws on a
            // non-integer string such as "12.5".
            if (recommendeddelay.ExistsWithValue && recommendeddelay.String != "" && int.Parse(recommendeddelay.String) != 0)
            {
                delay = 1000 / int.Parse(recommendeddelay.String);
            }
            else if (cinerate.ExistsWithValue && cinerate.String != "" && int.Parse(cinerate.String) != 0)
            {
                delay = 1000 / int.Parse(cinerate.String);
            }
            else
            {
                DicomAttribute frametimeinc = this[Enums.Keyword.FrameIncrementPointer];
                // The value is a 32-bit attribute tag read with GetUInt32(0), so at least 4 bytes
                // are needed.
                if (frametimeinc.ExistsWithValue && frametimeinc.ValueLength >= 4)
                {
                    uint pointer = frametimeinc.GetUInt32(0);
                    if (pointer == DicomUtilities.ToUInt(Enums.Keyword.FrameTime))
                    {
                        DicomAttribute frametime = this[Enums.Keyword.FrameTime];
                        if (frametime.ExistsWithValue)
                            delay = (int)DicomUtilities.ParseFloat(frametime.String);
                    }
                    else if (pointer == DicomUtilities.ToUInt(Enums.Keyword.FrameTimeVector))
                    {
                        DicomAttribute frametimevector = this[Enums.Keyword.FrameTimeVector];
                        if (frametimevector.ExistsWithValue && frametimevector.Count >= 2)
                            delay = (int)DicomUtilities.ParseFloat(frametimevector.GetValueAt(2));
                    }
                }
            }
            // The fallback also catches a FrameTime below 1 ms, which truncates to 0.
            if (delay == 0)
            {
                delay = 100;
            }
            return delay;
        }

        public int[] CineFramesToDisplay
        {
            get
            {
                return cineFrames;
            }
            set
            {
                cineFrames = value;
            }
        }

        /// <summary>
        /// CineIndex is a zero-based position. Without a frame list it maps to frame CineIndex+1.
        /// With a list, it indexes CineFramesToDisplay, whose entries are frame numbers passed to
        /// ShowFrame unchanged.
        /// </summary>
        private void CineTimer(object state)
        {
            int frameCount;
            if (CineFramesToDisplay == null)
            {
                // Without a list, the index is resynchronised to the frame shown now, so a frame
                // chosen elsewhere becomes the point playback continues from.
                CineIndex = Frame - 1;
                frameCount = FrameCount;
            }
            else
            {
                frameCount = CineFramesToDisplay.Length;
            }
            if (cineSequence == null)
            {
                // Assigning static through the property also detaches the millisecond handler and
                // redisplays the current frame.
                CineMode = Enums.CineMode.doCineStatic;
                return;
            }
            if (cineMode == Enums.CineMode.doCineStatic)
            {
                return;
            }

            int newIndex;
            // In oscillate mode isPlaying is true while the index moves toward 0 and false while
            // it moves toward the last frame.
            bool reverse = cineMode == Enums.CineMode.doCineReverse
                || cineMode == Enums.CineMode.doCineRepeatReverse
                || (cineMode == Enums.CineMode.doCineOscillate && isPlaying);
            // Real-time mode derives the index from wall-clock time since cineStartTime, so slow
            // ticks skip frames rather than slowing playback. For example, 1000 ms at rate 1 with
            // a 40 ms frame time gives 25 steps.
            if (RealTimeCine)
            {
                DateTime now = DateTime.Now;
                if (cineMode == Enums.CineMode.doCineOscillate)
                {
                    int steps = (int)((now - cineStartTime).TotalMilliseconds * cineRate / GetFrameTimeMilliseconds());
                    // Odd passes count down. With 10 frames, 13 steps is pass 1, giving 10-3-1 =
                    // 6. 23 steps is pass 2 and stays 23, which the modulo below turns into 3.
                    if (steps / frameCount % 2 == 1)
                        newIndex = frameCount - steps % frameCount - 1;
                    else
                        newIndex = steps;
                }
                else if (reverse)
                {
                    // With 10 frames, 3 steps gives 6, while 13 steps gives -4. C#'s % keeps that
                    // negative, and the switch then wraps or clamps it.
                    newIndex = frameCount - (int)((now - cineStartTime).TotalMilliseconds * cineRate / GetFrameTimeMilliseconds()) - 1;
                }
                else
                {
                    newIndex = (int)((now - cineStartTime).TotalMilliseconds * cineRate / GetFrameTimeMilliseconds());
                }
                newIndex %= frameCount;
            }
            else
            {
                // In step mode each tick moves exactly one position, whatever the elapsed time.
                int step = reverse ? -1 : 1;
                newIndex = CineIndex + step;
            }

            switch (cineMode)
            {
                case Enums.CineMode.doCineForward:
                    // One-shot forward playback stops at the last index and switches to static,
                    // which detaches the tick handler.
                    if (newIndex >= frameCount - 1)
                    {
                        newIndex = frameCount - 1;
                        CineMode = Enums.CineMode.doCineStatic;
                    }
                    break;
                case Enums.CineMode.doCineReverse:
                    if (newIndex <= 0)
                    {
                        newIndex = 0;
                        CineMode = Enums.CineMode.doCineStatic;
                    }
                    break;
                case Enums.CineMode.doCineRepeat:
                case Enums.CineMode.doCineRepeatReverse:
                    // Wraps negative indices back into range, e.g. -4 with 10 frames becomes 6.
                    while (newIndex < 0)
                        newIndex += frameCount;
                    break;
                case Enums.CineMode.doCineOscillate:
                    // The index turns at either end by flipping isPlaying, so the next tick heads
                    // the other way.
                    if (isPlaying && newIndex <= 0)
                    {
                        newIndex = 0;
                        isPlaying = false;
                    }
                    if (!isPlaying && newIndex >= frameCount - 1)
                    {
                        newIndex = frameCount - 1;
                        isPlaying = true;
                    }
                    break;
            }

            // The modulo wraps forward overflow, e.g. index 10 with 10 frames becomes 0.
            CineIndex = newIndex % frameCount;
            if (CineFramesToDisplay == null)
            {
                ShowFrame(CineIndex + 1, true, !RealTimeCine);
                return;
            }
            ShowFrame(CineFramesToDisplay[CineIndex], true, !RealTimeCine);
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

        private void AwaitFrameTime(int elapsed)
        {
            // bucketCount is the elapsed-time mark of the last tick. Each event that passes it by
            // more than one interval advances it by exactly one interval and shows one frame, so
            // lost time is made up one interval per event. With interval 40 and bucket 1000,
            // elapsed 1041 ticks and moves the bucket to 1040.
            if (elapsed <= cineFrameIntervalMs + bucketCount)
                return;
            bucketCount += cineFrameIntervalMs;
            CineTimer(null);
        }

        public Enums.CineMode CineMode
        {
            get
            {
                return cineMode;
            }
            set
            {
                // The frame shown before the change is captured so that switching to static
                // redisplays it.
                int frame = Frame;
                cineMode = value;
                if (cineFrameIntervalMs != 0)
                {
                    // Any existing subscription is removed first, so reassigning the mode never
                    // stacks handlers.
                    DicomGlobal.MilliSecondEvent -= new DicomGlobal.MilliSecondHandler(AwaitFrameTime);
                }
                if (cineMode != Enums.CineMode.doCineStatic && cineRate > 0f)
                {
                    // The interval shrinks as the rate grows: a 40 ms frame time at rate 2 gives
                    // 20 ms, and at rate 0.5 gives 80 ms. bucketCount restarts at the current
                    // global time, so the first tick comes one interval later.
                    cineFrameIntervalMs = (int)(GetFrameTimeMilliseconds() / cineRate);
                    DicomGlobal.MilliSecondEvent += new DicomGlobal.MilliSecondHandler(AwaitFrameTime);
                    bucketCount = DicomGlobal.ElapsedMillseconds;
                }
                if (cineMode == Enums.CineMode.doCineForward && bitDepth == FrameCount)
                {
                    frame = 1;
                }
                if (cineMode == Enums.CineMode.doCineReverse && bitDepth == 1)
                {
                    frame = FrameCount;
                }
                // Real-time playback measures its steps from this moment, so every mode change
                // restarts that count.
                cineStartTime = DateTime.Now;
                if (value == Enums.CineMode.doCineStatic)
                {
                    ShowFrame(frame, true, !RealTimeCine);
                }
            }
        }

        public float CineRate
        {
            get
            {
                return cineRate;
            }
            set
            {
                cineRate = value;
                // Reassigning CineMode reruns its setter, which recomputes the interval for the
                // new rate and restarts the real-time clock.
                CineMode = CineMode;
            }
        }

        /// <summary>
        /// Each rendering setting below stores its value and calls RebuildImage, so every
        /// assignment, even of an unchanged value, triggers a rebuild.
        /// </summary>
        public float UnsharpEnhancement
        {
            get
            {
                return scale;
            }
            set
            {
                scale = value;
                RebuildImage();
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
                RebuildImage();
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
                RebuildImage();
            }
        }
        public int FilterLength
        {
            get
            {
                return frameIndex;
            }
            set
            {
                frameIndex = value;
                RebuildImage();
            }
        }
        public int UnsharpLength
        {
            get
            {
                return cineFrame;
            }
            set
            {
                cineFrame = value;
                RebuildImage();
            }
        }

        public DicomMaskRange[] MaskRanges
        {
            get
            {
                return MaskRanges2;
            }
            set
            {
                MaskRanges2 = value;
                RebuildImage();
            }
        }

        public void SetSimpleMasking(int[] Frames)
        {
            // Replaces all ranges with a single range. Only MaskFrames is set, and the other
            // fields keep their constructor values. Going through the MaskRanges setter rebuilds
            // the image.
            DicomMaskRange range = new DicomMaskRange();
            range.MaskFrames = Frames;
            MaskRanges = new DicomMaskRange[] { range };
        }

        public void SetSimpleMasking(int Frame)
        {
            SetSimpleMasking(new int[] { Frame });
        }

        // Convert image pixel location to a world coordinate
        public virtual Point3D? ImageToWorld(PointF ImageLocation)
        {
            ImagePosition pinfo = PosInfo(System.Drawing.Size.Empty);
            if (!pinfo.IsValid)
            {
                // Without valid position data there is no world mapping.
                return null;
            }
            // The image X coordinate steps along the row vector and Y along the column vector,
            // each scaled by its spacing. For example, origin (0,0,0), row (1,0,0), column (0,1,0)
            // and scales of 0.5 map pixel (10,4) to (5,2,0).
            return new Point3D?(pinfo.Origin + pinfo.RowVector * pinfo.ScaleX * (double)ImageLocation.X + pinfo.ColumnVector * pinfo.ScaleY * (double)ImageLocation.Y);
        }
    }
}
