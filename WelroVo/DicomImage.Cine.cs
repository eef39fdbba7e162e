using System;
using System.Collections.Generic;
using System.Linq;
namespace WelroVo
{
	public partial class DicomImage
	{
		#region Cine Play specific properties
		public int[] CineFramesToDisplay { get => frameIndices; set => frameIndices = value; }
		#endregion

		#region Cine Play specific methods
		/// <summary>
		/// Called from the millisecond event chain to decide whether to update the frame number
		/// </summary>
		void CineTimer(object state)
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

			if (cacheStore == null)
			{
				return;
			}
			else if (CineMode == Enums.CineMode.doCineStatic)
			{
				// We are static now, shouldn't be calling this
				return;
			}
			else
			{
				int newFrame = 0;
				// First thing - is this a countback direction?
				bool countback = (CineMode == Enums.CineMode.doCineReverse)
					|| (CineMode == Enums.CineMode.doCineRepeatReverse)
					|| ((CineMode == Enums.CineMode.doCineOscillate) && cineReversing);

				// We need to calculate where we should be based on the time elapsed since the chain started
				if (RealTimeCine)
				{
					double elapsedMsConsumed = (DateTime.Now - cineStartTime).TotalMilliseconds;

					// At this point elapsedMsConsumed is the elapsed time since the start of the cine loop, and floatValues holds the cumulative frame times from time zero
					if (elapsedMsConsumed > floatValues.Last())
					{
						// The timeline ends before the elapsed time
						// The distance we move is one step past either frame zero or the last frame, so the end of the timeline is handled below
						newFrame = countback ? CineIndex + 1 : frameCount - CineIndex;
					}
					else
					{
						// Otherwise there should be a point in the timeline that encompasses the elapsed millisecond
						// We need to count the number of elements between the elapsedMs and the current frame
						int startPos = 0;
						int endPos = 0;
						// First - where are we now?
						switch (CineMode)
						{
							case Enums.CineMode.doCineStatic:   // We are not, but anyway
								newFrame = 0;
								startPos = 0;
								endPos = 0;
								break;
							case Enums.CineMode.doCineForward:  // Going forward
							case Enums.CineMode.doCineRepeat:
								startPos = CineIndex;
								endPos = frameCount;
								break;
							case Enums.CineMode.doCineReverse:  // Or reverse
							case Enums.CineMode.doCineRepeatReverse:
								startPos = CineIndex;
								endPos = 0;
								break;
							case Enums.CineMode.doCineOscillate:    // Either direction, depending on the current leg
								startPos = CineIndex;
								endPos = cineReversing ? 0 : frameCount;
								break;
							default: throw new DicomException(999, $"Invalid CineMode {CineMode}");
						}
						// In either of these modes, we need to work out the cine timeline from where we are to actual elapsed time 
						if (countback)
						{
							// Mirrors elapsed time onto the cumulative timeline so a backward leg
							// can be searched against the same ascending sums; e.g. total 400 ms,
							// 150 ms elapsed gives 250.
							elapsedMsConsumed = floatValues.Last() - elapsedMsConsumed;
							for (int i = startPos; i > endPos; i--)
							{
								if (floatValues[i] <= elapsedMsConsumed)
								{
									// Distance in frames from the current index to the first
									// cumulative time at or below the mirrored point; zero means
									// the current frame still covers it.
									newFrame = Math.Abs(i - startPos);
									if (newFrame == 0) return;    // We are OK where we are
									break;
								}
							}
						}
						else
						{
							for (int i = startPos; i < endPos; i++)
							{
								double cineTimeEnd = floatValues[i];
								// The first cumulative end time that reaches the elapsed time
								// marks the frame that should be showing; e.g. sums 100, 200, 300
								// and 150 ms elapsed picks index 1.
								if (cineTimeEnd >= elapsedMsConsumed)
								{
									newFrame = Math.Abs(i - startPos);
									if (newFrame == 0) return;    // We are OK where we are
									break;
								}
							}
						}
					}
					// newFrame holds a step count up to here, so it is signed by direction and
					// applied to CineIndex.
					int delta = countback ? -newFrame : newFrame;
					newFrame = CineIndex + delta;
				}
				else
				{
					// Without real-time pacing each tick moves exactly one frame in the playing
					// direction.
					int delta = countback ? -1 : 1;
					newFrame = CineIndex + delta;
				}

				// So how far beyond the boundaries did we complete the loop?
				// The end points are dependent on the Mode
				switch (CineMode)
				{
					case Enums.CineMode.doCineForward:
						if (newFrame >= frameCount - 1)
						{
							newFrame = frameCount - 1;     // End of the sequence, stop on the last frame
							CineMode = Enums.CineMode.doCineStatic;
						}
						break;
					case Enums.CineMode.doCineReverse:
						if (newFrame <= 0)
						{
							newFrame = 0;                   // End of the sequence, stop on the first frame
							CineMode = Enums.CineMode.doCineStatic;
						}
						break;
					case Enums.CineMode.doCineRepeat:
						if (newFrame >= frameCount)
						{
							newFrame = 0;   // End of the loop, restart from zero
							// The tick threshold and the wall clock are both reset so the next
							// loop measures time from zero again.
							downSampleFactor = DicomGlobal.ElapsedMillseconds;   // Restart clock ticks
							cineStartTime = DateTime.Now;
						}
						break;
					case Enums.CineMode.doCineRepeatReverse:
						if (newFrame < 0)
						{
							newFrame = frameCount - 1;   // End of the loop, restart from max
							downSampleFactor = DicomGlobal.ElapsedMillseconds;   // Restart clock ticks
							cineStartTime = DateTime.Now;
						}
						break;
					case Enums.CineMode.doCineOscillate:
						if (cineReversing
							&& (newFrame <= 0))
						{
							newFrame = 0;   // End of the descending leg, turn forwards
							cineReversing = false;
							downSampleFactor = DicomGlobal.ElapsedMillseconds;   // Restart clock ticks
							cineStartTime = DateTime.Now;
						}
						if (!cineReversing
							&& (newFrame >= frameCount))
						{
							newFrame = frameCount - 1;   // End of the ascending leg, turn back
							cineReversing = true;
							downSampleFactor = DicomGlobal.ElapsedMillseconds;   // Restart clock ticks
							cineStartTime = DateTime.Now;
						}
						break;
				}

				// Ensure framePosition is within bounds 
				CineIndex = (newFrame) % frameCount;

				// CineIndex addresses CineFramesToDisplay when it is set, otherwise it is the
				// zero-based frame, hence the +1 for the one-based frame number.
				if (CineFramesToDisplay == null)
					SetFrame(CineIndex + 1, true, !RealTimeCine);
				else
					SetFrame(CineFramesToDisplay[CineIndex], true, !RealTimeCine);

				if (CineMode == Enums.CineMode.doCineStatic)
				{
					// Leaving the chain once static stops further ticks from reaching this
					// handler.
					DicomGlobal.MilliSecondEvent -= OnTimerTick;
				}
			}
		}

		public int CineIndex { get => currentIndex; set => currentIndex = value; }

		void OnTimerTick(int elapsedMsConsumed)
		{
			// Advance once the elapsed time passes the accumulated frame time
			float latestCineFrameTime = axisValues.ElementAt(CineIndex);
			// Fires CineTimer only once the clock passes the accumulated frame time plus the current
			// frame's duration, then pushes the threshold on by that duration, so each frame, the
			// first included, lasts its own time.
			if (elapsedMsConsumed > downSampleFactor + latestCineFrameTime)
			{
				downSampleFactor += latestCineFrameTime;     // Accumulate the time since start of cine
				CineTimer(null);
			}
		}
		public Enums.CineMode CineMode
		{
			get => cineMode;
			set
			{
				// A changed CineRate forces a rebuild even when the mode itself is unchanged;
				// CineRate's setter relies on this.
				bool rateChanged = frameDelay != CineRate;
				if ((cineMode == value) && !rateChanged)
					return;

				// Captured before the mode changes so playback resumes from the frame now shown.
				int thisFrame = Frame;
				Enums.CineMode thatMode = cineMode;
				cineMode = value;

				// Detach from the millisecond event before building a new timeline
				if (axisValues != null)
					DicomGlobal.MilliSecondEvent -= OnTimerTick;

				if (cineMode != Enums.CineMode.doCineStatic && CineRate > 0)
				{
					// axisValues holds per-frame durations and floatValues their running sums;
					// e.g. 100, 100, 200 gives 100, 200, 400.
					axisValues = DataSet.GetFrameTimes().Select(ToCineTime).ToList();
					floatValues = new List<float>(axisValues.Count());
					float thatFrameTimeMs = 0;
					// Make a sum list
					foreach (var s in axisValues)
					{
						thatFrameTimeMs += s;
						floatValues.Add(thatFrameTimeMs);
					}
					DicomGlobal.MilliSecondEvent += OnTimerTick;

					// A fresh start from a running mode, or the first enable, restarts the
					// timeline at zero instead of resuming mid-sequence.
					if (thatMode != Enums.CineMode.doCineStatic || defaultEnabled)
					{
						// Initialise cine sequence start time
						downSampleFactor = DicomGlobal.ElapsedMillseconds;
						cineStartTime = DateTime.Now;
						defaultEnabled = false;
					}
					else if (cineMode == Enums.CineMode.doCineReverse
						|| cineMode == Enums.CineMode.doCineRepeatReverse
						|| (cineMode == Enums.CineMode.doCineOscillate && !cineReversing))
					{
						// Resume backwards from the current frame
						if (CineIndex > 0 && CineIndex < FrameCount - 1)
							cineStartTime = DateTime.Now.AddMilliseconds(-(floatValues.Last() - floatValues[CineIndex]));
						cineReversing = true;
					}
					else if (cineMode == Enums.CineMode.doCineForward
						|| cineMode == Enums.CineMode.doCineRepeat
						|| (cineMode == Enums.CineMode.doCineOscillate && cineReversing))
					{
						// Resume forwards from the current frame
						if (CineIndex > 0 && CineIndex < FrameCount - 1)
							cineStartTime = DateTime.Now.AddMilliseconds(-floatValues[CineIndex]);
						cineReversing = false;
					}
					else if (rateChanged)
					{
						bool forwards = cineMode == Enums.CineMode.doCineForward
							|| cineMode == Enums.CineMode.doCineRepeat
							|| (cineMode == Enums.CineMode.doCineOscillate && !cineReversing);
						if (forwards)
						{
							int nextIndex = CineIndex + 1;
							if (nextIndex >= FrameCount)
								nextIndex = FrameCount - 1;
							// Forward resume targets the next frame's cumulative time, clamped to
							// the last frame.
							cineStartTime = DateTime.Now.AddMilliseconds(-floatValues[nextIndex]);
						}
						else
						{
							int thisIndex = CineIndex;
							if (thisIndex < 0)
								thisIndex = 0;
							cineStartTime = DateTime.Now.AddMilliseconds(-(floatValues.Last() - floatValues[thisIndex]));
						}
					}
				}

				// Restart from the other end if we are already at the end of the playing direction
				if (cineMode == Enums.CineMode.doCineForward && currentFrame == FrameCount)
					thisFrame = 1;
				if (cineMode == Enums.CineMode.doCineReverse && currentFrame == 1)
					thisFrame = FrameCount;

				if (value != Enums.CineMode.doCineStatic)
				{
					// Recording the rate applied makes the next identical set a no-op through the
					// rateChanged check.
					frameDelay = CineRate;
					SetFrame(thisFrame, true, !RealTimeCine);
					// We change the caching state here
					CacheMode &= ~Enums.CacheTypes.DisplayCine;
				}
			}
		}
		public float CineRate
		{
			get => cineRateValue;
			set
			{
				cineRateValue = value;
				// Reassigning the same mode rebuilds the timeline because the rate now differs
				// from frameDelay.
				CineMode = CineMode;    // To set the timer tick frequency
			}
		}
		#endregion

		#region Filtering properties
		public float UnsharpEnhancement
		{
			get => zoomLevel;
			set
			{
				zoomLevel = value;
				// Cached rendering is discarded so the new sharpening value takes effect on the
				// next draw.
				ResetDisplayCache();
			}
		}

		public Enums.FilterMode MagnificationMode
		{
			get => filterMode;
			set
			{
				filterMode = value;
				// Cached rendering is discarded so the new magnification filter is applied on the
				// next draw.
				ResetDisplayCache();
			}
		}
		#endregion
	}
}
