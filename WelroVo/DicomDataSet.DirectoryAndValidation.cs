/*
 * Builds DICOMDIR-style directory records and holds a few helpers for the dataset. AddToDirectory
 * takes an image dataset and walks a four-level chain of patient, study, series and instance
 * records under this dataset's ChildSets. At each level FindOrAdd either reuses the child whose
 * key attribute matches or appends an empty one, and only a new record is filled with attributes
 * copied from the image. The OnUpdate event keeps its handlers in the snapshot field through
 * lock-free compare-and-swap loops, and RaiseUpdate invokes them. The validation entry points seed
 * a ValidationContext and start ValidateRecursive at the root with an empty location stack.
 */
#region Using Directives
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.IO;
using System.Text;
using System.Drawing;
using System.Web.Http;
using System.Net.Http.Formatting;
using System.Net.Http;
using Newtonsoft.Json;
using WelroVo.Enums;
using WelroVo.DicomUIDs;
#endregion

namespace WelroVo
{
    #region DicomDataSet
    /// <summary>
    /// This class represents a number of DICOM attributes organised into
    /// a dataset.
    /// Use this class directly to manipulate DICOM files
    /// </summary>
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {
        #region Members

        /// <summary>
        /// Handlers are stored in the snapshot field and changed without a lock. Each accessor
        /// builds a new combined or reduced delegate and publishes it only if snapshot still holds
        /// the delegate it started from; otherwise it retries.
        /// </summary>
        internal event CompletionHandler OnUpdate
        {
            add
            {
                // Read once before the loop. Later passes reuse the value CompareExchange
                // returned, so the field is not re-read on each retry.
                CompletionHandler current = snapshot;
                CompletionHandler previous;
                do
                {
                    previous = current;
                    CompletionHandler combined = (CompletionHandler)Delegate.Combine(previous, value);
                    // CompareExchange returns the value that was in snapshot. If another thread
                    // changed it after the read, that value differs from previous and the loop
                    // runs again, combining with the newer list so neither thread's handler is
                    // lost.
                    current = Interlocked.CompareExchange(ref snapshot, combined, previous);
                }
                while (current != (object)previous);
            }
            // Works like add, using Delegate.Remove. When the last handler is removed the result
            // is null, and RaiseUpdate's null-conditional call then does nothing.
            remove
            {
                CompletionHandler current = snapshot;
                CompletionHandler previous;
                do
                {
                    previous = current;
                    CompletionHandler reduced = (CompletionHandler)Delegate.Remove(previous, value);
                    // Same swap as in add: if the exchange fails, the loop retries on the current
                    // list so a concurrent change is kept.
                    current = Interlocked.CompareExchange(ref snapshot, reduced, previous);
                }
                while (current != (object)previous);
            }
        }

        #endregion

        #region Methods

        #region Public Methods

        /// <summary>
        /// Adds a file (e.g. a DICOM image) to a directory (DICOMDIR)
        /// </summary>
        public DicomDataSetCollection AddToDirectory(DicomDataSet Image, string Path, string TransferSyntax)
        {
            // An empty string means the image has no SpecificCharacterSet value, and the checks
            // below then copy none into new records.
            string characterSet = "";
            if (Image.GetAttributeByKeyword(Keyword.SpecificCharacterSet).ExistsWithValue)
            {
                characterSet = Image.GetAttributeByKeyword(Keyword.SpecificCharacterSet).String;
            }

            // Collects the record for each level in the order patient, study, series, instance. A
            // record is added whether it was just created or found, so the result always has four
            // entries when no exception is thrown.
            DicomDataSetCollection records = new DicomDataSetCollection();

            // FileSetConsistencyFlag can be 0, DICOM Part3 C.4.1.1.5
            if (!this.GetAttributeByKeyword(Keyword.FileSetConsistencyFlag).ExistsWithValue)
            {
                this.AddUShortAttribute(Keyword.FileSetConsistencyFlag, 0);
            }

            // FileSetID is only generated when absent: "FS" followed by fourteen digits of the
            // local time down to the second. An existing ID is kept across calls.
            if (!this.GetAttributeByKeyword(Keyword.FileSetID).ExistsWithValue)
            {
                this.AddStringAttribute(Keyword.FileSetID, "FS" + DateTime.Now.ToString("yyyyMMddHHmmss"));
            }

            // This is the directory's own SOPInstanceUID, generated once on the first call that
            // finds it missing.
            if (!this.GetAttributeByKeyword(Keyword.SOPInstanceUID).ExistsWithValue)
            {
                this.AddStringAttribute(Keyword.SOPInstanceUID, DicomGlobal.NewUID());
            }

            DicomDataSet p_oDataSet;

            string patientId = Image.GetAttributeByKeyword(Keyword.PatientID).String;
            // The search runs over this dataset's direct children and matches on PatientID, so
            // images with equal PatientID strings share one patient record.
            p_oDataSet = FindOrAdd(patientId, Keyword.PatientID, out bool isNewPatient);

            // Attributes are copied only into a record created by this call. A reused record keeps
            // what the first image gave it, so a later image with, say, a different PatientName
            // does not change it.
            if (isNewPatient) // Its a new dataset
            {
                if (characterSet != "")
                {
                    p_oDataSet.AddStringAttribute(Keyword.SpecificCharacterSet, characterSet);
                }
                p_oDataSet.AddStringAttribute(Keyword.PatientName, Image.GetAttributeByKeyword(Keyword.PatientName).String);
                p_oDataSet.AddStringAttribute(Keyword.PatientID, Image.GetAttributeByKeyword(Keyword.PatientID).String);
                p_oDataSet.AddStringAttribute(Keyword.PatientBirthDate, Image.GetAttributeByKeyword(Keyword.PatientBirthDate).String);
                // Every record created here gets RecordInUseFlag 0xFFFF, at all four levels.
                p_oDataSet.AddUShortAttribute(Keyword.RecordInUseFlag, 0xFFFF);
                p_oDataSet.AddStringAttribute(Keyword.DirectoryRecordType, "PATIENT");
            }
            records.Add(p_oDataSet);

            string studyUid = Image.GetAttributeByKeyword(Keyword.StudyInstanceUID).String;
            // Studies are searched only among the chosen patient's children. The same
            // StudyInstanceUID under two different PatientIDs therefore yields two separate study
            // records.
            DicomDataSet p_oDataSet2 = p_oDataSet.FindOrAdd(studyUid, Keyword.StudyInstanceUID, out bool isNewStudy);
            if (isNewStudy)
            {
                if (characterSet != "")
                {
                    p_oDataSet2.AddStringAttribute(Keyword.SpecificCharacterSet, characterSet);
                }
                p_oDataSet2.AddStringAttribute(Keyword.StudyDate, Image.GetAttributeByKeyword(Keyword.StudyDate).String);
                p_oDataSet2.AddStringAttribute(Keyword.StudyTime, Image.GetAttributeByKeyword(Keyword.StudyTime).String);
                p_oDataSet2.AddStringAttribute(Keyword.StudyDescription, Image.GetAttributeByKeyword(Keyword.StudyDescription).String);
                p_oDataSet2.AddStringAttribute(Keyword.StudyInstanceUID, Image.GetAttributeByKeyword(Keyword.StudyInstanceUID).String);
                p_oDataSet2.AddStringAttribute(Keyword.StudyID, Image.GetAttributeByKeyword(Keyword.StudyID).String);
                p_oDataSet2.AddUShortAttribute(Keyword.RecordInUseFlag, 0xFFFF);
                p_oDataSet2.AddStringAttribute(Keyword.DirectoryRecordType, "STUDY");
            }
            records.Add(p_oDataSet2);

            string seriesUid = Image.GetAttributeByKeyword(Keyword.SeriesInstanceUID).String;
            // Series are likewise scoped to their study record.
            DicomDataSet p_oDataSet3 = p_oDataSet2.FindOrAdd(seriesUid, Keyword.SeriesInstanceUID, out bool isNewSeries);
            if (isNewSeries)
            {
                if (characterSet != "")
                {
                    p_oDataSet3.AddStringAttribute(Keyword.SpecificCharacterSet, characterSet);
                }
                p_oDataSet3.AddStringAttribute(Keyword.Modality, Image.GetAttributeByKeyword(Keyword.Modality).String);
                p_oDataSet3.AddStringAttribute(Keyword.SeriesInstanceUID, Image.GetAttributeByKeyword(Keyword.SeriesInstanceUID).String);
                p_oDataSet3.AddStringAttribute(Keyword.SeriesNumber, Image.GetAttributeByKeyword(Keyword.SeriesNumber).String);
                p_oDataSet3.AddUShortAttribute(Keyword.RecordInUseFlag, 0xFFFF);
                p_oDataSet3.AddStringAttribute(Keyword.DirectoryRecordType, "SERIES");
            }
            records.Add(p_oDataSet3);

            string instanceUid = Image.GetAttributeByKeyword(Keyword.SOPInstanceUID).String;
            // The instance record is matched by ReferencedSOPInstanceUIDInFile against the image's
            // SOPInstanceUID. Adding the same image a second time returns the existing record with
            // no path check and no new attributes.
            DicomDataSet p_oDataSet4 = p_oDataSet3.FindOrAdd(instanceUid, Keyword.ReferencedSOPInstanceUIDInFile, out bool isNewInstance);
            if (isNewInstance)
            {
                string sopClass = Image.GetAttributeByKeyword(Keyword.SOPClassUID).String;
                if (characterSet != "")
                {
                    p_oDataSet4.AddStringAttribute(Keyword.SpecificCharacterSet, characterSet);
                }
                // Set before the path check, which is why a rejected record must be taken off the
                // series and not left in place.
                p_oDataSet4.AddStringAttribute(Keyword.ReferencedSOPInstanceUIDInFile, Image.GetAttributeByKeyword(Keyword.SOPInstanceUID).String);
                p_oDataSet4.AddStringAttribute(Keyword.ReferencedSOPClassUIDInFile, sopClass);
                p_oDataSet4.AddStringAttribute(Keyword.ReferencedTransferSyntaxUIDInFile, TransferSyntax);
                p_oDataSet4.AddUShortAttribute(Keyword.RecordInUseFlag, 0xFFFF);

                // The path check can be turned off through this setting. Otherwise a path that
                // fails ValuePattern takes the new instance record off the series again and
                // throws, so a retry with a valid path builds the record afresh.
                if (DicomGlobal.GetRegWord("AllowBadFileNames", 0) == 0)
                {
                    if (!ValuePattern.IsMatch(Path))
                    {
                        // Only the instance record is removed. Patient, study or series records
                        // created earlier in this same call stay in the tree.
                        p_oDataSet3.ChildSets.Remove(p_oDataSet4);
                        throw new DicomException(542);
                    }
                }

                p_oDataSet4.Add(Keyword.ReferencedFileID, Path);

                // With the WriteUIDs setting equal to 1, the instance record also carries the
                // image's SOPInstanceUID and SOPClassUID under their own keywords.
                if (DicomGlobal.GetRegWord("WriteUIDs", 0) == 1)
                {
                    p_oDataSet4.AddStringAttribute(Keyword.SOPInstanceUID, Image.GetAttributeByKeyword(Keyword.SOPInstanceUID).String);
                    p_oDataSet4.AddStringAttribute(Keyword.SOPClassUID, sopClass);
                }

                // The branches below are tried in order and the first match wins. Each tests the
                // upper-cased modality or the SOP class, so either one is enough. For example,
                // modality "ot" with the RTPlan SOP class lands in the RT PLAN branch, and
                // modality "pr" lands in PRESENTATION whatever the SOP class.
                string modality = Image.GetAttributeByKeyword(Keyword.Modality).String;
                string recordType;
                bool addInstanceNumber;
                if (modality.ToUpper() == "PR" || sopClass == (string)SOPClasses.GrayscaleSoftcopyPresentationState)
                {
                    p_oDataSet4.AddStringAttribute(Keyword.ContentLabel, Image.GetAttributeByKeyword(Keyword.ContentLabel).String);
                    p_oDataSet4.AddStringAttribute(Keyword.ContentDescription, Image.GetAttributeByKeyword(Keyword.ContentDescription).String);
                    p_oDataSet4.AddStringAttribute(Keyword.PresentationCreationDate, Image.GetAttributeByKeyword(Keyword.PresentationCreationDate).String);
                    p_oDataSet4.AddStringAttribute(Keyword.PresentationCreationTime, Image.GetAttributeByKeyword(Keyword.PresentationCreationTime).String);
                    p_oDataSet4.AddStringAttribute(Keyword.ContentCreatorName, Image.GetAttributeByKeyword(Keyword.ContentCreatorName).String);
                    // Copies the image's ReferencedSeriesSequence items into the record via
                    // AddSequence.
                    p_oDataSet4.AddSequence(Keyword.ReferencedSeriesSequence, Image.GetAttributeByKeyword(Keyword.ReferencedSeriesSequence).sequence);
                    recordType = "PRESENTATION";
                    addInstanceNumber = true;
                }
                else if (modality.ToUpper() == "RTDOSE" || sopClass == (string)SOPClasses.RTDose)
                {
                    p_oDataSet4.AddStringAttribute(Keyword.DoseSummationType, Image.GetAttributeByKeyword(Keyword.DoseSummationType).String);
                    recordType = "RT DOSE";
                    addInstanceNumber = true;
                }
                else if (modality.ToUpper() == "RTSTRUCT" || sopClass == (string)SOPClasses.RTStructureSet)
                {
                    p_oDataSet4.AddStringAttribute(Keyword.StructureSetLabel, Image.GetAttributeByKeyword(Keyword.StructureSetLabel).String);
                    p_oDataSet4.AddStringAttribute(Keyword.StructureSetDate, Image.GetAttributeByKeyword(Keyword.StructureSetDate).String);
                    p_oDataSet4.AddStringAttribute(Keyword.StructureSetTime, Image.GetAttributeByKeyword(Keyword.StructureSetTime).String);
                    recordType = "RT STRUCTURE SET";
                    addInstanceNumber = true;
                }
                else if (modality.ToUpper() == "RTPLAN" || sopClass == (string)SOPClasses.RTPlan)
                {
                    p_oDataSet4.AddStringAttribute(Keyword.RTPlanLabel, Image.GetAttributeByKeyword(Keyword.RTPlanLabel).String);
                    p_oDataSet4.AddStringAttribute(Keyword.RTPlanDate, Image.GetAttributeByKeyword(Keyword.RTPlanDate).String);
                    p_oDataSet4.AddStringAttribute(Keyword.RTPlanTime, Image.GetAttributeByKeyword(Keyword.RTPlanTime).String);
                    recordType = "RT PLAN";
                    addInstanceNumber = true;
                }
                else if (modality.ToUpper() == "RTRECORD" || sopClass == (string)SOPClasses.RTBeamsTreatmentRecord || sopClass == (string)SOPClasses.RTBrachyTreatmentRecord || sopClass == (string)SOPClasses.RTTreatmentSummaryRecord)
                {
                    p_oDataSet4.AddStringAttribute(Keyword.TreatmentDate, Image.GetAttributeByKeyword(Keyword.TreatmentDate).String);
                    p_oDataSet4.AddStringAttribute(Keyword.TreatmentTime, Image.GetAttributeByKeyword(Keyword.TreatmentTime).String);
                    recordType = "RT TREAT RECORD";
                    addInstanceNumber = true;
                }
                else if (modality.ToUpper() == "AU" || sopClass == (string)SOPClasses.TwelveLeadECGWaveform || sopClass == (string)SOPClasses.GeneralECGWaveform || sopClass == (string)SOPClasses.AmbulatoryECGWaveform || sopClass == (string)SOPClasses.HemodynamicWaveform || sopClass == (string)SOPClasses.CardiacElectrophysiologyWaveform || sopClass == (string)SOPClasses.BasicVoiceAudioWaveform)
                {
                    p_oDataSet4.AddStringAttribute(Keyword.ContentDate, Image.GetAttributeByKeyword(Keyword.ContentDate).String);
                    p_oDataSet4.AddStringAttribute(Keyword.ContentTime, Image.GetAttributeByKeyword(Keyword.ContentTime).String);
                    recordType = "WAVEFORM";
                    addInstanceNumber = true;
                }
                else if (modality.ToUpper() == "SR" || sopClass == (string)SOPClasses.BasicTextSR || sopClass == (string)SOPClasses.ComprehensiveSR || sopClass == (string)SOPClasses.EnhancedSR)
                {
                    p_oDataSet4.AddStringAttribute(Keyword.CompletionFlag, Image.GetAttributeByKeyword(Keyword.CompletionFlag).String);
                    p_oDataSet4.AddStringAttribute(Keyword.VerificationFlag, Image.GetAttributeByKeyword(Keyword.VerificationFlag).String);
                    p_oDataSet4.AddStringAttribute(Keyword.ContentDate, Image.GetAttributeByKeyword(Keyword.ContentDate).String);
                    p_oDataSet4.AddStringAttribute(Keyword.ContentTime, Image.GetAttributeByKeyword(Keyword.ContentTime).String);
                    p_oDataSet4.AddStringAttribute(Keyword.VerificationDateTime, Image.GetAttributeByKeyword(Keyword.VerificationDateTime).String);
                    p_oDataSet4.AddSequence(Keyword.ConceptNameCodeSequence, Image.GetAttributeByKeyword(Keyword.ConceptNameCodeSequence).sequence);
                    // Carries over only the concept-modifier items of the document's
                    // ContentSequence, not the whole tree.
                    CopyContentItems(Image, p_oDataSet4);
                    recordType = "SR DOCUMENT";
                    addInstanceNumber = true;
                }
                else if (modality.ToUpper() == "KO" || sopClass == (string)SOPClasses.KeyObjectSelectionDocument)
                {
                    p_oDataSet4.AddStringAttribute(Keyword.ContentDate, Image.GetAttributeByKeyword(Keyword.ContentDate).String);
                    p_oDataSet4.AddStringAttribute(Keyword.ContentTime, Image.GetAttributeByKeyword(Keyword.ContentTime).String);
                    p_oDataSet4.AddSequence(Keyword.ConceptNameCodeSequence, Image.GetAttributeByKeyword(Keyword.ConceptNameCodeSequence).sequence);
                    // Key object documents take the same concept-modifier filtering as SR
                    // documents.
                    CopyContentItems(Image, p_oDataSet4);
                    recordType = "KEY OBJECT DOC";
                    addInstanceNumber = true;
                }
                else if (modality.ToUpper() == "MS" || sopClass == (string)SOPClasses.MRSpectroscopy)
                {
                    p_oDataSet4.AddStringAttribute(Keyword.ImageType, Image.GetAttributeByKeyword(Keyword.ImageType).String);
                    p_oDataSet4.AddStringAttribute(Keyword.ContentDate, Image.GetAttributeByKeyword(Keyword.ContentDate).String);
                    p_oDataSet4.AddStringAttribute(Keyword.ContentTime, Image.GetAttributeByKeyword(Keyword.ContentTime).String);
                    p_oDataSet4.AddSequence(Keyword.ReferencedImageEvidenceSequence, Image.GetAttributeByKeyword(Keyword.ReferencedImageEvidenceSequence).sequence);
                    p_oDataSet4.AddStringAttribute(Keyword.NumberOfFrames, Image.GetAttributeByKeyword(Keyword.NumberOfFrames).String);
                    p_oDataSet4.AddStringAttribute(Keyword.Rows, Image.GetAttributeByKeyword(Keyword.Rows).String);
                    p_oDataSet4.AddStringAttribute(Keyword.Columns, Image.GetAttributeByKeyword(Keyword.Columns).String);
                    p_oDataSet4.AddStringAttribute(Keyword.DataPointRows, Image.GetAttributeByKeyword(Keyword.DataPointRows).String);
                    p_oDataSet4.AddStringAttribute(Keyword.DataPointColumns, Image.GetAttributeByKeyword(Keyword.DataPointColumns).String);
                    recordType = "SPECTROSCOPY";
                    addInstanceNumber = true;
                }
                else
                {
                    // The fallback for anything not matched above, including ordinary image
                    // modalities.
                    recordType = "IMAGE";
                    addInstanceNumber = true;
                }

                // Every branch sets addInstanceNumber to true, so each new instance record gets
                // InstanceNumber.
                if (addInstanceNumber)
                {
                    p_oDataSet4.AddStringAttribute(Keyword.InstanceNumber, Image.GetAttributeByKeyword(Keyword.InstanceNumber).String);
                }
                // DirectoryRecordType is written last, after the type-specific attributes chosen
                // above.
                p_oDataSet4.AddStringAttribute(Keyword.DirectoryRecordType, recordType);
            }
            records.Add(p_oDataSet4);

            // The caller gets the four records, whether they were reused or new.
            return records;
        }
        #endregion Public members

        #region Private Methods

        /// <summary>
        /// Copies the concept modifier content items of a document into its directory record
        /// </summary>
        /// <param name="source"></param>
        /// <param name="record"></param>
        private static void CopyContentItems(DicomDataSet source, DicomDataSet record)
        {
            // Does nothing when the source has no ContentSequence value, or when none of its items
            // has RelationshipType "HAS CONCEPT MOD". In those cases the record gets no
            // ContentSequence at all.
            if (source.GetAttributeByKeyword(Keyword.ContentSequence).ExistsWithValue)
            {
                // A deferred LINQ query: it is evaluated by Any and again when the sequence is
                // built, so the filter runs twice over the source items.
                var items = from description in source.GetAttributeByKeyword(Keyword.ContentSequence).sequence
                            where HasConceptModifier(description)
                            select description;
                if (items.Any())
                {
                    record.AddSequence(Keyword.ContentSequence, new DicomDataSetCollection() { items });
                }
            }
        }

        private static bool HasConceptModifier(DicomDataSet item)
        {
            // An exact string comparison, so any other spelling or casing does not count as a
            // concept modifier.
            return item.GetAttributeByKeyword(Keyword.RelationshipType).String == "HAS CONCEPT MOD";
        }

        /// <summary>
        /// Linear search of ChildSets for the first child whose attribute under keyword has a
        /// String equal to value. If none matches, it appends a new empty child and sets isNew to
        /// true. The caller must then write value under keyword itself, or a later search will not
        /// find the new child.
        /// </summary>
        private DicomDataSet FindOrAdd(string value, Keyword keyword, out bool isNew)
        {
            if (ChildSets != null)
            {
                using (IEnumerator<DicomDataSet> enumerator = ChildSets.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        DicomDataSet child = enumerator.Current;
                        if (child.GetAttributeByKeyword(keyword).String == value)
                        {
                            isNew = false;
                            return child;
                        }
                    }
                }
            }
            else
            {
                // A null ChildSets is created here, so the Add below always has a collection to
                // append to.
                ChildSets = new DicomDataSetCollection();
            }

            isNew = true;
            DicomDataSet created = new DicomDataSet();
            ChildSets.Add(created);
            // The new child inherits this dataset's ValidationTypes, so records built by
            // AddToDirectory validate under the same settings as their parent.
            created.ValidationTypes = ValidationTypes;
            return created;
        }

        internal void SetFrameTime(float frameRate)
        {
            // BitConverter produces the bytes in the machine's byte order.
            this.Add(Keyword.FrameIncrementPointer, BitConverter.GetBytes(0x10630018)); // frame time
            // FrameTime is 1000 divided by the rate as a float, in milliseconds per frame. For
            // example, 25 frames per second gives 40.
            this.Add(Keyword.FrameTime, 1000 / frameRate);
        }

        internal void RefreshPixelData()
        {
            // Hands this dataset to Pixels.ResetCache so cached pixel data is rebuilt from the
            // current attributes.
            Pixels.ResetCache(this);
        }

        internal void RaiseUpdate()
        {
            // Reads snapshot once and invokes that delegate. Handlers added or removed during the
            // call take effect on the next raise.
            snapshot?.Invoke();
        }

        public void DecompressAll()
        {
            // When Pixels is null there is nothing to preload and the call returns without effect.
            if (Pixels != null)
            {
                Pixels.PreloadFrames(this);
            }
        }

        public void Validate()
        {
            // Differs from ValidateAll only in the first ValidationContext argument (true here)
            // and in returning nothing. The empty stack is the item location of the root dataset.
            ValidationContext return_callback = new ValidationContext(true, ValidationTypes, ValidationOptions);
            ValidateRecursive(return_callback, new Stack<ItemLocation>());
        }

        [Obsolete("Use ValidateAll overload with ValidateOptions parameter for refined results")]
        public List<DicomValidationException> ValidateAll()
        {
            // Built with false as the first argument. The errors gathered in the context during
            // the recursive pass are returned as a list.
            ValidationContext return_callback = new ValidationContext(false, ValidationTypes, ValidationOptions);
            ValidateRecursive(return_callback, new Stack<ItemLocation>());
            return return_callback.Errors;
        }
        #endregion Private Members

        #endregion Methods
    }
    #endregion DicomDataSet
}
