/*
 * Part of DicomImage that turns mask subtraction attributes into DicomMaskRange objects, tears the
 * image down on disposal, and exposes the colour table and cine frame list. Mask ranges come from
 * a presentation state for the current frame when it has a mask subtraction sequence, and
 * otherwise from the image's own data set. Dispose unhooks label events, disposes viewer controls
 * under a lock and clears caches, and hasPendingRequest then makes later calls return early.
 * Setting the colour table clears the lookup tables.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Security;
using System.Windows.Interop;

using WelroVo.Enums;
using System.Collections;

namespace WelroVo
{
	public partial class DicomImage : IDisposable
	{
		/// <summary>
		/// Returns at most one range from a presentation state, or one range per item of the
		/// image's own sequence; the array is empty when neither source has the sequence.
		/// </summary>
		private DicomMaskRange[] BuildMaskRanges()
		{
			List<DicomMaskRange> list = new List<DicomMaskRange>();
			DicomDataSet presentationState = this.GetPresentationStateFor(Frame);
			if (presentationState != null && presentationState[Keyword.MaskSubtractionSequence].Exists)
			{
				// Only the first item of the presentation state's sequence is used.
				DicomDataSet dicomDataSet = (presentationState[Keyword.MaskSubtractionSequence].Value as DicomDataSetCollection).FirstOrDefault();
				// A missing or empty first item still returns early with no ranges, so the image's
				// own data set is not consulted.
				if (dicomDataSet != null && dicomDataSet.Count > 0)
				{
					DicomMaskRange dicomMaskRange = new DicomMaskRange();
					list.Add(dicomMaskRange);
					// ToUpper makes the check case-insensitive; REV_TID is rejected here, although
					// the image path below accepts it.
					string text = ((string)dicomDataSet.Value(Keyword.MaskOperation)).ToUpper();
					if (text != "AVG_SUB" && text != "TID")
					{
						throw new DicomException(999, "Invalid value '" + text + "'. Only AVG_SUB or TID is allowed for Presentation State Mask Operation");
					}
					dicomMaskRange.Mode = text == "AVG_SUB" ? MaskMode.AverageSubtraction : MaskMode.TimeDifference;
					object obj = dicomDataSet.Value(Keyword.ContrastFrameAveraging);
					if (obj != null)
					{
						// The unboxing cast needs the stored value to be a boxed int.
						dicomMaskRange.NumberOfContrastFrames = (int)obj;
					}
					List<int> frames = new List<int>();
					DataSetWrapper layers = new DataSetWrapper(presentationState);
					while (layers.b() != null)
					{
						DicomDataSetCollection dicomDataSetCollection = presentationState.GetAttributeByKeyword(Keyword.GraphicAnnotationSequence).ad();
						if (dicomDataSetCollection == null)
						{
							continue;
						}
						foreach (DicomDataSet item in dicomDataSetCollection)
						{
							// Only annotations on the wrapper's current layer that also reference
							// the current frame contribute frame numbers.
							if (item[Keyword.GraphicLayer].String != layers.f || !this.IsCurrentFrameReferenced(item, true))
							{
								continue;
							}
							DicomDataSetCollection dicomDataSetCollection2 = item.GetAttributeByKeyword(Keyword.ReferencedImageSequence).ad();
							if (dicomDataSetCollection2 == null || dicomDataSetCollection2.Count <= 0)
							{
								continue;
							}
							foreach (DicomDataSet current in dicomDataSetCollection2)
							{
								// Frame numbers are taken only from references to this image's
								// instance UID that carry a referenced frame number value.
								if (current[Keyword.ReferencedSOPInstanceUID].String != InstanceUID || current[Keyword.ReferencedFrameNumber] == null || !current[Keyword.ReferencedFrameNumber].ExistsWithValue)
								{
									continue;
								}
								frames.AddRange(current[Keyword.ReferencedFrameNumber].z());
							}
						}
					}
					// With no collected frames, ApplicableFrames keeps whatever default
					// DicomMaskRange gives it.
					if (frames.Count > 0)
					{
						dicomMaskRange.ApplicableFrames = frames.ToArray();
					}
				}
				return list.ToArray();
			}
			// Reached only when no presentation state exists or it lacks a mask subtraction
			// sequence.
			if (DataSet[Keyword.MaskSubtractionSequence].Exists)
			{
				foreach (DicomDataSet dicomDataSet3 in DataSet[Keyword.MaskSubtractionSequence].Value as DicomDataSetCollection)
				{
					DicomMaskRange dicomMaskRange2 = new DicomMaskRange();
					list.Add(dicomMaskRange2);
					string text2 = dicomDataSet3[Keyword.MaskOperation].Value.ToString().ToUpper();
					// An unrecognised operation leaves Mode at its default, and the mode-dependent
					// checks below then test that default.
					switch (text2)
					{
					case "AVG_SUB":
						dicomMaskRange2.Mode = MaskMode.AverageSubtraction;
						break;
					case "TID":
						dicomMaskRange2.Mode = MaskMode.TimeDifference;
						break;
					case "REV_TID":
						dicomMaskRange2.Mode = MaskMode.ReverseTimeDifference;
						break;
					}
					if (dicomDataSet3[Keyword.SubtractionItemID].ExistsWithValue)
					{
						dicomMaskRange2.SubtractionItemId = (int)dicomDataSet3[Keyword.SubtractionItemID].Value;
					}
					ushort[] array2 = dicomDataSet3[Keyword.ApplicableFrameRange].Value as ushort[];
					// REV_TID needs an explicit applicable frame range.
					if (array2 == null && dicomMaskRange2.Mode == MaskMode.ReverseTimeDifference)
					{
						throw new DicomException(737, text2);
					}
					if (array2 == null)
					{
						// Without a range, the span runs from first to last frame; a 40-frame
						// image gives 1 and 40.
						dicomMaskRange2.ApplicableFrames = new int[]
						{
							1,
							FrameCount
						};
					}
					else
					{
						dicomMaskRange2.ApplicableFrames = Enumerable.ToArray<int>(Enumerable.Select<ushort, int>(array2, (ushort a) => (int)a));
					}
					ushort[] array3 = dicomDataSet3[Keyword.MaskFrameNumbers].Value as ushort[];
					// Average subtraction cannot proceed without mask frame numbers.
					if (array3 == null && dicomMaskRange2.Mode == MaskMode.AverageSubtraction)
					{
						throw new DicomException(735, text2);
					}
					if (array3 != null)
					{
						dicomMaskRange2.MaskFrames = Enumerable.ToArray<int>(Enumerable.Select<ushort, int>(array3, (ushort a) => (int)a));
					}
					if (dicomDataSet3[Keyword.ContrastFrameAveraging].ExistsWithValue)
					{
						dicomMaskRange2.NumberOfContrastFrames = Convert.ToInt32(dicomDataSet3[Keyword.ContrastFrameAveraging].Value);
					}
					if (dicomDataSet3[Keyword.MaskSubPixelShift].Value != null)
					{
						float[] array4 = dicomDataSet3[Keyword.MaskSubPixelShift].Value as float[];
						// Only a two-value shift is used, as x and y; any other count leaves
						// MaskShift unset.
						if (Enumerable.Count<float>(array4) == 2)
						{
							dicomMaskRange2.MaskShift = new PointF(array4[0], array4[1]);
						}
					}
					object value = dicomDataSet3[Keyword.TIDOffset].Value;
					// Both time-difference modes require an offset, which is parsed from its
					// string form.
					if (value == null && (dicomMaskRange2.Mode == MaskMode.TimeDifference || dicomMaskRange2.Mode == MaskMode.ReverseTimeDifference))
					{
						throw new DicomException(736, text2);
					}
					if (value != null)
					{
						dicomMaskRange2.TIDOffset = int.Parse(dicomDataSet3[Keyword.TIDOffset].Value.ToString());
					}
				}
			}
			return list.ToArray();
		}

		/// <summary>
		/// Releases all resources used by the DICOM image.
		/// </summary>
		/// <seealso cref="DicomImage"/>
		protected virtual void Dispose(bool disposing)
		{
			// The flag is set at the end of disposal, so repeat calls do nothing.
			if (this.hasPendingRequest)
			{
				return;
			}
			try
			{
				// Labels and viewer controls are released only on the Dispose() path, not from a
				// finaliser.
				if (disposing)
				{
					if (Labels != null)
					{
						Labels.LabelsChanged -= this.OnLabelsChanged;
						Labels.Clear();
					}
					// Holding the lock keeps other locked access from seeing the dictionary while
					// its controls are disposed and removed.
					lock (this.viewerControls)
					{
						foreach (Control current in this.viewerControls.Values)
						{
							current.Dispose();
						}
						this.viewerControls.Clear();
					}
				}
				// Caches are cleared whether or not disposing is true.
				ClearCaches();
			}
			catch
			{
			}
			// Set even when cleanup threw, because the empty catch swallows the exception.
			this.hasPendingRequest = true;
		}

		private void OnLabelsChanged(object A_0, DicomLabel A_1)
		{
			// Redraws the label only while the overlay is visible and updates are being shown.
			if (this.overlayVisible && this.showUpdates)
			{
				this.InvalidateLabel(A_1);
			}
		}

		/// <summary>
		/// Releases all resources used by the DICOM image.
		/// </summary>
		/// <seealso cref="DicomImage">DicomImage</seealso>
		/// <seealso cref="DicomSeries">DicomSeries</seealso>
		/// <seealso cref="DicomFrameImage">DicomFrameImage</seealso>
		/// <seealso cref="DicomLabel">DicomLabel</seealso>
		public void Dispose()
		{
			this.Dispose(true);
			// Resources are already released, so the finaliser need not run.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Accesses the colour lookup table applied to an indexed colour image. 
		/// </summary>
		/// <seealso cref="DicomImage"/>
		public IList<Color> ColourTable
		{
			get
			{
				return this.colourTableCache;
			}
			set
			{
				this.colourTableCache = value;
				// Lookup tables built from the previous colours would be stale.
				this.ClearLookupTables();
			}
		}

		/// <summary>
		/// Accesses the list of cine frames to display.
		/// </summary>
		/// <seealso cref="DicomImage"/>
		public int[] CineFramesToDisplay
		{
			get
			{
				return this.cineFrames;
			}
			set
			{
				// The array reference is kept as given, so later changes by the caller show
				// through.
				this.cineFrames = value;
			}
		}
	}
}
