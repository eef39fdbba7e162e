using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using WelroVo;
using System.Drawing;

namespace WelroVo
{
    /// <summary>
    ///		Utility class to print films.
    /// </summary>
    public class DicomPrint
    {

        /// <summary>
        ///		An enum defining how printing should be carried out.
        /// </summary>
        public enum PrintingMode
        {
			/// <summary>
			///		Printing should be carried out and the film box will be immediatly sent to the printer.
			/// </summary>
			FilmBoxPrinting = 0,
			/// <summary>
			///		Printing should be carried out in the following way.  Firstly create the association and session.
			///		Then create and print the films as normal using the PrintImage method.  This will create a new film box for 
			///		each film (but will still reference the same session).  For each new film the 
			///		Printer, FilmBox, Annotations and ImageBox attributes should be set 
			///		before calling Print for the new film.  Finally call PrintSession, this will perform N-ACTION on the print session.
			/// </summary>
            SessionPrinting = 1
        }

        private DicomAssociation m_association;
        private readonly List<string> m_sopClasses = new List<string>();
        private readonly List<string> m_instances = new List<string>();
        private bool m_bColour = false;
        private bool m_bDoFilm = true;
        private int m_iFilmPosition = 0;
        private string m_session;
        private string m_filmBox;
        private object m_object;
        private readonly DicomDataSet m_session_contents;
        private PrintingMode m_printingMode;
        private DicomDataSet m_printer;
        private readonly DicomDataSet m_film;
        private readonly DicomDataSet m_image;
        private readonly DicomDataSetCollection m_annotations;
        private int m_iBitDepth = 0;
        private bool m_bSessionHasFilm = false;

        /// <summary>
        ///		Create an instance of the DicomPrint class with the default values.
        /// </summary>
        /// <remarks>
        ///		MetaSOPClass is set to GrayscalePrinting, Orientation is set to PORTRAIT, FilmSize is set to an empty string, AnnotationFormat is
        ///		set to an empty string, Format is set to STANDARD\1,1, Copies is set to 1, PrintMode is set to FilmBoxPrinting, 
        ///		Bit Depth is set to 12 and Colour is set to False.
        /// </remarks>
        public DicomPrint()
        {
            // The film box and session datasets are readonly and reused for every film. Values set
            // here persist across films until changed.
            m_film = DicomDataSet.CreateBasic();
            m_session_contents = DicomDataSet.CreateBasic();
            Printer = DicomDataSet.CreateBasic();
            m_annotations = new DicomDataSetCollection();
            m_image = DicomDataSet.CreateBasic();
            m_sopClasses.Clear();
            m_instances.Clear();
		    m_iFilmPosition = 0;
            m_bDoFilm = true;
            PrintMode = PrintingMode.FilmBoxPrinting;
            // BitDepth is used only for grayscale rendering in PrintImage when Raw is false.
            BitDepth = 12;
            m_bColour = false;
            Orientation = "PORTRAIT";
            FilmSize = "";
            AnnotationFormat = "";
            Format = @"STANDARD\1,1";
            Copies = 1;

        }

        /// <summary>
        ///		Tag stores user specified information and is not used by WelroVo.
        /// </summary>
        public object Tag
        {
            get
            {
                return m_object;
            }
            set
            {
                m_object = value;
            }
        }

        /// <summary>
        ///		Returns the dataset representing the print session.  May be used to obtain information from the printer.
        /// </summary>
        public DicomDataSet Session
        {
            get
            {
                return m_session_contents;
            }
        }

        /// <summary>
        ///		Returns the Meta SOP Class, which will be Basic Grayscale Printing or Basic Colour Printing depending on the state of
        ///		Colour.
        /// </summary>
        public string MetaSOPClass
        {
            get
            {
                if (m_bColour)
                    return (string)DicomUIDs.MetaSOPClasses.BasicColorPrint;
                else
                    return (string)DicomUIDs.MetaSOPClasses.BasicGrayscalePrint;
            }
        }

        /// <summary>
        ///		The number of copies of each film printed on the printer.
        /// </summary>
        public short Copies
        {
            get
            {
                // This throws if NumberOfCopies has been removed from or emptied in Session, since
                // short.Parse needs a number.
                return short.Parse(Session.GetAttributeByKeyword(Enums.Keyword.NumberOfCopies).ToString());
            }
            set
            {
                Session.AddStringAttribute(Enums.Keyword.NumberOfCopies, value.ToString());
            }
        }

        /// <summary>
        ///		Tells the component how to print the film photographs.
        /// </summary>
        /// <remarks>  Two different printing methods are available.
        ///		The first method, which is the default, is to create a dataset 
        ///		containing the film box request information.  This is then populated with the basic grayscale image box 
        ///		attributes before being send to the printer.
        ///		
        ///		The second method is more complicated.  It involves creating a session which will implicitly create a film
        ///		box for each PrintImage method called.  The Printer, FilmBox, Annotations and ImageBox attributes should be
        ///		set to refer to the new film box before calling PrintImage.  Once you have finished printing the films
        ///		ensure you call PrintSession to complete the print session.
        /// </remarks>
        public PrintingMode PrintMode
        {
            get
            {
                return m_printingMode;
            }
            set
            {
                m_printingMode = value;
            }
        }

        /// <summary>
        ///		Returns a dataset representing the printer.
        /// </summary>
        /// <remarks>  When creating a session the printer information is obtained.  The Printer object can then be
        ///		examined to find out the capabilities of the printer.
        /// </remarks>
        public DicomDataSet Printer
        {
			get
			{
				return m_printer;
			}
			private set
			{
				m_printer = value;
			}
        }

        /// <summary>
        ///		A DicomDataSet representing the basic film box.
        /// </summary>
        /// <remarks>
        ///		This dataset is sent to the printer to create each film box.  Once the film has
        /// been printed you can re-use this dataset in order to create a new film box.
        /// </remarks>
        public DicomDataSet FilmBox
        {
            get
            {
                return m_film;
            }
        }

        /// <summary>
        ///		A DicomDataSet representing the next image box sent to the printer.  It holds the image box position and
        ///		the image sequence of the image being printed.
        /// </summary>
        public DicomDataSet ImageBox
        {
            get
            {
                return m_image;
            }
        }

        /// <summary>
        ///		A collection representing the annotation boxes which will be sent to the printer
        ///		when the next film box is created.
        /// </summary>
        public DicomDataSetCollection Annotations
        {
            get
            {
                return m_annotations;
            }
        }

        /// <summary>
        ///		The size of the film to be used for printing.
        /// </summary>
        public string FilmSize
        {
            get
            {
                return FilmBox.GetAttributeByKeyword(Enums.Keyword.FilmSizeID).ToString();
            }
            set
            {
                FilmBox.AddStringAttribute(Enums.Keyword.FilmSizeID, value);
            }
        }

        /// <summary>
        ///		The orientation of the printed image.
        /// </summary>
        /// <remarks>
        ///		One of PORTRAIT or LANDSCAPE
        /// </remarks>
        public string Orientation
        {
            get
            {
                return FilmBox.GetAttributeByKeyword(Enums.Keyword.FilmOrientation).ToString();
            }
            set
            {
                FilmBox.AddStringAttribute(Enums.Keyword.FilmOrientation, value);
            }
        }

        /// <summary>
        ///		The format of the printed sheet.
        /// </summary>
        /// <remarks>
        ///		Must be STANDARD\n,n where n is the number of images to be printed in rows and columns on the sheet of film.  Example would be STANDARD\3,3 for a 3x3 sheet
        /// </remarks>
        public string Format
        {
            get
            {
                return FilmBox.GetAttributeByKeyword(Enums.Keyword.ImageDisplayFormat).ToString();
            }
            set
            {
                FilmBox.AddStringAttribute(Enums.Keyword.ImageDisplayFormat, value);
            }
        }

        /// <summary>
        ///		The requested text annotation format to be applied to the film sheets. (0008,0030).
        ///		'Not all SCP's will understand this attribute but should ignore
        ///		it if present'.  If not specified this will result in no annotations being applied.
        /// </summary>
        /// <remarks>
        ///		One of L, R, T, B or R T L B.  Note that in the DICOM 2000 standard the unspecified value is not allowed.  In the 
        ///		2001 and 2002 standard it is allowed.  Some signle packaged printers (e.g. Agfa) do not accept it.
        ///		so WelroVo removes the annotation attribute if '' is specified.  TO come in line with DICOM 2000 specify 'L' in the AnnotationFormat
        ///		attribute. To improve compatability, by not specifying the annotation format attrbitue or by specifying '' the annotation attribute will not appear
        ///		in the filmbox.
        /// </remarks>
        public string AnnotationFormat
        {
            get
            {
                DicomAttribute a = FilmBox.GetAttributeByKeyword(Enums.Keyword.AnnotationDisplayFormatID);
                // A missing or empty attribute reads as an empty string, so removal and empty both
                // appear the same to callers.
                if (a.ExistsWithValue)
                {
                    return a.ToString();
                }
                else
                {
                    return "";
                }
            }
            set
            {
                // An empty string removes the attribute from the film box instead of sending an
                // empty value. Null is passed on to AddStringAttribute.
                if (value == "")
                {
                    FilmBox.Remove(Enums.Keyword.AnnotationDisplayFormatID);
                }
                else
                {
                    FilmBox.AddStringAttribute(Enums.Keyword.AnnotationDisplayFormatID, value);
                }
            }
        }

        /// <summary>
        ///		The next position on the sheet of film where the ImageBox data will be placed.
        /// </summary>
        /// <remarks>
        ///		Must be within range.  The next unused position would be calculated using nextposition=nextposition + 1.  After setting
        ///		this attribute the ImageBox should be populated with information.
        /// </remarks>
        public int NextPosition
        {
            get
            {
                return m_iFilmPosition;
            }
            set
            {
                // Negative positions are rejected. Positions at or past the current box count are
                // rejected only while a film box exists; before one is created, any non-negative
                // value is accepted and wrapped later.
                if (value < 0 || (value >= m_instances.Count && !m_bDoFilm))
                {
                    throw new DicomException(null, 420);
                }
                m_iFilmPosition = value;
            }
        }

        /// <summary>
        ///		Returns the DicomAssociation object representing the printer association.
        /// </summary>
        public DicomAssociation Connection
        {
            get
            {
                return m_association;
            }
            internal set
            {
                m_association = value;
            }
        }

        /// <summary>
        ///		Whether the printer is a colour printer or not.  If this is set to True then the MetaSOPClass will become colour
        ///		as well.  When Colour is True when printing each image sent to the printer should be a DicomImage containing
        ///		a 24bit colour image.  A colour image can be produced usually using the DicomImage.Convert method to transform
        ///		a grayscale DicomImage to a true colour DicomImage.
        /// </summary>
        public bool Colour
        {
            get
            {
                return m_bColour;
            }
            set
            {
                // Colour selects the meta SOP class proposed in Open, so it is locked while a
                // connection is open.
                if ((Connection != null && Connection.IsOpen))
                {
                    throw new DicomException(514);
                }
                else
                {
                    m_bColour = value;
                }
            }
        }

        /// <summary>
        ///		The pixel depth of the printer.  If the printer is using a colour PrintPolicy this is ignored as DICOM does
        ///		not currently support deep colour printing.
        /// </summary>
        public int BitDepth
        {
            get
            {
                return m_iBitDepth;
            }
            set
            {
                m_iBitDepth = value;
            }
        }

        /// <summary>
        ///		Connect to a DICOM printer.
        /// </summary>
        /// <param name="Node">Network node of printer SCP, host name or IP address</param>
        /// <param name="Port">Port number of printer's SCP</param>
        /// <param name="CallingAE">Calling AE title to use</param>
        /// <param name="CalledAE">Called AE title to use</param>
        /// <remarks>
        ///		Creates a print session between this print object and a DICOM printer.  Once connected, the Printer
        ///		dataset holds the information returned by the printer.
        /// </remarks>
        public void Open(string Node, int Port, string CallingAE, string CalledAE)
        {
            // Calling Open again first prints any pending film and closes the previous
            // association, but only in FilmBoxPrinting mode.
            Close();

            // Create an association with the printer
            Connection = new DicomAssociation();
            var requestedContexts = Connection.RequestedContexts;
            // Both the print meta class and the annotation box class are proposed, because
            // PrintImage may N-SET annotation boxes on this association.
            requestedContexts.Add(MetaSOPClass);
            requestedContexts.Add((string)WelroVo.DicomUIDs.SOPClasses.BasicAnnotationBox);

            Connection.Open(Node, Port, CallingAE, CalledAE, "");
            OpenSession();
        }

        internal void OpenSession()
        {
            // This is the default class used for later DIMSE requests, and the annotation N-SET in
            // PrintImage restores it.
            Connection.MetaSOPClass = MetaSOPClass;

            // Get the printer information
            var ds = new DicomDataSet(Enums.ValidationTypes.None);
            Connection.NGet((string)WelroVo.DicomUIDs.SOPClasses.Printer, (string)WelroVo.DicomUIDs.WellKnownInstances.Printer, ds);
            CheckStatus("Failed to Get Printer Object");
            // Printer holds whatever identifier the N-GET returned, replacing the empty dataset
            // built in the constructor.
            Printer = Connection.ReturnedIdentifier;

            // Create a film session
            Connection.NCreate((string)WelroVo.DicomUIDs.SOPClasses.BasicFilmSession, "", Session);
            CheckStatus("Failed to Create Film Session");
            // The session UID is kept for the film box reference and for PrintSession.
            m_session = Connection.LastInstanceUID;
            m_bSessionHasFilm = false;
        }

        /// <summary>
        ///		Close the print session.
        /// </summary>
        public void Close()
        {
            // In SessionPrinting mode Close does not print; PrintSession is expected to finish the
            // session. The association is closed and the position is reset in every mode.
            if (Connection != null)
            {
                this.PrintFilm();
                Connection.Close();
            }
            m_iFilmPosition = 0;
        }

		/// <summary>
		///		Sends a DicomImage to the printer for printing.
		/// </summary>
		/// <param name="Image">DicomImage object to be printered</param>
		/// <param name="Raw">If true DicomImage is assumed to conform to the DICOM spec and can be sent to the printer immediatly</param>
		/// <param name="UseLabels">If True labels for metric/Presentation LUT transformations are not ignored.  See DicomImage.PrinterImage</param>
		/// <remarks>
		///		If Raw is False then the DicomImage is transformed using DicomImage.PrinterImage, to an 8 bit colour image
		///		when Colour is True, otherwise to a grayscale image of BitDepth bits.  A new film box is created when needed,
		///		and the film is printed once every image box of the film box has been filled.
		/// </remarks>
		public void PrintImage(DicomImage Image, bool Raw, bool UseLabels)
        {
			if (this.Connection == null || !this.Connection.IsOpen)
				throw new DicomException(null, 438);

			// A film box is created lazily on the first image after construction or after
			// PrintFilm or PrintSession has reset m_bDoFilm. Layout, orientation and copies must
			// therefore be set before that first image, because later changes reach only the next
			// film box.
			if (this.m_bDoFilm)
			{
				this.m_bDoFilm = false;
				// The film box must reference the session created in Open, so Open has to run
				// first. Without a connection the method has already thrown.
				this.FilmBox.AddReferencePair(Enums.Keyword.ReferencedFilmSessionSequence, UidString.FromString(WelroVo.DicomUIDs.SOPClasses.BasicFilmSession.Value), UidString.FromString(this.m_session));
				this.Connection.NCreate((string)WelroVo.DicomUIDs.SOPClasses.BasicFilmBox, "", this.FilmBox);
				this.CheckStatus("Failed to Create Film Box");
				this.m_filmBox = this.Connection.LastInstanceUID;
				this.m_bSessionHasFilm = true;
				DicomDataSet returnedIdentifier = this.Connection.ReturnedIdentifier;
				DicomDataSetCollection refImageBoxSeq = returnedIdentifier.GetAttributeByKeyword(Enums.Keyword.ReferencedImageBoxSequence).ToDataSetCollection();
				// The printer's reply must list at least one image box. Otherwise there is nowhere
				// to place images, and the indexing below would fail.
				if (refImageBoxSeq == null || refImageBoxSeq.Count <= 0)
					throw new DicomException(null, 419);
				// A NextPosition at or beyond the number of boxes the printer returned is wrapped
				// back to the first box rather than indexing past the end.
				if (this.m_iFilmPosition >= refImageBoxSeq.Count)
					this.m_iFilmPosition = 0;
				// The instance and class lists are rebuilt in the printer's order, so that list
				// index i always matches image box position i + 1.
				this.m_instances.Clear();
				this.m_sopClasses.Clear();
				foreach (DicomDataSet focusFilmBox in refImageBoxSeq)
				{
					this.m_instances.Add(focusFilmBox.GetAttributeByKeyword(Enums.Keyword.ReferencedSOPInstanceUID).String);
					this.m_sopClasses.Add(focusFilmBox.GetAttributeByKeyword(Enums.Keyword.ReferencedSOPClassUID).String);
				}
				var baModule = returnedIdentifier.GetAttributeByKeyword(Enums.Keyword.ReferencedBasicAnnotationBoxSequence);
				if (baModule.Exists && baModule.sequence != null)
				{
					DicomDataSetCollection annotationBoxes = baModule.ToDataSetCollection();
					// Annotations are paired with annotation boxes by index, and only up to the
					// shorter of the two lists. Extra annotations, or extra boxes, are silently
					// left unsent.
					for (int val = 0; val < annotationBoxes.Count && val < this.Annotations.Count; val++)
					{
						String instanceId = annotationBoxes[val].GetAttributeByKeyword(Enums.Keyword.ReferencedSOPInstanceUID).ToString();
						var selectedAB = this.Annotations[val];
						// The association's meta SOP class is switched to the annotation box class
						// only for this N-SET and restored afterwards. If CheckStatus throws here,
						// it stays on the annotation class.
						this.Connection.MetaSOPClass = (string)WelroVo.DicomUIDs.SOPClasses.BasicAnnotationBox;
						this.Connection.NSet((string)WelroVo.DicomUIDs.SOPClasses.BasicAnnotationBox, instanceId, selectedAB);
						this.CheckStatus("Failed to Send Annotation Data (N-SET)");
						this.Connection.MetaSOPClass = this.MetaSOPClass;
					}
				}
			}

			DicomImage printImage = Image;
			// Raw images are sent unchanged. Otherwise colour is rendered as 8 bits with 3
			// samples, and grayscale as BitDepth bits with 1 sample.
			if (!Raw)
				printImage = Image.PrinterImage((m_bColour ? 8 : this.BitDepth), ((m_bColour ? 3 : 1)), UseLabels, 1.0F, default(Rectangle), false);

			// Image box positions are 1-based, so the counter is advanced before use. A film of 4
			// boxes entered at 0 sends positions 1 to 4 and reads the reference lists at indexes 0
			// to 3.
			this.m_iFilmPosition = (this.m_iFilmPosition + 1);
			this.ImageBox.AddUShortAttribute(Enums.Keyword.ImageBoxPosition, (ushort)this.m_iFilmPosition);
			// Colour and grayscale images go in different sequences, so Colour must agree with the
			// meta SOP class negotiated in Open. This is why Colour cannot change once connected.
			if (this.m_bColour)
				this.ImageBox.AddSequenceItem(Enums.Keyword.BasicColorImageSequence, printImage.DataSet);
			else
				this.ImageBox.AddSequenceItem(Enums.Keyword.BasicGrayscaleImageSequence, printImage.DataSet);

			string instance = this.m_instances[this.m_iFilmPosition - 1];
			string sopClass = this.m_sopClasses[this.m_iFilmPosition - 1];
			this.Connection.NSet(sopClass, instance, this.ImageBox);
			this.CheckStatus("Failed to Send DicomImage Data (N-SET)");
			// Once the last image box reported by the printer has been filled, the film is printed
			// and the state is reset, so the next PrintImage call creates a fresh film box.
			if (this.m_iFilmPosition >= this.m_instances.Count)
				this.PrintFilm();
        }

        /// <summary>
        ///		Print the film in FilmMode.
        /// </summary>
        /// <remarks>
        ///		Sends off the print request to the printer for the filmbox created so far using PrintImage.  Once this has
        ///		been done the current filmbox is deleted.
        /// </remarks>
        public void PrintFilm()
        {
            // Nothing is sent when no image has been placed since the last reset, or in
            // SessionPrinting mode, where film boxes are left for the session print. The local
            // state is reset either way.
            if (Connection != null && m_iFilmPosition != 0 && PrintMode == PrintingMode.FilmBoxPrinting)
            {
                var reply_attributes = new DicomDataSet(Enums.ValidationTypes.None);
                // Action type 1 prints the film box. The box is then deleted, so its UID must not
                // be reused.
                Connection.NAction((string)WelroVo.DicomUIDs.SOPClasses.BasicFilmBox, m_filmBox, 1, reply_attributes);
                CheckStatus("Failed to Print Film");
                Connection.NDelete((string)WelroVo.DicomUIDs.SOPClasses.BasicFilmBox, m_filmBox);
                CheckStatus("Failed to Delete Film Box");
            }
            m_iFilmPosition = 0;
            m_bDoFilm = true;
            m_sopClasses.Clear();
            m_instances.Clear();
        }

        /// <summary>
        ///		Prints a session.
        /// </summary>
        /// <remarks>
        ///		Call this when PrintMode is SessionPrinting.  The film session is printed and then deleted.
        /// </remarks>
        public void PrintSession()
        {
            // This call is only valid in SessionPrinting mode and throws in any other.
            if ((this.PrintMode != PrintingMode.SessionPrinting))
            {
                throw new DicomException(999, "PrintMode must be set to SessionPrinting");
            }
            // The session is printed only if a film box has been created in it, including one
            // whose last film was filled exactly.
            if (this.Connection != null && (this.m_iFilmPosition != 0 || this.m_bSessionHasFilm))
            {
                var reply_attributes = new DicomDataSet(Enums.ValidationTypes.None);
                this.Connection.NAction((string)WelroVo.DicomUIDs.SOPClasses.BasicFilmSession, this.m_session, 1, reply_attributes);
                this.CheckStatus("Failed to Print Session");
                this.Connection.NDelete((string)WelroVo.DicomUIDs.SOPClasses.BasicFilmSession, this.m_session);
                this.CheckStatus("Failed to Delete Session");
            }
            this.m_iFilmPosition = 0;
            this.m_bDoFilm = true;
            this.m_bSessionHasFilm = false;
            this.m_sopClasses.Clear();
            this.m_instances.Clear();
        }

        /// <summary>
        ///		Check the status code received from the printer.
        /// </summary>
        /// <param name="Message">Message to be used as the exception description.</param>
        /// <remarks>
        ///		This method is called internally after any DIMSE request is received from the printer and generally
        ///		you do not need to call it yourself.  It is called internally for example after NGET, NCREATE, NACTION,
        ///		NDELETE and so on.  A warning status is logged and any other non-zero status raises a DicomException.
        /// </remarks>
        public void CheckStatus(string Message)
        {
            int status = Connection.LastStatus;
            // A status of zero means success. Any status recognised by IsKnownStatusCode is logged
            // as a warning and printing continues. Every other status throws with the printer's
            // code.
            if (status == 0)
            {
                return;
            }
            if (DicomHelpers.IsKnownStatusCode(status))
            {
                string wmessage = string.Format("Warning code received during printing: {0:G}.  Status code=0x{1:X}", Message, status);
                Logger.LogDirectional(null, ScanMode.Default, Enums.LogLevel.L_WARN, wmessage);
                return;
            }
            throw new DicomException(null, 421, Message, status);
        }

        /// <summary>
        ///		Adds a new annotation to an existing annotation box.
        /// </summary>
        /// <param name="AnnotationID">The ID of the annotation.  Usually refers to the position on the sheet of film where the formatted text should be printed</param>
        /// <param name="AnnotationString">The actual string to be printed.</param>
        /// <remarks>
        ///		Stores formatted text to be printed at a specified position on the sheet of film.  The annotation is stored in a 
        ///		basic annotation box dataset.  Each time a new annotation is added an existing one with the same position is sought.
        ///		If it is found it is replaced with the new annotation.
        /// </remarks>
        public void AddAnnotation(int AnnotationID, string AnnotationString)
        {
            int i;
            DicomDataSet olay;
            DicomAttribute annotID;
            // The loop walks backwards so that removing an entry does not skip the next one. Every
            // existing annotation at the same position is removed, not just the first.
            for (i = Annotations.Count - 1; i >= 0; i += -1)
            {
                olay = Annotations[i];
                annotID = olay.GetAttributeByKeyword(Enums.Keyword.AnnotationPosition);
                // Annotations without a position value are never replaced.
                if (!annotID.ExistsWithValue || annotID.ReadUInt16() != AnnotationID)
                {
                    continue;
                }
                Annotations.Remove(olay);
            }

            var focusDs = new DicomDataSet(Enums.ValidationTypes.None);
            // The ID is truncated to 16 bits when stored, so for example 65537 is stored as 1. The
            // comparison above uses the full int, so such an ID does not match the stored entry.
            focusDs.AddUShortAttribute(Enums.Keyword.AnnotationPosition, (ushort)AnnotationID);
            focusDs.AddStringAttribute(Enums.Keyword.TextString, AnnotationString);
            this.Annotations.Add(focusDs);
        }
    }
}
