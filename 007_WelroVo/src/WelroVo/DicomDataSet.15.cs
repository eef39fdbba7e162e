using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
#if WPF && !NETCORE
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System.Windows.Forms;
#endif
using WelroVo.Enums;
using System.Threading;
#if WPF
using System.Windows.Media.Media3D;
#endif
namespace WelroVo
{
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IEnumerable, IDisposable
    {
        internal event FrameLoader OnUpdate
        {
            add
            {
                FrameLoader eventHandler;
                FrameLoader x = loader;
                do
                {
                    eventHandler = x;
                    FrameLoader value2 = (FrameLoader)Delegate.Combine(eventHandler, value);
                    x = Interlocked.CompareExchange(ref loader, value2, eventHandler);
                }
                while ((object)x != eventHandler);
            }
            remove
            {
                FrameLoader eventHandler;
                FrameLoader x = loader;
                do
                {
                    eventHandler = x;
                    FrameLoader value2 = (FrameLoader)Delegate.Remove(eventHandler, value);
                    x = Interlocked.CompareExchange(ref loader, value2, eventHandler);
                }
                while ((object)x != eventHandler);
            }
        }
        public DicomDataSetCollection AddToDirectory(DicomDataSet Image, string Path, string TransferSyntax)
        {
            string characterSet = "";
            if (Image.GetAttributeByKeyword(Keyword.SpecificCharacterSet).ExistsWithValue)
                characterSet = (string)Image.GetAttributeByKeyword(Keyword.SpecificCharacterSet).String;
            DicomDataSetCollection directory = new DicomDataSetCollection();
            bool isNew;
            if (!this.GetAttributeByKeyword(Keyword.FileSetConsistencyFlag).ExistsWithValue)
                this.SetUShort(Keyword.FileSetConsistencyFlag, (ushort)0); // not specified
            if (!this.GetAttributeByKeyword(Keyword.FileSetID).ExistsWithValue)
                this.SetString(Keyword.FileSetID, "FS" + DateTime.Now.ToString("yyyyMMdd" + "HHmmss"));
            if (!this.GetAttributeByKeyword(Keyword.SOPInstanceUID).ExistsWithValue)
                this.SetString(Keyword.SOPInstanceUID, DicomGlobal.NewUID()); // Gen a new UID for this directory
            DicomDataSet Patient = FindOrAddChild(Image.GetAttributeByKeyword(Keyword.PatientID).String, Keyword.PatientID, out isNew);
            if (isNew)
            {
                if (characterSet != "")
                    Patient.SetString(Keyword.SpecificCharacterSet, characterSet);
                Patient.SetString(Keyword.PatientName, Image.GetAttributeByKeyword(Keyword.PatientName).String);
                Patient.SetString(Keyword.PatientID, Image.GetAttributeByKeyword(Keyword.PatientID).String);
                Patient.SetString(Keyword.PatientBirthDate, Image.GetAttributeByKeyword(Keyword.PatientBirthDate).String);
                Patient.SetUShort(Keyword.RecordInUseFlag, (ushort)0xffff); // In use
                Patient.SetString(Keyword.DirectoryRecordType, "PATIENT"); // Patient
            }
            directory.Add(Patient);
            DicomDataSet Study = Patient.FindOrAddChild(Image.GetAttributeByKeyword(Keyword.StudyInstanceUID).String, Keyword.StudyInstanceUID, out isNew);
            if (isNew)
            {
                if (characterSet != "")
                    Study.SetString(Keyword.SpecificCharacterSet, characterSet);
                Study.SetString(Keyword.StudyDate, Image.GetAttributeByKeyword(Keyword.StudyDate).String);
                Study.SetString(Keyword.StudyTime, Image.GetAttributeByKeyword(Keyword.StudyTime).String);
                Study.SetString(Keyword.StudyDescription, Image.GetAttributeByKeyword(Keyword.StudyDescription).String);
                Study.SetString(Keyword.StudyInstanceUID, Image.GetAttributeByKeyword(Keyword.StudyInstanceUID).String);
                Study.SetString(Keyword.StudyID, Image.GetAttributeByKeyword(Keyword.StudyID).String);
                Study.SetUShort(Keyword.RecordInUseFlag, (ushort)0xffff); // In use
                Study.SetString(Keyword.DirectoryRecordType, "STUDY"); // Study
            }
            directory.Add(Study);
            DicomDataSet Series = Study.FindOrAddChild(Image.GetAttributeByKeyword(Keyword.SeriesInstanceUID).String, Keyword.SeriesInstanceUID, out isNew);
            if (isNew)
            {
                if (characterSet != "")
                    Series.SetString(Keyword.SpecificCharacterSet, characterSet);
                Series.SetString(Keyword.Modality, Image.GetAttributeByKeyword(Keyword.Modality).String);
                Series.SetString(Keyword.SeriesInstanceUID, Image.GetAttributeByKeyword(Keyword.SeriesInstanceUID).String);
                Series.SetString(Keyword.SeriesNumber, Image.GetAttributeByKeyword(Keyword.SeriesNumber).String);
                Series.SetUShort(Keyword.RecordInUseFlag, (ushort)0xffff); // In use
                Series.SetString(Keyword.DirectoryRecordType, "SERIES"); // Series
            }
            directory.Add(Series);
            DicomDataSet instance = Series.FindOrAddChild(Image.GetAttributeByKeyword(Keyword.SOPInstanceUID).String, Keyword.ReferencedSOPInstanceUIDInFile, out isNew);
            string DRType;
            if (isNew)
            {
                string SOPClassUID = Image.GetAttributeByKeyword(Keyword.SOPClassUID).String;
                if (characterSet != "")
                    instance.SetString(Keyword.SpecificCharacterSet, characterSet);
                instance.SetString(Keyword.ReferencedSOPInstanceUIDInFile, Image.GetAttributeByKeyword(Keyword.SOPInstanceUID).String);
                instance.SetString(Keyword.ReferencedSOPClassUIDInFile, SOPClassUID);
                instance.SetString(Keyword.ReferencedTransferSyntaxUIDInFile, TransferSyntax);
                instance.SetUShort(Keyword.RecordInUseFlag, (ushort)0xffff); // In use
                if (DicomGlobal.GetRegWord("AllowBadFileNames", 0) == 0)
                    if (!CodeStringPattern.IsMatch(Path))
                    {
                        Series.ChildRecords.Remove(instance);
                        throw new DicomException(542);
                    }
                instance.Add(Keyword.ReferencedFileID, (object)Path);
                if (DicomGlobal.GetRegWord("WriteUIDs", 0) == 1)
                {
                    instance.SetString(Keyword.SOPInstanceUID, Image.GetAttributeByKeyword(Keyword.SOPInstanceUID).String);
                    instance.SetString(Keyword.SOPClassUID, SOPClassUID);
                }
                bool addClassSpecific = false;
                string Modality = Image.GetAttributeByKeyword(Keyword.Modality).String;
                if (Modality.ToUpper() == "PR" || SOPClassUID == (string)DicomUIDs.SOPClasses.GrayscaleSoftcopyPresentationState)
                {
                    instance.SetString(Keyword.ContentLabel, Image.GetAttributeByKeyword(Keyword.ContentLabel).String);
                    instance.SetString(Keyword.ContentDescription, Image.GetAttributeByKeyword(Keyword.ContentDescription).String);
                    instance.SetString(Keyword.PresentationCreationDate, Image.GetAttributeByKeyword(Keyword.PresentationCreationDate).String);
                    instance.SetString(Keyword.PresentationCreationTime, Image.GetAttributeByKeyword(Keyword.PresentationCreationTime).String);
                    instance.SetString(Keyword.ContentCreatorName, Image.GetAttributeByKeyword(Keyword.ContentCreatorName).String);
                    instance.AddSequence(Keyword.ReferencedSeriesSequence, Image.GetAttributeByKeyword(Keyword.ReferencedSeriesSequence).sequence);
                    DRType = "PRESENTATION";
                    addClassSpecific = true;
                }
                else if (Modality.ToUpper() == "RTDOSE" || SOPClassUID == (string)DicomUIDs.SOPClasses.RTDose)
                {
                    instance.SetString(Keyword.DoseSummationType, Image.GetAttributeByKeyword(Keyword.DoseSummationType).String);
                    DRType = "RT DOSE";
                    addClassSpecific = true;
                }
                else if (Modality.ToUpper() == "RTSTRUCT" || SOPClassUID == (string)DicomUIDs.SOPClasses.RTStructureSet)
                {
                    instance.SetString(Keyword.StructureSetLabel, Image.GetAttributeByKeyword(Keyword.StructureSetLabel).String);
                    instance.SetString(Keyword.StructureSetDate, Image.GetAttributeByKeyword(Keyword.StructureSetDate).String);
                    instance.SetString(Keyword.StructureSetTime, Image.GetAttributeByKeyword(Keyword.StructureSetTime).String);
                    DRType = "RT STRUCTURE SET";
                    addClassSpecific = true;
                }
                else if (Modality.ToUpper() == "RTPLAN" || SOPClassUID == (string)DicomUIDs.SOPClasses.RTPlan)
                {
                    instance.SetString(Keyword.RTPlanLabel, Image.GetAttributeByKeyword(Keyword.RTPlanLabel).String);
                    instance.SetString(Keyword.RTPlanDate, Image.GetAttributeByKeyword(Keyword.RTPlanDate).String);
                    instance.SetString(Keyword.RTPlanTime, Image.GetAttributeByKeyword(Keyword.RTPlanTime).String);
                    DRType = "RT PLAN";
                    addClassSpecific = true;
                }
                else if (Modality.ToUpper() == "RTRECORD" || SOPClassUID == (string)DicomUIDs.SOPClasses.RTBeamsTreatmentRecord || SOPClassUID == (string)DicomUIDs.SOPClasses.RTBrachyTreatmentRecord || SOPClassUID == (string)DicomUIDs.SOPClasses.RTTreatmentSummaryRecord)
                {
                    instance.SetString(Keyword.TreatmentDate, Image.GetAttributeByKeyword(Keyword.TreatmentDate).String);
                    instance.SetString(Keyword.TreatmentTime, Image.GetAttributeByKeyword(Keyword.TreatmentTime).String);
                    DRType = "RT TREAT RECORD";
                    addClassSpecific = true;
                }
                else if (Modality.ToUpper() == "AU" || SOPClassUID == (string)DicomUIDs.SOPClasses.TwelveLeadECGWaveform || SOPClassUID == (string)DicomUIDs.SOPClasses.GeneralECGWaveform ||
                SOPClassUID == (string)DicomUIDs.SOPClasses.AmbulatoryECGWaveform || SOPClassUID == (string)DicomUIDs.SOPClasses.HemodynamicWaveform ||
                SOPClassUID == (string)DicomUIDs.SOPClasses.CardiacElectrophysiologyWaveform || SOPClassUID == (string)DicomUIDs.SOPClasses.BasicVoiceAudioWaveform)
                {
                    instance.SetString(Keyword.ContentDate, Image.GetAttributeByKeyword(Keyword.ContentDate).String);
                    instance.SetString(Keyword.ContentTime, Image.GetAttributeByKeyword(Keyword.ContentTime).String);
                    DRType = "WAVEFORM";
                    addClassSpecific = true;
                }
                else if (Modality.ToUpper() == "SR" || SOPClassUID == (string)DicomUIDs.SOPClasses.BasicTextSR || SOPClassUID == (string)DicomUIDs.SOPClasses.ComprehensiveSR ||
                SOPClassUID == (string)DicomUIDs.SOPClasses.EnhancedSR)
                {
                    instance.SetString(Keyword.CompletionFlag, Image.GetAttributeByKeyword(Keyword.CompletionFlag).String);
                    instance.SetString(Keyword.VerificationFlag, Image.GetAttributeByKeyword(Keyword.VerificationFlag).String);
                    instance.SetString(Keyword.ContentDate, Image.GetAttributeByKeyword(Keyword.ContentDate).String);
                    instance.SetString(Keyword.ContentTime, Image.GetAttributeByKeyword(Keyword.ContentTime).String);
                    instance.SetString(Keyword.VerificationDateTime, Image.GetAttributeByKeyword(Keyword.VerificationDateTime).String);
                    instance.AddSequence(Keyword.ConceptNameCodeSequence, Image.GetAttributeByKeyword(Keyword.ConceptNameCodeSequence).sequence);
                    AddContentSequence(Image, instance);
                    DRType = "SR DOCUMENT";
                    addClassSpecific = true;
                }
                else if (Modality.ToUpper() == "KO" || SOPClassUID == (string)DicomUIDs.SOPClasses.KeyObjectSelectionDocument)
                {
                    instance.SetString(Keyword.ContentDate, Image.GetAttributeByKeyword(Keyword.ContentDate).String);
                    instance.SetString(Keyword.ContentTime, Image.GetAttributeByKeyword(Keyword.ContentTime).String);
                    instance.AddSequence(Keyword.ConceptNameCodeSequence, Image.GetAttributeByKeyword(Keyword.ConceptNameCodeSequence).sequence);
                    AddContentSequence(Image, instance);
                    DRType = "KEY OBJECT DOC";
                    addClassSpecific = true;
                }
                else if (Modality.ToUpper() == "MS" || SOPClassUID == (string)DicomUIDs.SOPClasses.MRSpectroscopy)
                {
                    instance.SetString(Keyword.ImageType, Image.GetAttributeByKeyword(Keyword.ImageType).String);
                    instance.SetString(Keyword.ContentDate, Image.GetAttributeByKeyword(Keyword.ContentDate).String);
                    instance.SetString(Keyword.ContentTime, Image.GetAttributeByKeyword(Keyword.ContentTime).String);
                    instance.AddSequence(Keyword.ReferencedImageEvidenceSequence, Image.GetAttributeByKeyword(Keyword.ReferencedImageEvidenceSequence).sequence);
                    instance.SetString(Keyword.NumberOfFrames, Image.GetAttributeByKeyword(Keyword.NumberOfFrames).String);
                    instance.SetString(Keyword.Rows, Image.GetAttributeByKeyword(Keyword.Rows).String);
                    instance.SetString(Keyword.Columns, Image.GetAttributeByKeyword(Keyword.Columns).String);
                    instance.SetString(Keyword.DataPointRows, Image.GetAttributeByKeyword(Keyword.DataPointRows).String);
                    instance.SetString(Keyword.DataPointColumns, Image.GetAttributeByKeyword(Keyword.DataPointColumns).String);
                    DRType = "SPECTROSCOPY";
                    addClassSpecific = true;
                }
                else
                {
                    DRType = "IMAGE";
                    addClassSpecific = true;
                }

                if (addClassSpecific)
                    instance.SetString(Keyword.InstanceNumber, Image.GetAttributeByKeyword(Keyword.InstanceNumber).String);
                instance.SetString(Keyword.DirectoryRecordType, DRType); // DIRECTORY RECORD TYPE
            }
            directory.Add(instance);
            return directory;
        }

        private static void AddContentSequence(DicomDataSet Image, DicomDataSet Item)
        {
            if (!Image.GetAttributeByKeyword(Keyword.ContentSequence).ExistsWithValue)
                return;
            var contents = from c in Image.GetAttributeByKeyword(Keyword.ContentSequence).sequence
                           where c.GetAttributeByKeyword(Keyword.ConceptNameCodeSequence).SequenceItem[0].GetAttributeByKeyword(Keyword.CodeMeaning).String != ""
                           select c;
            if (contents.Any())
                Item.AddSequence(Keyword.ContentSequence, new DicomDataSetCollection() { contents });
        }
        private DicomDataSet FindOrAddChild(string uid, Keyword searchKeyword, out bool isNew)
        {
            if (ChildRecords == null)
                ChildRecords = new DicomDataSetCollection();

            foreach (DicomDataSet ds in ChildRecords)
                if (ds.GetAttributeByKeyword(searchKeyword).String == uid)
                {
                    isNew = false;
                    return ds;
                }
            isNew = true;
            DicomDataSet newDataSet = new DicomDataSet();
            ChildRecords.Add(newDataSet);
            newDataSet.ValidationTypes = ValidationTypes;
            return newDataSet;
        }
        internal void SetFrameTiming(float FrameRate)
        {
            //Set Frame Increment/Time attributes
            Add(Keyword.FrameIncrementPointer, BitConverter.GetBytes(0x10630018));
            Add(Keyword.FrameTime, 1000 / FrameRate);
        }
        internal void RefreshPixels()
        {
            this.Pixels.ApplyChange(this);
        }
        internal void RaiseUpdated()
        {
            loader?.Invoke();
        }

        public void DecompressAll()
        {
            if (Pixels != null)
                Pixels.DecompressAll(this);
        }
        public void Validate()
        {
            var state = new ValidationCollector(true, ValidationTypes);
            this.ValidateAttributes(state, new Stack<ItemLocation>());
        }

        [Obsolete("Use ValidateAll overload with ValidateOptions parameter for refined results")]
        public List<DicomValidationException> ValidateAll()
        {
            var state = new ValidationCollector(false, ValidationTypes);
            this.ValidateAttributes(state, new Stack<ItemLocation>());
            return state.Errors;
        }
    }
}
