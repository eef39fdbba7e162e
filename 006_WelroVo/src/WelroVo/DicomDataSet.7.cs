/*
 * Rewrites a DICOM data set so it stays consistent with an image transformed by a 2D matrix, and
 * builds DICOMDIR records for an image. ApplyShutters maps paired values of the attributes listed
 * in elements, the shutter radius and edges, and the image plane through the matrix or its
 * inverse, then writes the results back under the same keywords. The AddToDirectory overloads
 * chain together. The image overloads call the data-set overload to find or create patient, study,
 * series and instance records, and may then attach an icon at the chosen level. Records are
 * located with FindItemByValue, so an image already in the directory reuses its existing records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Media.Media3D;
using WelroVo.Enums;

namespace WelroVo
{


	/// <summary>
	/// Represents a DICOM data set.  Contains zero or more <see cref="DicomAttribute"/> objects.
	/// A DICOM data set consists of ordered name/value pairs. Attribute collections are thus always serialized as ordered lists. 
	/// </summary>

	public partial class DicomDataSet : IEnumerable<DicomAttribute>
	{
		#region Methods to set up transformations

		

		//===========================================================================================

		internal void ApplyShutters(Matrix matrix, DicomImage image)
		{
			// Inverse of the transform. Standard slots use it, and the image-plane update uses it
			// to map positions in the transformed image back to source pixels.
			Matrix inverse = MatrixExtensions.CloneMatrix(matrix, true);
			inverse.Invert();

			// Identify attributes that might need to be changed if we flip or transpose images

			foreach (ElementSlot slot in elements)
			{
				DicomAttribute attribute = GetAttributeByKeyword(slot.Keyword);
				// Bulk values are rounded to whole numbers and other float results to four
				// decimals. The Delayed path does not use this value.
				int decimals = (slot.Access == AccessMode.Bulk) ? 0 : 4;
				// The attribute is fetched before this check, so slots whose attribute is absent
				// or empty are skipped without being rewritten.
				if (!attribute.ExistsWithValue)
					continue;

				// Standard slots go through the inverse, while Bulk and Delayed slots use the
				// forward matrix.
				Matrix transform = (slot.Access == AccessMode.Standard) ? inverse : matrix;
				// Both arrays are sized to the value multiplicity, but only one is written back,
				// chosen by the slot's access mode.
				int[] intValues = ImageUtilities.NewIntArray(attribute.VM);
				float[] floatValues = ImageUtilities.NewFloatArray(attribute.VM);

				// Values are processed as pairs. With VM 5, i takes 0 and 2, so the fifth value is
				// never read here.
				for (int i = 0; i < attribute.VM - 1; i += 2)
				{
					// GetValueAt is indexed from 1 while the output arrays are indexed from 0, so
					// pair (i+1, i+2) lands in slots i and i+1.
					float first = ImageUtilities.ParseFloat(attribute.GetValueAt(i + 1));
					float second = ImageUtilities.ParseFloat(attribute.GetValueAt(i + 2));
					// The second value becomes the width and the first the height. Results are
					// stored height first, so the original order of the pair is kept.
					SizeF size = new SizeF(second, first);
					// Bulk pairs are transformed as a point, keeping sign and translation. Other
					// pairs are transformed as an absolute size, so the values stay non-negative.
					if (slot.Access == AccessMode.Bulk)
						size = new SizeF(MatrixExtensions.TransformPoint(transform, (PointF)size));
					else
						size = MatrixExtensions.TransformSizeAbs(transform, size);

					// Delayed pairs are treated as a ratio. Equal sides collapse to 1:1. Otherwise
					// a width under 1000 is scaled up to 1000, keeping the proportion, before both
					// sides are rounded to integers.
					if (slot.Access == AccessMode.Delayed)
					{
						if (size.Width == size.Height)
						{
							size = new SizeF(1, 1);
						}
						else if (size.Width < 1000)
						{
							// Example: 0.5 by 0.7 gives a scale of 2000, so the pair becomes 1000
							// by 1400 and is stored as [1400, 1000].
							float scale = 1000 / size.Width;
							size = new SizeF(size.Width * scale, size.Height * scale);
						}
						// Adding 0.5 and truncating rounds half up for positive sizes.
						intValues[i] = (int)(size.Height + 0.5);
						intValues[i + 1] = (int)(size.Width + 0.5);
					}
					else
					{
						floatValues[i] = ImageUtilities.RoundFloat(size.Height, decimals);
						floatValues[i + 1] = ImageUtilities.RoundFloat(size.Width, decimals);
					}
				}

				// The rewritten pairs are stored under the same keyword they were read from.
				if (slot.Access == AccessMode.Delayed)
					Add(slot.Keyword, intValues);
				else
					Add(slot.Keyword, floatValues);
			}

			DicomAttribute radius = GetAttributeByKeyword(Keyword.RadiusOfCircularShutter);
			if (radius.ExistsWithValue)
			{
				// The radius is split into a horizontal and a vertical extent using the pixel
				// aspect ratio, so a non-square pixel grid is taken into account when the shape is
				// transformed.
				float aspect = image.GetPixelAspectRatio(true, false, 1);
				// Example: radius 100 with aspect 2 gives a 100 by 50 size. Only the transformed
				// width is stored as the new radius.
				SizeF radiusSize = new SizeF(radius.GetIntValueAt(1), radius.GetIntValueAt(1) / aspect);
				radiusSize = MatrixExtensions.TransformSizeAbs(matrix, radiusSize);
				Add(Keyword.RadiusOfCircularShutter, (int) Math.Round(radiusSize.Width));
			}

			DicomAttribute left = GetAttributeByKeyword(Keyword.ShutterLeftVerticalEdge),
				right = GetAttributeByKeyword(Keyword.ShutterRightVerticalEdge),
				top = GetAttributeByKeyword(Keyword.ShutterUpperHorizontalEdge),
				bottom = GetAttributeByKeyword(Keyword.ShutterLowerHorizontalEdge);

			// The rectangular shutter is updated only when all four edges have values. Otherwise
			// the edges are left as they were.
			if (left.ExistsWithValue && right.ExistsWithValue && top.ExistsWithValue && bottom.ExistsWithValue) 
			{
				Rectangle shutter = Rectangle.FromLTRB(left.GetIntValueAt(1), top.GetIntValueAt(1), right.GetIntValueAt(1), bottom.GetIntValueAt(1));
				// The edges are mapped as a rectangle and re-read from its sides, so Left, Right,
				// Top and Bottom are taken from the transformed rectangle rather than from the
				// individually mapped original edges.
				shutter = MatrixExtensions.TransformRectangle(matrix, shutter, true);
				Add(Keyword.ShutterLeftVerticalEdge, shutter.Left);
				Add(Keyword.ShutterRightVerticalEdge, shutter.Right);
				Add(Keyword.ShutterUpperHorizontalEdge, shutter.Top);
				Add(Keyword.ShutterLowerHorizontalEdge, shutter.Bottom);
			}

			// Update the position and orientation

			Point3D? position = image.ImageToWorld(MatrixExtensions.TransformPoint(inverse, new PointF(0, 0)), (DicomViewer)null);
			// The new origin and one-pixel steps along the row and the column are mapped back
			// through the inverse into source pixel space, then into patient space. The three
			// world points then define the new position and both direction vectors.
			Point3D? rowPoint = image.ImageToWorld(MatrixExtensions.TransformPoint(inverse, new PointF(1, 0)), (DicomViewer)null);
			Point3D? columnPoint = image.ImageToWorld(MatrixExtensions.TransformPoint(inverse, new PointF(0, 1)), (DicomViewer)null);
			// Only the origin is checked. When it has no world mapping, the position and
			// orientation attributes are removed rather than left describing the old geometry.
			if (position.HasValue)
			{
				SetImagePlane(position.Value, rowPoint.Value, columnPoint.Value);
			}
			else
			{
				Remove(Keyword.ImagePositionPatient);
				Remove(Keyword.ImageOrientationPatient);
			}
		}

		//===========================================================================================

		/// <summary>
		/// Adds the image as records in the specified directory structure.
		/// </summary>
		/// <param name="Image">
		/// DICOM image to add.
		/// </param>
		/// <param name="Path">
		/// Directory path in the DICOMDIR file.
		/// </param>
		/// <param name="TransferSyntax">
		/// Optional transfer syntax.
		/// </param>
		/// <param name="IconSize">
		/// Side dimension of a square for the icon. 0 = no icon.
		/// </param>
		/// <returns>
		/// A <see cref="DicomDataSetCollection"/> object.
		/// </returns>

		public DicomDataSetCollection AddToDirectory(DicomImage Image, string Path, string TransferSyntax, short IconSize)
		{
			// Attaches any icon at the image level.
			return AddToDirectory(Image, Path, TransferSyntax, IconSize, QueryLevel.IMAGE);
		}

		//===========================================================================================

		/// <summary>
		/// Adds the image as records in the specified directory structure.
		/// </summary>
		/// <param name="Image">
		/// DICOM image to add.
		/// </param>
		/// <param name="Path">
		/// Directory path in the DICOMDIR file.
		/// </param>
		/// <param name="TransferSyntax">
		/// Optional transfer syntax.
		/// </param>
		/// <param name="IconSize">
		/// Side dimension of a square for the icon. 0 = no icon.
		/// </param>
		/// <param name="Level">
		/// Level at which to add the icon in the tree.
		/// </param>
		/// <returns>
		/// A <see cref="DicomDataSetCollection"/> object.
		/// </returns>

		public DicomDataSetCollection AddToDirectory(DicomImage Image, string Path, string TransferSyntax, short IconSize, 
			QueryLevel Level)
		{
			// The directory records are built before any icon work, so they are added even when no
			// icon is produced.
			DicomDataSetCollection records = AddToDirectory(Image.DataSet, Path, TransferSyntax);
			float zoom = 0;
			int samples = 0;

			// An icon size of zero or less, or an image without pixel data, returns the records
			// without an icon.
			if (IconSize > 0) // Add an icon
			{
				if (Image.DataSet.Pixels == null)
					return records;
				// The zoom is the one that fits the image into an IconSize by IconSize square.
				zoom = DicomGlobal.Zoom(Image.Matrix(new SizeF(IconSize, IconSize)));
				samples = 1;
				// Icons are single-sample unless the AllowColourIcons registry word is positive
				// and IsMonochrome1 is true for this data set. In that case three samples are
				// used.
				if (DicomGlobal.GetRegWord("AllowColourIcons", 0) > 0 && IsMonochrome1())
					samples = 3;
			}
			else
			{
				return records;
			}
			// An 8-bit rendering of the image at the icon zoom supplies the icon data set.
			DicomImage icon = Image.PrinterImage(8, samples, false, zoom, default(Rectangle), true);
			DicomDataSetCollection icons = new DicomDataSetCollection();
			icons.Add(icon.DataSet);
			// The level's integer value minus one indexes the returned list, which holds the
			// patient, study, series and instance records in that order.
			records[(int) Level - 1].Add(Keyword.IconImageSequence, icons);
			return records;
		}

		//===========================================================================================

		/// <summary>
		/// Adds the <see cref="DicomDataSet"/> as records in a directory structure.
		/// </summary>
		/// <param name="Image">
		/// DICOM image to add.
		/// </param>
		/// <param name="Path">
		/// Directory path in the DICOMDIR file.
		/// </param>
		/// <param name="TransferSyntax">
		/// Optional transfer syntax.
		/// </param>
		/// <returns>
		/// A <see cref="DicomDataSetCollection"/> object.
		/// </returns>

		public DicomDataSetCollection AddToDirectory(DicomDataSet Image, string Path, string TransferSyntax)
		{
			// The image's character set is copied into every newly created record, so their text
			// is read with the same encoding.
			string characterSet;
			if (Image.GetAttributeByKeyword(Keyword.SpecificCharacterSet).ExistsWithValue)
				characterSet = Image.GetAttributeByKeyword(Keyword.SpecificCharacterSet).String;
			else
				characterSet = "";

			DicomDataSetCollection records = new DicomDataSetCollection();

			// Directory-level attributes are filled only when missing, so repeated calls keep the
			// first consistency flag, file-set ID and UID.
			if (!GetAttributeByKeyword(Keyword.FileSetConsistencyFlag).ExistsWithValue)
				AddUInt16(Keyword.FileSetConsistencyFlag, 0);
			if (!GetAttributeByKeyword(Keyword.FileSetID).ExistsWithValue)
				AddText(Keyword.FileSetID, "FS" + DateTime.Now.ToString("yyyyMMddHHmmss"));
			if (!GetAttributeByKeyword(Keyword.SOPInstanceUID).ExistsWithValue)
				AddText(Keyword.SOPInstanceUID, DicomGlobal.NewUID());

			bool isNew;

			// Patient level
			string patientId = Image.GetAttributeByKeyword(Keyword.PatientID).String;
			// FindItemByValue returns an existing child record whose attribute matches the value,
			// or sets isNew to mark a record that still needs filling. Only new records are
			// populated below.
			DicomDataSet patient = FindItemByValue(patientId, Keyword.PatientID, out isNew);
			if (isNew)
			{
				if (characterSet != "")
					patient.AddText(Keyword.SpecificCharacterSet, characterSet);
				patient.AddText(Keyword.PatientName, Image.GetAttributeByKeyword(Keyword.PatientName).String);
				patient.AddText(Keyword.PatientID, Image.GetAttributeByKeyword(Keyword.PatientID).String);
				patient.AddText(Keyword.PatientBirthDate, Image.GetAttributeByKeyword(Keyword.PatientBirthDate).String);
				patient.AddUInt16(Keyword.RecordInUseFlag, 65535);
				patient.AddText(Keyword.DirectoryRecordType, "PATIENT");
			}
			// Existing and new records alike are returned, one per level.
			records.Add(patient);

			// Study level
			string studyUid = Image.GetAttributeByKeyword(Keyword.StudyInstanceUID).String;
			// Each level is searched only inside its parent record. The same study UID under a
			// different patient therefore yields a separate study record.
			DicomDataSet study = patient.FindItemByValue(studyUid, Keyword.StudyInstanceUID, out isNew);
			if (isNew)
			{
				if (characterSet != "")
					study.AddText(Keyword.SpecificCharacterSet, characterSet);
				study.AddText(Keyword.StudyDate, Image.GetAttributeByKeyword(Keyword.StudyDate).String);
				study.AddText(Keyword.StudyTime, Image.GetAttributeByKeyword(Keyword.StudyTime).String);
				study.AddText(Keyword.StudyDescription, Image.GetAttributeByKeyword(Keyword.StudyDescription).String);
				study.AddText(Keyword.StudyInstanceUID, Image.GetAttributeByKeyword(Keyword.StudyInstanceUID).String);
				study.AddText(Keyword.StudyID, Image.GetAttributeByKeyword(Keyword.StudyID).String);
				study.AddUInt16(Keyword.RecordInUseFlag, 65535);
				study.AddText(Keyword.DirectoryRecordType, "STUDY");
			}
			records.Add(study);

			// Series level
			string seriesUid = Image.GetAttributeByKeyword(Keyword.SeriesInstanceUID).String;
			DicomDataSet series = study.FindItemByValue(seriesUid, Keyword.SeriesInstanceUID, out isNew);
			if (isNew)
			{
				if (characterSet != "")
					series.AddText(Keyword.SpecificCharacterSet, characterSet);
				series.AddText(Keyword.Modality, Image.GetAttributeByKeyword(Keyword.Modality).String);
				series.AddText(Keyword.SeriesInstanceUID, Image.GetAttributeByKeyword(Keyword.SeriesInstanceUID).String);
				series.AddText(Keyword.SeriesNumber, Image.GetAttributeByKeyword(Keyword.SeriesNumber).String);
				series.AddUInt16(Keyword.RecordInUseFlag, 65535);
				series.AddText(Keyword.DirectoryRecordType, "SERIES");
			}
			records.Add(series);

			// Instance level
			string instanceUid = Image.GetAttributeByKeyword(Keyword.SOPInstanceUID).String;
			// Instances are matched on the referenced SOP instance UID. Adding the same instance
			// again reuses its record and skips the path check and all field copying.
			DicomDataSet instance = series.FindItemByValue(instanceUid, Keyword.ReferencedSOPInstanceUIDInFile, out isNew);
			if (isNew)
			{
				string sopClass = Image.GetAttributeByKeyword(Keyword.SOPClassUID).String;
				if (characterSet != "")
					instance.AddText(Keyword.SpecificCharacterSet, characterSet);
				instance.AddText(Keyword.ReferencedSOPInstanceUIDInFile, Image.GetAttributeByKeyword(Keyword.SOPInstanceUID).String);
				instance.AddText(Keyword.ReferencedSOPClassUIDInFile, sopClass);
				instance.AddText(Keyword.ReferencedTransferSyntaxUIDInFile, TransferSyntax);
				instance.AddUInt16(Keyword.RecordInUseFlag, 65535);

				// Unless the AllowBadFileNames registry word is non-zero, a path that does not
				// match InvalidFileNamePattern removes the new instance record and throws error
				// 542. Patient, study and series records created earlier in this call stay in
				// place.
				if (DicomGlobal.GetRegWord("AllowBadFileNames", 0) == 0 && !InvalidFileNamePattern.IsMatch(Path))
				{
					series.Items.Remove(instance);
					throw new DicomException(542);
				}
				instance.Add(Keyword.ReferencedFileID, Path);

				// The instance's own SOP UIDs are copied only when the WriteUIDs registry word is
				// exactly 1.
				if (DicomGlobal.GetRegWord("WriteUIDs", 0) == 1)
				{
					instance.AddText(Keyword.SOPInstanceUID, Image.GetAttributeByKeyword(Keyword.SOPInstanceUID).String);
					instance.AddText(Keyword.SOPClassUID, sopClass);
				}

				// The record type is chosen from the upper-cased modality or the SOP class UID.
				// The first branch that matches wins, so a presentation-state modality is tested
				// before the RT and other types.
				string modality = Image.GetAttributeByKeyword(Keyword.Modality).String.ToUpper();
				string recordType;

				if (modality == "PR" || sopClass == (string)DicomUIDs.SOPClasses.GrayscaleSoftcopyPresentationState)
				{
					instance.AddText(Keyword.ContentLabel, Image.GetAttributeByKeyword(Keyword.ContentLabel).String);
					instance.AddText(Keyword.ContentDescription, Image.GetAttributeByKeyword(Keyword.ContentDescription).String);
					instance.AddText(Keyword.PresentationCreationDate, Image.GetAttributeByKeyword(Keyword.PresentationCreationDate).String);
					instance.AddText(Keyword.PresentationCreationTime, Image.GetAttributeByKeyword(Keyword.PresentationCreationTime).String);
					instance.AddText(Keyword.ContentCreatorName, Image.GetAttributeByKeyword(Keyword.ContentCreatorName).String);
					instance.AddSequence(Keyword.ReferencedSeriesSequence, Image.GetAttributeByKeyword(Keyword.ReferencedSeriesSequence).sequence);
					recordType = "PRESENTATION";
				}
				else if (modality == "RTDOSE" || sopClass == (string)DicomUIDs.SOPClasses.RTDose)
				{
					instance.AddText(Keyword.DoseSummationType, Image.GetAttributeByKeyword(Keyword.DoseSummationType).String);
					recordType = "RT DOSE";
				}
				else if (modality == "RTSTRUCT" || sopClass == (string)DicomUIDs.SOPClasses.RTStructureSet)
				{
					instance.AddText(Keyword.StructureSetLabel, Image.GetAttributeByKeyword(Keyword.StructureSetLabel).String);
					instance.AddText(Keyword.StructureSetDate, Image.GetAttributeByKeyword(Keyword.StructureSetDate).String);
					instance.AddText(Keyword.StructureSetTime, Image.GetAttributeByKeyword(Keyword.StructureSetTime).String);
					recordType = "RT STRUCTURE SET";
				}
				else if (modality == "RTPLAN" || sopClass == (string)DicomUIDs.SOPClasses.RTPlan)
				{
					instance.AddText(Keyword.RTPlanLabel, Image.GetAttributeByKeyword(Keyword.RTPlanLabel).String);
					instance.AddText(Keyword.RTPlanDate, Image.GetAttributeByKeyword(Keyword.RTPlanDate).String);
					instance.AddText(Keyword.RTPlanTime, Image.GetAttributeByKeyword(Keyword.RTPlanTime).String);
					recordType = "RT PLAN";
				}
				else if (modality == "RTRECORD" || sopClass == (string)DicomUIDs.SOPClasses.RTBeamsTreatmentRecord ||
					sopClass == (string)DicomUIDs.SOPClasses.RTBrachyTreatmentRecord ||
					sopClass == (string)DicomUIDs.SOPClasses.RTTreatmentSummaryRecord)
				{
					instance.AddText(Keyword.TreatmentDate, Image.GetAttributeByKeyword(Keyword.TreatmentDate).String);
					instance.AddText(Keyword.TreatmentTime, Image.GetAttributeByKeyword(Keyword.TreatmentTime).String);
					recordType = "RT TREAT RECORD";
				}
				else if (modality == "AU" || sopClass == (string)DicomUIDs.SOPClasses.TwelveLeadECGWaveform ||
					sopClass == (string)DicomUIDs.SOPClasses.GeneralECGWaveform ||
					sopClass == (string)DicomUIDs.SOPClasses.AmbulatoryECGWaveform ||
					sopClass == (string)DicomUIDs.SOPClasses.HemodynamicWaveform ||
					sopClass == (string)DicomUIDs.SOPClasses.CardiacElectrophysiologyWaveform ||
					sopClass == (string)DicomUIDs.SOPClasses.BasicVoiceAudioWaveform)
				{
					instance.AddText(Keyword.ContentDate, Image.GetAttributeByKeyword(Keyword.ContentDate).String);
					instance.AddText(Keyword.ContentTime, Image.GetAttributeByKeyword(Keyword.ContentTime).String);
					recordType = "WAVEFORM";
				}
				else if (modality == "SR" || sopClass == (string)DicomUIDs.SOPClasses.BasicTextSR ||
					sopClass == (string)DicomUIDs.SOPClasses.ComprehensiveSR ||
					sopClass == (string)DicomUIDs.SOPClasses.EnhancedSR)
				{
					instance.AddText(Keyword.CompletionFlag, Image.GetAttributeByKeyword(Keyword.CompletionFlag).String);
					instance.AddText(Keyword.VerificationFlag, Image.GetAttributeByKeyword(Keyword.VerificationFlag).String);
					instance.AddText(Keyword.ContentDate, Image.GetAttributeByKeyword(Keyword.ContentDate).String);
					instance.AddText(Keyword.ContentTime, Image.GetAttributeByKeyword(Keyword.ContentTime).String);
					instance.AddText(Keyword.VerificationDateTime, Image.GetAttributeByKeyword(Keyword.VerificationDateTime).String);
					instance.AddSequence(Keyword.ConceptNameCodeSequence, Image.GetAttributeByKeyword(Keyword.ConceptNameCodeSequence).sequence);
					// Structured report and key object records also receive the document's content
					// sequence through CopyContentSequence.
					CopyContentSequence(Image, instance);
					recordType = "SR DOCUMENT";
				}
				else if (modality == "KO" || sopClass == (string)DicomUIDs.SOPClasses.KeyObjectSelectionDocument)
				{
					instance.AddText(Keyword.ContentDate, Image.GetAttributeByKeyword(Keyword.ContentDate).String);
					instance.AddText(Keyword.ContentTime, Image.GetAttributeByKeyword(Keyword.ContentTime).String);
					instance.AddSequence(Keyword.ConceptNameCodeSequence, Image.GetAttributeByKeyword(Keyword.ConceptNameCodeSequence).sequence);
					CopyContentSequence(Image, instance);
					recordType = "KEY OBJECT DOC";
				}
				else if (modality == "MS" || sopClass == (string)DicomUIDs.SOPClasses.MRSpectroscopy)
				{
					instance.AddText(Keyword.ImageType, Image.GetAttributeByKeyword(Keyword.ImageType).String);
					instance.AddText(Keyword.ContentDate, Image.GetAttributeByKeyword(Keyword.ContentDate).String);
					instance.AddText(Keyword.ContentTime, Image.GetAttributeByKeyword(Keyword.ContentTime).String);
					instance.AddSequence(Keyword.ReferencedImageEvidenceSequence, Image.GetAttributeByKeyword(Keyword.ReferencedImageEvidenceSequence).sequence);
					instance.AddText(Keyword.NumberOfFrames, Image.GetAttributeByKeyword(Keyword.NumberOfFrames).String);
					instance.AddText(Keyword.Rows, Image.GetAttributeByKeyword(Keyword.Rows).String);
					instance.AddText(Keyword.Columns, Image.GetAttributeByKeyword(Keyword.Columns).String);
					instance.AddText(Keyword.DataPointRows, Image.GetAttributeByKeyword(Keyword.DataPointRows).String);
					instance.AddText(Keyword.DataPointColumns, Image.GetAttributeByKeyword(Keyword.DataPointColumns).String);
					recordType = "SPECTROSCOPY";
				}
				else
				{
					// Any modality or SOP class not matched above is recorded as an image.
					recordType = "IMAGE";
				}

				// Every new instance record gets the instance number and its record type,
				// whichever branch was taken.
				instance.AddText(Keyword.InstanceNumber, Image.GetAttributeByKeyword(Keyword.InstanceNumber).String);
				instance.AddText(Keyword.DirectoryRecordType, recordType);
			}
			records.Add(instance);
			return records;
		}
		#endregion
	}
}
