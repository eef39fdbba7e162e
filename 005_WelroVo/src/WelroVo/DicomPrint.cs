/*
 * Drives a DICOM print job over a single association, keeping film session, film box, image box
 * and annotation attributes in data sets that the properties read and write. Open must come first:
 * it connects, reads the printer object and creates the film session. Each PrintImage call fills
 * the next image box, creating a film box first when none is pending. A full sheet is printed and
 * deleted by PrintFilm, which resets the position and the stored image box UIDs so that the next
 * image starts a new film box.
 */
using System.Collections.Generic;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo

{
    public class DicomPrint

    {
        private string filmBoxUid;
        /// <summary>
        /// Parallel to imageBoxInstanceUids: entry i of each list describes the image box at
        /// position i + 1 on the current film box.
        /// </summary>
        private readonly List<string> imageBoxClassUids;
        private readonly List<string> imageBoxInstanceUids;
        private bool colour;
        /// <summary>
        /// True while no film box exists on the printer for the current sheet; the next PrintImage
        /// then creates one.
        /// </summary>
        private bool filmBoxPending;
        /// <summary>
        /// Count of image boxes already filled on the current sheet, so it is also the zero-based
        /// index of the next box.
        /// </summary>
        private int nextPosition;
        private string filmSessionUid;
        private object tag;
        private readonly DicomDataSet session;
        private DicomDataSet printer;
        private readonly DicomDataSet filmBox;
        private readonly DicomDataSet imageBox;
        private readonly DicomDataSetCollection annotations;
        private DicomAssociation connection;
        private int bitDepth;

        /// <summary>
        /// The defaults are written through the properties, so they land straight in the film box
        /// and session data sets. Printer is replaced by the printer's reply once Open runs.
        /// </summary>
        public DicomPrint()
        {
            this.filmBox = new DicomDataSet(ValidationTypes.Basic);
            session = new DicomDataSet(ValidationTypes.Basic);
            Printer = new DicomDataSet(ValidationTypes.Basic);
            annotations = new DicomDataSetCollection();
            imageBox = new DicomDataSet(ValidationTypes.Basic);
            imageBoxClassUids = new List<string>();
            imageBoxInstanceUids = new List<string>();
            this.nextPosition = 0;
            this.filmBoxPending = true;
            BitDepth = 12;
            this.colour = false;
            Orientation = "PORTRAIT";
            FilmSize = "";
            AnnotationFormat = "";
            Format = "STANDARD\\1,1";
            Copies = 1;
        }

        public object Tag

        {
            get
            {
                return this.tag;
            }
            set
            {
                this.tag = value;
            }
        }

        public DicomDataSet Session

        {
            get
            {
                return this.session;
            }
        }

        /// <summary>
        /// Colour and grayscale jobs use different meta SOP classes, and Open negotiates only the
        /// one chosen here.
        /// </summary>
        public string MetaSOPClass

        {
            get
            {
                if (this.colour)
                {
                    return DicomUIDs.MetaSOPClasses.BasicColorPrint;
                }

                return DicomUIDs.MetaSOPClasses.BasicGrayscalePrint;
            }
        }

        public short Copies

        {
            get
            {
                // Parses the value stored by the setter; short.Parse throws if the session's
                // attribute has been edited to something non-numeric.
                return short.Parse(Session.GetAttribute(Keyword.NumberOfCopies).ToString());
            }
            set
            {
                Session.AddString(Keyword.NumberOfCopies, value.ToString());
            }
        }

        public DicomDataSet Printer

        {
            get
            {
                return this.printer;
            }
            private set
            {
                this.printer = value;
            }
        }

        public DicomDataSet FilmBox

        {
            get
            {
                return this.filmBox;
            }
        }

        public DicomDataSet ImageBox

        {
            get
            {
                return this.imageBox;
            }
        }

        public DicomDataSetCollection Annotations

        {
            get
            {
                return this.annotations;
            }
        }

        public string FilmSize

        {
            get
            {
                return FilmBox.GetAttribute(Keyword.FilmSizeID).ToString();
            }
            set
            {
                FilmBox.AddString(Keyword.FilmSizeID, value);
            }
        }

        public string Orientation

        {
            get
            {
                return FilmBox.GetAttribute(Keyword.FilmOrientation).ToString();
            }
            set
            {
                FilmBox.AddString(Keyword.FilmOrientation, value);
            }
        }

        public string Format

        {
            get
            {
                return FilmBox.GetAttribute(Keyword.ImageDisplayFormat).ToString();
            }
            set
            {
                FilmBox.AddString(Keyword.ImageDisplayFormat, value);
            }
        }

        /// <summary>
        /// An empty string means the attribute is absent: the getter returns "" when it has no
        /// value, and the setter removes it rather than sending an empty value.
        /// </summary>
        public string AnnotationFormat

        {
            get
            {
                var attribute = FilmBox.GetAttribute(Keyword.AnnotationDisplayFormatID);
                if (attribute.ExistsWithValue)
                {
                    return attribute.ToString();
                }

                return "";
            }
            set
            {
                if (value == "")
                {
                    FilmBox.Remove(Keyword.AnnotationDisplayFormatID);
                    return;
                }

                FilmBox.AddString(Keyword.AnnotationDisplayFormatID, value);
            }
        }

        public int NextPosition

        {
            get
            {
                return this.nextPosition;
            }
            set
            {
                // Once a film box exists the value may not exceed its box count. While a film box
                // is pending, that count is unknown, so only negatives are rejected; PrintImage
                // later resets an out-of-range value to 0. For example, setting 2 puts the next
                // image in box position 3.
                if (value < 0 || (value > this.imageBoxInstanceUids.Count && !this.filmBoxPending))
                {
                    throw new DicomException((DicomErrorSource)null, 420);
                }

                this.nextPosition = value;
            }
        }

        public DicomAssociation Connection

        {
            get
            {
                return this.connection;
            }
            private set
            {
                this.connection = value;
            }
        }

        /// <summary>
        /// The meta SOP class was fixed when the association opened, so switching mode
        /// mid-connection would mismatch the negotiated context.
        /// </summary>
        public bool Colour

        {
            get
            {
                return this.colour;
            }
            set
            {
                if (Connection != null && Connection.IsOpen)
                {
                    throw new DicomException(514);
                }

                this.colour = value;
            }
        }

        public int BitDepth

        {
            get
            {
                return this.bitDepth;
            }
            set
            {
                this.bitDepth = value;
            }
        }

        public void Open(string Node, int Port, string CallingAE, string CalledAE)

        {
            DicomDataSet request;

            // Any earlier connection is closed first, which also prints a partly filled sheet left
            // on it.
            Close();

            Connection = new DicomAssociation();

            var contexts = Connection.RequestedContexts;

            // Annotation boxes get their own presentation context beside the print meta SOP class,
            // because PrintImage sends N-SETs to them.
            contexts.Add(MetaSOPClass);

            contexts.Add(DicomUIDs.SOPClasses.BasicAnnotationBox);

            Connection.Open(Node, Port, CallingAE, CalledAE);

            Connection.MetaSOPClass = MetaSOPClass;

            request = new DicomDataSet(ValidationTypes.None);

            // The request is an empty data set, so the reply is used as it comes back from the
            // printer.
            Connection.NGet(DicomUIDs.SOPClasses.Printer, DicomUIDs.WellKnownInstances.Printer, request);

            CheckStatus("Failed to Get Printer Object");

            Printer = Connection.ReturnedIdentifier;

            // The empty instance UID leaves the UID to the printer; LastInstanceUID then holds the
            // UID the film box will reference.
            Connection.NCreate(DicomUIDs.SOPClasses.BasicFilmSession, "", Session);

            CheckStatus("Failed to Create Film Session");

            filmSessionUid = Connection.LastInstanceUID;
        }

        public void Close()

        {
            if (Connection != null)
            {
                // Any partly filled sheet is printed before the association closes. Connection is
                // kept, so its last status can still be read, but it no longer counts as open.
                PrintFilm();
                Connection.Close();
            }

            // Reset even without a connection, so a later Open starts at the first box.
            nextPosition = 0;
        }

        public void PrintImage(DicomImage Image, bool Raw, bool UseLabels)

        {
            DicomImage printImage;

            // Checks IsOpen as well as null, because Close keeps the Connection object.
            if (Connection == null || !Connection.IsOpen)
            {
                throw new DicomException((DicomErrorSource)null, 438);
            }

            if (this.filmBoxPending)
            {
                this.filmBoxPending = false;
                // The new film box must reference the film session created in Open, so Open has to
                // have run successfully before this.
                FilmBox.AddReferencedUids(Keyword.ReferencedFilmSessionSequence, AeTitle.FromString(DicomUIDs.SOPClasses.BasicFilmSession.Value), AeTitle.FromString(filmSessionUid));
                Connection.NCreate(DicomUIDs.SOPClasses.BasicFilmBox, "", FilmBox);
                CheckStatus("Failed to Create Film Box");
                filmBoxUid = Connection.LastInstanceUID;
                DicomDataSet created = Connection.ReturnedIdentifier;
                // The printer's N-CREATE reply lists one item per image box; its count sets how
                // many images fill the sheet.
                DicomDataSetCollection imageBoxes = created.GetAttribute(Keyword.ReferencedImageBoxSequence).ResolveSequence();

                if (imageBoxes == null || imageBoxes.Count <= 0)
                {
                    throw new DicomException((DicomErrorSource)null, 419);
                }

                // Keeps a position set while no film box existed within range. With 4 boxes, a
                // value of 6 falls back to 0.
                if (this.nextPosition >= imageBoxes.Count)
                {
                    this.nextPosition = 0;
                }

                this.imageBoxInstanceUids.Clear();
                this.imageBoxClassUids.Clear();
                using (IEnumerator<DicomDataSet> enumerator = imageBoxes.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        var item = enumerator.Current;
                        string instanceUid = item.GetAttribute(Keyword.ReferencedSOPInstanceUID).String;
                        this.imageBoxInstanceUids.Add(instanceUid);
                        string classUid = item.GetAttribute(Keyword.ReferencedSOPClassUID).String;
                        this.imageBoxClassUids.Add(classUid);
                    }
                }

                DicomAttribute annotationAttribute = created.GetAttribute(Keyword.ReferencedBasicAnnotationBoxSequence);
                if (annotationAttribute.Exists && annotationAttribute.sequence != null)
                {
                    DicomDataSetCollection annotationBoxes = annotationAttribute.ResolveSequence();
                    if (annotationBoxes.Count > 0 && Annotations.Count > 0)
                    {
                        // Annotations pair with annotation boxes by index, not by their
                        // AnnotationPosition value; extra items on either side are skipped.
                        for (int index = 0; index < annotationBoxes.Count && index < Annotations.Count; index++)
                        {
                            string annotationUid = annotationBoxes[index].GetAttribute(Keyword.ReferencedSOPInstanceUID).ToString();
                            DicomDataSet annotation = Annotations[index];
                            // The association's meta SOP class is switched to annotation boxes for
                            // each N-SET and restored afterwards, so image box N-SETs go out under
                            // the print class.
                            Connection.MetaSOPClass = DicomUIDs.SOPClasses.BasicAnnotationBox;
                            Connection.NSet(DicomUIDs.SOPClasses.BasicAnnotationBox, annotationUid, annotation);
                            CheckStatus("Failed to Send Annotation Data (N-SET)");
                            Connection.MetaSOPClass = MetaSOPClass;
                        }
                    }
                }
            }

            printImage = Image;

            if (!Raw)
            {
                // Unless Raw is set, the image is converted for the printer: colour always uses 8
                // bits and 3 samples, grayscale uses BitDepth with 1 sample.
                printImage = Image.PrinterImage(this.colour ? 8 : BitDepth, this.colour ? 3 : 1, UseLabels, 1.0f, default(System.Drawing.Rectangle), false);
            }

            // Incremented before use because box positions are one-based: with nextPosition 0 the
            // image goes to position 1 and list index 0.
            this.nextPosition++;
            ImageBox.AddUShort(Keyword.ImageBoxPosition, (ushort)this.nextPosition);

            // The same ImageBox data set is reused for every image, with its position overwritten
            // each call.
            if (this.colour)
            {
                ImageBox.AddSequenceItem(Keyword.BasicColorImageSequence, printImage.DataSet);
            }
            else
            {
                ImageBox.AddSequenceItem(Keyword.BasicGrayscaleImageSequence, printImage.DataSet);
            }

            string imageBoxUid = this.imageBoxInstanceUids[this.nextPosition - 1];
            string imageBoxClass = this.imageBoxClassUids[this.nextPosition - 1];
            Connection.NSet(imageBoxClass, imageBoxUid, ImageBox);
            CheckStatus("Failed to Send DicomImage Data (N-SET)");

            // When the last box is filled, the sheet prints at once. For example, with 4 image
            // boxes the fourth call prints and the fifth creates a new film box.
            if (this.nextPosition >= this.imageBoxInstanceUids.Count)
            {
                PrintFilm();
            }
        }

        public void PrintFilm()

        {
            DicomDataSet request;

            // A nonzero position means at least one image was placed, so a partly filled sheet is
            // printed as well. Calling this with nothing placed only resets the state.
            if (Connection != null && this.nextPosition != 0)
            {
                request = new DicomDataSet(ValidationTypes.None);

                // N-ACTION with action type 1 asks the printer to print the film box; it is then
                // deleted so the next sheet gets a fresh one.
                Connection.NAction(DicomUIDs.SOPClasses.BasicFilmBox, filmBoxUid, 1, request);

                CheckStatus("Failed to Print Film");

                Connection.NDelete(DicomUIDs.SOPClasses.BasicFilmBox, filmBoxUid);

                CheckStatus("Failed to Delete Film Box");
            }

            this.nextPosition = 0;

            // Clearing the UID lists and flagging a pending film box makes the next PrintImage run
            // the whole film box creation again.
            this.filmBoxPending = true;

            imageBoxInstanceUids.Clear();

            imageBoxClassUids.Clear();
        }

        public void CheckStatus(string Message)

        {
            int status;
            string message;

            // Reads the status of the most recent DIMSE request, so it must be called right after
            // each request it checks.
            status = Connection.LastStatus;

            if (status == 0)
            {
                return;
            }

            // Any nonzero status that IsWarning rejects throws with the caller's message and the
            // status. Warnings are only logged and printing continues.
            if (!BufferAllocator.IsWarning(status))
            {
                throw new DicomException((DicomErrorSource)null, 421, Message, status);
            }

            // The status is shown in hexadecimal: 46592 appears as "Status code=0xB600".
            message =
                $"Warning code received during printing: {Message}.  Status code=0x{status
                    :X}";

            LogWriter.LogDirection((Loggable) null, Alignment2.Left, LogLevel.L_WARN, message);
        }

        public void AddAnnotation(int AnnotationID, string AnnotationString)

        {
            DicomDataSet existing;
            DicomAttribute position;
            DicomDataSet annotation;

            // Walks backwards so removing an item does not shift the ones still to be checked.
            // Each annotation with the same position is dropped.
            for (int index = Annotations.Count - 1; index >= 0; index--)
            {
                existing = Annotations[index];
                position = existing.GetAttribute(Keyword.AnnotationPosition);
                if (position.ExistsWithValue && position.FirstUInt16() == AnnotationID)
                {
                    Annotations.Remove(existing);
                }
            }

            annotation = new DicomDataSet(ValidationTypes.None);

            annotation.AddUShort(Keyword.AnnotationPosition, (ushort)AnnotationID);

            annotation.AddString(Keyword.TextString, AnnotationString);

            // The replacement is appended at the end, which can change which annotation box it is
            // sent to, since PrintImage pairs them by index.
            Annotations.Add(annotation);
        }

    }

}
