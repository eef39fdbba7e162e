/*
 * Works out the mask subtraction ranges for the current frame, manages disposal, and exposes the
 * colour table. Mask ranges come from the presentation state for Frame when it has a mask
 * subtraction sequence. Otherwise they come from the image's own data set, one range per sequence
 * item. Dispose detaches the timer and label handlers, disposes viewer controls and clears caches.
 * Of the colour table members, only the property setter resets the lookup table cache. Label
 * changes cause a redraw only while a shutter exists and the image is loaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using WelroVo.Delegates;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    /// <summary>
    /// Holds information and image data about a single DICOM Normal
    /// or Multiframe SOP instance
    /// </summary>
    public partial class DicomImage : IDisposable
    {
        #region CLASS VARIABLES
        /// <summary>
        /// Returns an empty array when neither the presentation state nor the data set holds a mask
        /// subtraction sequence. The presentation state path yields at most one range and returns
        /// before the data set is examined.
        /// </summary>
        private DicomMaskRange[] GetMaskRanges()
        {
            var result = new List<DicomMaskRange>();
            var presentationState = GetPresentationStateFor(Frame);

            if (presentationState != null && presentationState[Keyword.MaskSubtractionSequence].Exists)
            {
                // Only the first sequence item is used, read from the state found for Frame.
                var thisItem = (presentationState[Keyword.MaskSubtractionSequence].Value as DicomDataSetCollection).FirstOrDefault();
                // An empty first item returns an empty array and does not fall back to the data
                // set's own sequence.
                if (thisItem == null || thisItem.Count <= 0)
                    return result.ToArray();

                var dicomMaskRange = new DicomMaskRange();
                result.Add(dicomMaskRange);
                // ToUpper makes the check case-insensitive, so "avg_sub" is accepted. REV_TID is
                // rejected here, although the data set path accepts it.
                var mo = ((string)thisItem.Value(Keyword.MaskOperation)).ToUpper();
                if (mo != "AVG_SUB" && mo != "TID")
                    throw new DicomException(999,
                        string.Concat("Invalid value '", mo,
                            "'. Only AVG_SUB or TID is allowed for Presentation State Mask Operation"));
                dicomMaskRange.Mode = mo == "AVG_SUB" ? MaskMode.AverageSubtraction : MaskMode.TimeDifference;

                var numberOfContrastFrames = thisItem.Value(Keyword.ContrastFrameAveraging);
                if (numberOfContrastFrames != null)
                    dicomMaskRange.NumberOfContrastFrames = (int)numberOfContrastFrames;

                var frames = new List<int>();
                var matcher = new DataSetReader(presentationState);
                // The loop runs once per top layer the reader finds. On each pass it keeps
                // annotations whose GraphicLayer equals that layer's Name and that reference the
                // current frame.
                while (matcher.FindTopLayer() != null)
                {
                    var annotations = presentationState.GetAttributeByKeyword(Keyword.GraphicAnnotationSequence).ToDataSetCollection();
                    if (annotations == null)
                        continue;

                    foreach (var annotation in annotations)
                    {
                        if (annotation[Keyword.GraphicLayer].String != matcher.Name || !IsFrameReferenced(annotation, true))
                            continue;

                        var references = annotation.GetAttributeByKeyword(Keyword.ReferencedImageSequence).ToDataSetCollection();
                        if (references == null || references.Count <= 0)
                            continue;

                        foreach (var reference in references)
                        {
                            // Frame numbers are gathered only from references to this instance's
                            // UID. If several layers or annotations list the same frame, it is
                            // added again.
                            if (reference[Keyword.ReferencedSOPInstanceUID].String == InstanceUID
                                && reference[Keyword.ReferencedFrameNumber] != null
                                && reference[Keyword.ReferencedFrameNumber].ExistsWithValue)
                                frames.AddRange(reference[Keyword.ReferencedFrameNumber].ParseInt32Values());
                        }
                    }
                }

                // When no frames were gathered, ApplicableFrames keeps the default value of
                // DicomMaskRange.
                if (frames.Count > 0)
                    dicomMaskRange.ApplicableFrames = frames.ToArray();

                return result.ToArray();
            }

            if (!DataSet[Keyword.MaskSubtractionSequence].Exists)
                return result.ToArray();

            // Each sequence item produces one range, added to the result before its fields are
            // checked. A failing check throws, and none of the ranges is returned.
            foreach (var maskItem in DataSet[Keyword.MaskSubtractionSequence].Value as DicomDataSetCollection)
            {
                var maskRange = new DicomMaskRange();
                result.Add(maskRange);
                var operation = maskItem[Keyword.MaskOperation].Value.ToString().ToUpper();

                // An operation other than these three leaves Mode at its default and does not
                // throw at this point.
                if (operation == "AVG_SUB")
                    maskRange.Mode = MaskMode.AverageSubtraction;
                else if (operation == "TID")
                    maskRange.Mode = MaskMode.TimeDifference;
                else if (operation == "REV_TID")
                    maskRange.Mode = MaskMode.ReverseTimeDifference;

                if (maskItem[Keyword.SubtractionItemID].ExistsWithValue)
                    maskRange.SubtractionItemId = (int)maskItem[Keyword.SubtractionItemID].Value;

                var applicableFrames = maskItem[Keyword.ApplicableFrameRange].Value as ushort[];
                // A ReverseTimeDifference range must state its frame range explicitly (error 737).
                if (applicableFrames == null && maskRange.Mode == MaskMode.ReverseTimeDifference)
                    throw new DicomException(737, operation);

                if (applicableFrames != null)
                    maskRange.ApplicableFrames = applicableFrames.Select(frame => (int)frame).ToArray();
                else
                    maskRange.ApplicableFrames = new[] { 1, FrameCount };

                var maskFrames = maskItem[Keyword.MaskFrameNumbers].Value as ushort[];
                // Average subtraction cannot work without mask frame numbers (error 735).
                if (maskFrames == null && maskRange.Mode == MaskMode.AverageSubtraction)
                    throw new DicomException(735, operation);

                if (maskFrames != null)
                    maskRange.MaskFrames = maskFrames.Select(frame => (int)frame).ToArray();

                if (maskItem[Keyword.ContrastFrameAveraging].ExistsWithValue)
                    maskRange.NumberOfContrastFrames = Convert.ToInt32(maskItem[Keyword.ContrastFrameAveraging].Value);

                if (maskItem[Keyword.MaskSubPixelShift].Value != null)
                {
                    var shift = maskItem[Keyword.MaskSubPixelShift].Value as float[];
                    // A shift is used only when it holds exactly two values, taken as x and y. Any
                    // other length leaves MaskShift unset.
                    if (shift.Count() == 2)
                        maskRange.MaskShift = new PointF(shift[0], shift[1]);
                }

                var tidOffset = maskItem[Keyword.TIDOffset].Value;
                // Both time difference modes need a TID offset (error 736).
                if (tidOffset == null && (maskRange.Mode == MaskMode.TimeDifference || maskRange.Mode == MaskMode.ReverseTimeDifference))
                    throw new DicomException(736, operation);

                if (tidOffset != null)
                    maskRange.TIDOffset = int.Parse(maskItem[Keyword.TIDOffset].Value.ToString());
            }

            return result.ToArray();
        }
        #endregion
        #region OBJECT LIFECYCLE
        /// <summary>
        /// Destroy image (internal)
        /// </summary>
        /// <param name="disposing">Disposing</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing once the first call has finished.
            if (disposed) return;

            // Errors are logged instead of being thrown. The finally block marks the image
            // disposed even when cleanup fails part way.
            try
            {
                // Managed objects are released only when disposing is true. ClearCaches runs in
                // both cases.
                if (disposing)
                {
                    // remove event handler
                    DicomGlobal.MilliSecondEvent -= OnTimerTick;
                    if (Labels != null)
                    {
                        Labels.LabelsChanged -= OnLabelsChanged;
                        Labels.Clear();
                    }

                    // dispose every control created for a viewer
                    lock (viewerControls)
                    {
                        // The lock keeps the dictionary from changing while its controls are
                        // disposed and removed.
                        foreach (var thisCtrl in viewerControls.Values)
                            thisCtrl.Dispose();
                        viewerControls.Clear();
                    }
                }

                ClearCaches();
            }
            catch (Exception ex)
            {
                Logger.LogException(null, ex, "Error in DicomImage.Dispose");
            }
            finally
            {
                disposed = true;
            }
        }

        /// <summary>
        /// Releases the resources used by the image
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed because the cleanup above has already run.
            GC.SuppressFinalize(this);
        }
        #endregion
        #region IMAGE PROPERTIES
        public IList<Color> GetColourTable()
        {
            return colourTable;
        }

        /// <summary>
        /// The lookup table cache is left as it is, unlike the ColourTable setter.
        /// </summary>
        public void SetColourTable(IList<Color> value)
        {
            colourTable = value;
        }

        /// <summary>Gets or sets the colour table of the image</summary>
        public IList<Color> ColourTable
        {
            get
            {
                return colourTable;
            }
            set
            {
                colourTable = value;
                // The cache is reset so that lookup tables are rebuilt with the new colours.
                ResetLookupTableCache();
            }
        }
        #endregion
        #region CALLBACKS

        private void OnLabelsChanged(object sender, DicomLabel label)
        {
            // A changed label is invalidated only when the image has a shutter and has finished
            // loading.
            if (hasShutter && isLoaded)
                InvalidateLabel(label);
        }
        #endregion
    }
}
