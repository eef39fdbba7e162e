/*
 * Rewrites a dataset's geometry-dependent attributes after an image transform, and builds DICOMDIR
 * directory records. ApplyShutter walks the keyword entries in sequenceItems and maps their value
 * pairs through the matrix or its inverse. It then updates the circular and rectangular shutters
 * and resets the image plane from three mapped points. The AddToDirectory overloads run on the
 * DICOMDIR dataset. The dataset overload finds or creates the patient, study, series and instance
 * records and returns them in that order, and the image overloads then add an icon sequence to one
 * of those records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Media.Media3D;

using WelroVo.Enums;

namespace WelroVo {

    /// <summary>
    /// Represents the whole or a part of one DICOM information object (e.g. a single image, or a specific document, structured report or multiframe image)
    /// </summary>
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IEnumerable, IDisposable {

        /// <summary>
        /// Changes this dataset in place so its coordinates match the image after matrix is
        /// applied. Positions and shutter edges go through matrix itself, while spacing entries and
        /// the image-plane points use its inverse. Attributes that are missing or empty are left as
        /// they are.
        /// </summary>
        internal void ApplyShutter(Matrix matrix, DicomImage image) {
            // Invert works in place on the object that CloneMatrix returns, and matrix is still
            // used further down for positions and shutters.
            Matrix inverse = MatrixExtensions.CloneMatrix(matrix, true);
            inverse.Invert();
            // Each entry names a keyword to rewrite, and its ReadMode decides how that keyword's
            // value pairs are mapped and stored.
            KeywordEntry[] entries = this.sequenceItems;

            for (int index = 0; index < entries.Length; index++) {
                KeywordEntry entry = entries[index];
                DicomAttribute attribute = this.GetAttribute(entry.Keyword);
                bool exists = attribute.ExistsWithValue;

                // Position values round to whole numbers and other modes keep four decimals.
                // Aspect-ratio values ignore this, because they are rounded to integers separately
                // below.
                int decimals = (entry.Mode == ReadMode.Position) ? 0 : 4;

                if (!exists) {
                    continue;
                }

                // Spacing entries are mapped with the inverse matrix, and every other mode with
                // matrix itself.
                Matrix transform = (entry.Mode == ReadMode.Spacing) ? inverse : matrix;
                // Both output arrays have VM slots. The loop fills them two at a time, reading the
                // values at i + 1 and i + 2 into slots i and i + 1.
                int[] ints = ArrayFactory.IntArray(attribute.VM);
                float[] floats = ArrayFactory.FloatArray(attribute.VM);
                for (int i = 0; i < attribute.VM - 1; i += 2) {
                    float first = ArrayFactory.ToFloat(attribute.GetValueAt(i + 1));
                    float second = ArrayFactory.ToFloat(attribute.GetValueAt(i + 2));
                    // The first value of a pair becomes the height and the second the width. The
                    // writes below put the height back first, so the stored order of the pair is
                    // kept.
                    SizeF size = new SizeF(second, first);

                    // Non-position pairs are treated as sizes through GetAbsoluteSize. Position
                    // pairs are transformed as a point with width as x and height as y, and the
                    // SizeF(PointF) constructor turns the result back into width = X and height =
                    // Y.
                    if (entry.Mode != ReadMode.Position) {
                        size = MatrixExtensions.GetAbsoluteSize(transform, size);
                    } else {
                        size = new SizeF(MatrixExtensions.TransformPoint(transform, new PointF(size.Width, size.Height)));
                    }

                    // Only AspectRatio entries go on to the integer path below; all other modes
                    // store rounded floats and move to the next pair.
                    if (entry.Mode != ReadMode.AspectRatio) {
                        floats[i] = ArrayFactory.RoundTo(size.Height, decimals);
                        floats[i + 1] = ArrayFactory.RoundTo(size.Width, decimals);
                        continue;
                    }

                    // Unequal sides are scaled so that a width under 1000 becomes 1000, keeping
                    // the ratio. For example, a transformed size 3 wide by 4 high scales by 333.33
                    // to 1000 by 1333.33 and is stored as 1333 then 1000. Equal sides always
                    // become 1 by 1.
                    if (size.Width != size.Height) {
                        if (size.Width < 1000.0F) {
                            float scale = 1000.0F / size.Width;
                            size = new SizeF(size.Width * scale, size.Height * scale);
                        }
                    } else {
                        size = new SizeF(1.0F, 1.0F);
                    }

                    // Adding 0.5 and truncating rounds these positive values to the nearest
                    // integer.
                    ints[i] = (int) (size.Height + 0.5);
                    ints[i + 1] = (int) (size.Width + 0.5);
                }

                // Aspect ratios are written back as integers and the other modes as floats,
                // through Add under the same keyword.
                if (entry.Mode == ReadMode.AspectRatio) {
                    Add(entry.Keyword, ints);
                } else {
                    Add(entry.Keyword, floats);
                }
            }

            // The radius is paired with a height of radius / aspect before GetAbsoluteSize, so the
            // image's aspect ratio enters the mapping. Only the transformed width is stored,
            // rounded. With a radius of 100 and an aspect of 2, the size passed in is 100 by 50.
            DicomAttribute radius = this.GetAttribute(Keyword.RadiusOfCircularShutter);
            if (radius.ExistsWithValue) {
                float aspect = image.GetAspectRatio(true, false, 1);
                SizeF radiusSize = new SizeF(radius.GetValueAsInt(1), radius.GetValueAsInt(1) / aspect);
                radiusSize = MatrixExtensions.GetAbsoluteSize(matrix, radiusSize);
                Add(Keyword.RadiusOfCircularShutter, (int) Math.Round(radiusSize.Width));
            }

            DicomAttribute left = this.GetAttribute(Keyword.ShutterLeftVerticalEdge);
            DicomAttribute right = this.GetAttribute(Keyword.ShutterRightVerticalEdge);
            DicomAttribute upper = this.GetAttribute(Keyword.ShutterUpperHorizontalEdge);
            DicomAttribute lower = this.GetAttribute(Keyword.ShutterLowerHorizontalEdge);

            // The rectangular shutter is updated only when all four edges carry values. The
            // rectangle is built with the upper edge as top and the lower edge as bottom, then
            // each edge is written back from the transformed rectangle.
            if (left.ExistsWithValue && right.ExistsWithValue && upper.ExistsWithValue && lower.ExistsWithValue) {
                Rectangle edges = Rectangle.FromLTRB(left.GetValueAsInt(1), upper.GetValueAsInt(1), right.GetValueAsInt(1), lower.GetValueAsInt(1));
                edges = MatrixExtensions.TransformRectangle(matrix, edges, true);
                Add(Keyword.ShutterLeftVerticalEdge, edges.Left);
                Add(Keyword.ShutterRightVerticalEdge, edges.Right);
                Add(Keyword.ShutterUpperHorizontalEdge, edges.Top);
                Add(Keyword.ShutterLowerHorizontalEdge, edges.Bottom);
            }

            // Three destination points are mapped back through inverse to source pixels and then
            // to patient coordinates by ImageToWorld: the origin and one pixel along each axis.
            // They are then handed to SetImagePlane.
            Point3D? origin = image.ImageToWorld(MatrixExtensions.TransformPoint(inverse, new PointF(0f, 0f)), null);
            Point3D? rowPoint = image.ImageToWorld(MatrixExtensions.TransformPoint(inverse, new PointF(1f, 0f)), null);
            Point3D? columnPoint = image.ImageToWorld(MatrixExtensions.TransformPoint(inverse, new PointF(0f, 1f)), null);

            // When the image gives no world position for the origin, the position and orientation
            // attributes are removed rather than kept describing the untransformed plane.
            if (origin.HasValue) {
                this.SetImagePlane(origin.Value, rowPoint.Value, columnPoint.Value);
                return;
            }

            Remove(Keyword.ImagePositionPatient);
            Remove(Keyword.ImageOrientationPatient);
        }

        /// <summary>
        /// Adds a DICOMDIR directory record from the DICOM dataset of a single image or a single non-image DICOM object (e.g Structured Report).
        /// </summary>
        /// <param name="Image">An existing DICOM image</param>
        /// <param name="Path">Destination file name and path including the DICOMDIR folder</param>
        /// <param name="TransferSyntax">The transfer syntax used to store the destination file</param>
        /// <param name="IconSize">Size in pixels of icon image, which will be included in the directory record</param>
        /// <returns>The DICOMDIR patient directory dataset</returns>
        public DicomDataSetCollection AddToDirectory(DicomImage Image, string Path, string TransferSyntax, short IconSize) {
            // Delegates with QueryLevel.IMAGE, so any icon goes on the record at that level's
            // position in the returned collection.
            return this.AddToDirectory(Image, Path, TransferSyntax, IconSize, QueryLevel.IMAGE);
        }

        /// <summary>
        /// Adds a DICOMDIR directory record from the DICOM dataset of a single image or a single non-image DICOM object (e.g Structured Report).
        /// </summary>
        /// <param name="Image">An existing DICOM image</param>
        /// <param name="Path">Destination file name and path including the DICOMDIR folder</param>
        /// <param name="TransferSyntax">The transfer syntax used to store the destination file</param>
        /// <param name="IconSize">Size in pixels of square icon image, which will be included in the directory record</param>
        /// <param name="Level">The query level of the added record</param>
        /// <returns>The DICOMDIR patient directory dataset</returns>
        public DicomDataSetCollection AddToDirectory(DicomImage Image, string Path, string TransferSyntax, short IconSize, QueryLevel Level) {
            // The directory records are created before any icon work, so the early return below
            // still leaves them in place.
            DicomDataSetCollection records = this.AddToDirectory(Image.DataSet, Path, TransferSyntax);

            // No icon is made when IconSize is zero or negative, or when the dataset has no pixel
            // data.
            if (IconSize <= 0 || Image.DataSet.Pixels == null) {
                return records;
            }

            // Zoom is taken from the matrix that fits the image into an IconSize by IconSize
            // square, and PrinterImage uses it to render the icon.
            float zoom = DicomGlobal.Zoom(Image.Matrix(new SizeF(IconSize, IconSize)));
            int samples = 1;

            // A three-sample colour icon needs both an AllowColourIcons setting above zero and
            // SupportsColourIcons on this dataset. Otherwise the icon has one sample.
            if (DicomGlobal.GetRegWord("AllowColourIcons", 0) > 0 && this.SupportsColourIcons()) {
                samples = 3;
            }

            DicomImage icon = Image.PrinterImage(8, samples, false, zoom, default(Rectangle), true);
            DicomDataSetCollection iconSequence = new DicomDataSetCollection();
            ((System.Collections.ObjectModel.Collection<DicomDataSet>)iconSequence).Add(icon.DataSet);
            // Level is used as a one-based index into records. Its numeric value must therefore
            // match the order patient, study, series, instance built by the dataset overload.
            records[(int)Level - 1].Add(Keyword.IconImageSequence, iconSequence);

            return records;
        }

        /// <summary>
        /// Adds a DICOMDIR directory record from the DICOM dataset of a single DICOM information object.
        /// </summary>
        /// <param name="Image">An existing DICOM dataset</param>
        /// <param name="Path">Destination file name and path including the DICOMDIR folder</param>
        /// <param name="TransferSyntax">The transfer syntax used to store the destination file</param>
        public DicomDataSetCollection AddToDirectory(DicomDataSet Image, string Path, string TransferSyntax) {
            // An empty value means the source has no SpecificCharacterSet. Each newly created
            // record copies the value only when it is non-empty.
            string characterSet = "";

            if (Image.GetAttribute(Keyword.SpecificCharacterSet).ExistsWithValue) {
                characterSet = Image.GetAttribute(Keyword.SpecificCharacterSet).String;
            }

            DicomDataSetCollection records = new DicomDataSetCollection();
            // File-set attributes are filled only when missing, so repeated calls on the same
            // DICOMDIR keep the first values.
            if (!this.GetAttribute(Keyword.FileSetConsistencyFlag).ExistsWithValue) {
                this.AddUShort(Keyword.FileSetConsistencyFlag, 0);
            }

            if (!this.GetAttribute(Keyword.FileSetID).ExistsWithValue) {
                // The generated ID is FS followed by fourteen digits of local time, from year down
                // to second.
                this.AddString(Keyword.FileSetID, "FS" + DateTime.Now.ToString("yyyyMMddHHmmss"));
            }

            if (!this.GetAttribute(Keyword.SOPInstanceUID).ExistsWithValue) {
                this.AddString(Keyword.SOPInstanceUID, DicomGlobal.NewUID());
            }

            // Each level is looked up by its key under its parent through FindOrAddItem, and only
            // a record reported as added is filled in. Adding a second image of an existing series
            // therefore creates just one new instance record and leaves the patient, study and
            // series records unchanged.
            bool added;
            string patientId = Image.GetAttribute(Keyword.PatientID).String;
            DicomDataSet patient = this.FindOrAddItem(patientId, Keyword.PatientID, out added);
            if (added) {
                if (characterSet != "") {
                    patient.AddString(Keyword.SpecificCharacterSet, characterSet);
                }

                patient.AddString(Keyword.PatientName, Image.GetAttribute(Keyword.PatientName).String);
                patient.AddString(Keyword.PatientID, Image.GetAttribute(Keyword.PatientID).String);
                patient.AddString(Keyword.PatientBirthDate, Image.GetAttribute(Keyword.PatientBirthDate).String);
                patient.AddUShort(Keyword.RecordInUseFlag, 65535);
                patient.AddString(Keyword.DirectoryRecordType, "PATIENT");
            }

            ((System.Collections.ObjectModel.Collection<DicomDataSet>)records).Add(patient);
            // The study is searched among the patient record's items, so the same StudyInstanceUID
            // under a different PatientID produces a separate study record.
            string studyUid = Image.GetAttribute(Keyword.StudyInstanceUID).String;
            DicomDataSet study = patient.FindOrAddItem(studyUid, Keyword.StudyInstanceUID, out added);
            if (added) {
                if (characterSet != "") {
                    study.AddString(Keyword.SpecificCharacterSet, characterSet);
                }

                study.AddString(Keyword.StudyDate, Image.GetAttribute(Keyword.StudyDate).String);
                study.AddString(Keyword.StudyTime, Image.GetAttribute(Keyword.StudyTime).String);
                study.AddString(Keyword.StudyDescription, Image.GetAttribute(Keyword.StudyDescription).String);
                study.AddString(Keyword.StudyInstanceUID, Image.GetAttribute(Keyword.StudyInstanceUID).String);
                study.AddString(Keyword.StudyID, Image.GetAttribute(Keyword.StudyID).String);
                study.AddUShort(Keyword.RecordInUseFlag, 65535);
                study.AddString(Keyword.DirectoryRecordType, "STUDY");
            }

            ((System.Collections.ObjectModel.Collection<DicomDataSet>)records).Add(study);
            string seriesUid = Image.GetAttribute(Keyword.SeriesInstanceUID).String;
            DicomDataSet series = study.FindOrAddItem(seriesUid, Keyword.SeriesInstanceUID, out added);
            if (added) {
                if (characterSet != "") {
                    series.AddString(Keyword.SpecificCharacterSet, characterSet);
                }

                series.AddString(Keyword.Modality, Image.GetAttribute(Keyword.Modality).String);
                series.AddString(Keyword.SeriesInstanceUID, Image.GetAttribute(Keyword.SeriesInstanceUID).String);
                series.AddString(Keyword.SeriesNumber, Image.GetAttribute(Keyword.SeriesNumber).String);
                series.AddUShort(Keyword.RecordInUseFlag, 65535);
                series.AddString(Keyword.DirectoryRecordType, "SERIES");
            }

            ((System.Collections.ObjectModel.Collection<DicomDataSet>)records).Add(series);
            string instanceUid = Image.GetAttribute(Keyword.SOPInstanceUID).String;
            // The instance record is keyed by ReferencedSOPInstanceUIDInFile, matched against the
            // source SOPInstanceUID. If that record already exists, nothing in the block runs: the
            // path check, file ID and record type are all skipped, and the existing record is
            // returned.
            DicomDataSet instance = series.FindOrAddItem(instanceUid, Keyword.ReferencedSOPInstanceUIDInFile, out added);
            if (added) {
                string sopClass = Image.GetAttribute(Keyword.SOPClassUID).String;
                if (characterSet != "") {
                    instance.AddString(Keyword.SpecificCharacterSet, characterSet);
                }

                instance.AddString(Keyword.ReferencedSOPInstanceUIDInFile, Image.GetAttribute(Keyword.SOPInstanceUID).String);
                instance.AddString(Keyword.ReferencedSOPClassUIDInFile, sopClass);
                instance.AddString(Keyword.ReferencedTransferSyntaxUIDInFile, TransferSyntax);
                instance.AddUShort(Keyword.RecordInUseFlag, 65535);
                // The path is checked against the valid file-name pattern unless AllowBadFileNames
                // is non-zero. A failing path takes the new record off the series again and
                // raises error 542.
                if (DicomGlobal.GetRegWord("AllowBadFileNames", 0) == 0 && !ValidFileNamePattern.IsMatch(Path)) {
                    series.Children.Remove(instance);
                    throw new DicomException(542);
                }

                instance.Add(Keyword.ReferencedFileID, Path);
                // SOPInstanceUID and SOPClassUID are copied into the record only when WriteUIDs is
                // exactly 1.
                if (DicomGlobal.GetRegWord("WriteUIDs", 0) == 1) {
                    instance.AddString(Keyword.SOPInstanceUID, Image.GetAttribute(Keyword.SOPInstanceUID).String);
                    instance.AddString(Keyword.SOPClassUID, sopClass);
                }

                string recordType;
                bool hasInstanceNumber = false;
                string modality = Image.GetAttribute(Keyword.Modality).String;
                // The first matching branch picks the record type, testing either the upper-cased
                // modality or the SOP class UID. Branch order decides the result when a modality
                // and a SOP class point to different branches, and anything unmatched becomes an
                // IMAGE record.
                if (modality.ToUpper() == "PR" || sopClass == DicomUIDs.SOPClasses.GrayscaleSoftcopyPresentationState) {
                    instance.AddString(Keyword.ContentLabel, Image.GetAttribute(Keyword.ContentLabel).String);
                    instance.AddString(Keyword.ContentDescription, Image.GetAttribute(Keyword.ContentDescription).String);
                    instance.AddString(Keyword.PresentationCreationDate, Image.GetAttribute(Keyword.PresentationCreationDate).String);
                    instance.AddString(Keyword.PresentationCreationTime, Image.GetAttribute(Keyword.PresentationCreationTime).String);
                    instance.AddString(Keyword.ContentCreatorName, Image.GetAttribute(Keyword.ContentCreatorName).String);
                    // The referenced-series sequence is passed on as the source attribute's
                    // sequence object.
                    instance.AddSequence(Keyword.ReferencedSeriesSequence, Image.GetAttribute(Keyword.ReferencedSeriesSequence).sequence);
                    recordType = "PRESENTATION";
                    hasInstanceNumber = true;
                } else if (modality.ToUpper() == "RTDOSE" || sopClass == DicomUIDs.SOPClasses.RTDose) {
                    instance.AddString(Keyword.DoseSummationType, Image.GetAttribute(Keyword.DoseSummationType).String);
                    recordType = "RT DOSE";
                    hasInstanceNumber = true;
                } else if (modality.ToUpper() == "RTSTRUCT" || sopClass == DicomUIDs.SOPClasses.RTStructureSet) {
                    instance.AddString(Keyword.StructureSetLabel, Image.GetAttribute(Keyword.StructureSetLabel).String);
                    instance.AddString(Keyword.StructureSetDate, Image.GetAttribute(Keyword.StructureSetDate).String);
                    instance.AddString(Keyword.StructureSetTime, Image.GetAttribute(Keyword.StructureSetTime).String);
                    recordType = "RT STRUCTURE SET";
                    hasInstanceNumber = true;
                } else if (modality.ToUpper() == "RTPLAN" || sopClass == DicomUIDs.SOPClasses.RTPlan) {
                    instance.AddString(Keyword.RTPlanLabel, Image.GetAttribute(Keyword.RTPlanLabel).String);
                    instance.AddString(Keyword.RTPlanDate, Image.GetAttribute(Keyword.RTPlanDate).String);
                    instance.AddString(Keyword.RTPlanTime, Image.GetAttribute(Keyword.RTPlanTime).String);
                    recordType = "RT PLAN";
                    hasInstanceNumber = true;
                } else if (modality.ToUpper() == "RTRECORD" ||
                           sopClass == DicomUIDs.SOPClasses.RTBeamsTreatmentRecord ||
                           sopClass == DicomUIDs.SOPClasses.RTBrachyTreatmentRecord ||
                           sopClass == DicomUIDs.SOPClasses.RTTreatmentSummaryRecord) {
                    instance.AddString(Keyword.TreatmentDate, Image.GetAttribute(Keyword.TreatmentDate).String);
                    instance.AddString(Keyword.TreatmentTime, Image.GetAttribute(Keyword.TreatmentTime).String);
                    recordType = "RT TREAT RECORD";
                    hasInstanceNumber = true;
                } else if (modality.ToUpper() == "AU" ||
                           sopClass == DicomUIDs.SOPClasses.TwelveLeadECGWaveform ||
                           sopClass == DicomUIDs.SOPClasses.GeneralECGWaveform ||
                           sopClass == DicomUIDs.SOPClasses.AmbulatoryECGWaveform ||
                           sopClass == DicomUIDs.SOPClasses.HemodynamicWaveform ||
                           sopClass == DicomUIDs.SOPClasses.CardiacElectrophysiologyWaveform ||
                           sopClass == DicomUIDs.SOPClasses.BasicVoiceAudioWaveform) {
                    instance.AddString(Keyword.ContentDate, Image.GetAttribute(Keyword.ContentDate).String);
                    instance.AddString(Keyword.ContentTime, Image.GetAttribute(Keyword.ContentTime).String);
                    recordType = "WAVEFORM";
                    hasInstanceNumber = true;
                } else if (modality.ToUpper() == "SR" ||
                           sopClass == DicomUIDs.SOPClasses.BasicTextSR ||
                           sopClass == DicomUIDs.SOPClasses.ComprehensiveSR ||
                           sopClass == DicomUIDs.SOPClasses.EnhancedSR) {
                    instance.AddString(Keyword.CompletionFlag, Image.GetAttribute(Keyword.CompletionFlag).String);
                    instance.AddString(Keyword.VerificationFlag, Image.GetAttribute(Keyword.VerificationFlag).String);
                    instance.AddString(Keyword.ContentDate, Image.GetAttribute(Keyword.ContentDate).String);
                    instance.AddString(Keyword.ContentTime, Image.GetAttribute(Keyword.ContentTime).String);
                    instance.AddString(Keyword.VerificationDateTime, Image.GetAttribute(Keyword.VerificationDateTime).String);
                    instance.AddSequence(Keyword.ConceptNameCodeSequence, Image.GetAttribute(Keyword.ConceptNameCodeSequence).sequence);
                    // CopyMatchingSequences is called only for SR documents and key object
                    // documents.
                    this.CopyMatchingSequences(Image, instance);
                    recordType = "SR DOCUMENT";
                    hasInstanceNumber = true;
                } else if (modality.ToUpper() == "KO" || sopClass == DicomUIDs.SOPClasses.KeyObjectSelectionDocument) {
                    instance.AddString(Keyword.ContentDate, Image.GetAttribute(Keyword.ContentDate).String);
                    instance.AddString(Keyword.ContentTime, Image.GetAttribute(Keyword.ContentTime).String);
                    instance.AddSequence(Keyword.ConceptNameCodeSequence, Image.GetAttribute(Keyword.ConceptNameCodeSequence).sequence);
                    this.CopyMatchingSequences(Image, instance);
                    recordType = "KEY OBJECT DOC";
                    hasInstanceNumber = true;
                } else if (modality.ToUpper() == "MS" || sopClass == DicomUIDs.SOPClasses.MRSpectroscopy) {
                    instance.AddString(Keyword.ImageType, Image.GetAttribute(Keyword.ImageType).String);
                    instance.AddString(Keyword.ContentDate, Image.GetAttribute(Keyword.ContentDate).String);
                    instance.AddString(Keyword.ContentTime, Image.GetAttribute(Keyword.ContentTime).String);
                    instance.AddSequence(Keyword.ReferencedImageEvidenceSequence, Image.GetAttribute(Keyword.ReferencedImageEvidenceSequence).sequence);
                    instance.AddString(Keyword.NumberOfFrames, Image.GetAttribute(Keyword.NumberOfFrames).String);
                    instance.AddString(Keyword.Rows, Image.GetAttribute(Keyword.Rows).String);
                    instance.AddString(Keyword.Columns, Image.GetAttribute(Keyword.Columns).String);
                    instance.AddString(Keyword.DataPointRows, Image.GetAttribute(Keyword.DataPointRows).String);
                    instance.AddString(Keyword.DataPointColumns, Image.GetAttribute(Keyword.DataPointColumns).String);
                    recordType = "SPECTROSCOPY";
                    hasInstanceNumber = true;
                } else {
                    recordType = "IMAGE";
                    hasInstanceNumber = true;
                }

                // Every branch sets hasInstanceNumber to true, so InstanceNumber is added to every
                // new instance record.
                if (hasInstanceNumber) {
                    instance.AddString(Keyword.InstanceNumber, Image.GetAttribute(Keyword.InstanceNumber).String);
                }

                // DirectoryRecordType is written after the type-specific attributes, using the
                // value chosen by the branch above.
                instance.AddString(Keyword.DirectoryRecordType, recordType);
            }

            ((System.Collections.ObjectModel.Collection<DicomDataSet>)records).Add(instance);
            // When the method returns, the collection holds four datasets, patient, study, series
            // and instance, whether each was found or newly created.
            return records;
        }
    }
}
