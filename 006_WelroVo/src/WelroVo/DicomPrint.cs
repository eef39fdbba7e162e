using System;
using System.Collections.Generic;
using System.Drawing;

using WelroVo.Internal;
using WelroVo.Enums;

namespace WelroVo {
	/// <summary>
	/// Provides a simple abstraction of the Basic Print Management SOP Classes (grayscale and color).
	/// </summary>
	public class DicomPrint {
		private string filmBoxUid;
		private List<string> imageBoxInstanceUids;
		private List<string> imageBoxClassUids;
		private bool colour;
		private bool newFilm;
		private int position;
		private string filmSessionUid;
		private object tag;
		private DicomDataSet session;
		private DicomDataSet filmBox;
		private DicomDataSet printer;
		private DicomDataSet imageBox;
		private DicomDataSetCollection annotations;
		private DicomAssociation connection;
		private int bitDepth;
			
		/// <summary>
		/// Initializes a new DicomPrint object.
		/// </summary>
		public DicomPrint() {
			filmBox = new DicomDataSet(ValidationTypes.Basic);
			session = new DicomDataSet(ValidationTypes.Basic);
			Printer = new DicomDataSet(ValidationTypes.Basic);
			annotations = new DicomDataSetCollection();
			imageBox = new DicomDataSet(ValidationTypes.Basic);
			imageBoxClassUids = new List<string>();
			imageBoxInstanceUids = new List<string>();
			position = 0;
			newFilm = true;
			BitDepth = 12;
			colour = false;
			Orientation = "PORTRAIT";
			FilmSize = "";
			AnnotationFormat="";
			Format = @"STANDARD\1,1";
            Copies = 1;
		}

		#region Properties
		/// <summary>
		/// User-defined object.
		/// </summary>        
		public object Tag {
			get { return tag; }
			set { tag = value; }
		}

		/// <summary>
        /// DicomDataSet used by the Print Session (N-Create) message.
		/// </summary>        
		public DicomDataSet Session {
			get { return session; }
		}

		/// <summary>
		/// Returns Basic Color or Basic Grayscale based on the DicomPrint.Colour property setting.
		/// </summary>        
		public string MetaSOPClass {
			get { return colour ? DicomUIDs.MetaSOPClasses.BasicColorPrint : DicomUIDs.MetaSOPClasses.BasicGrayscalePrint; }
		}

		/// <summary>
        /// Number of copies to print.
		/// </summary>        
		public short Copies {
			// Throws if NumberOfCopies is not a valid short; the constructor sets it to 1.
			get { return Int16.Parse(Session.GetAttributeByKeyword(Keyword.NumberOfCopies).ToString()); }
			set { Session.AddText(Keyword.NumberOfCopies, value.ToString()); }
		}

		/// <summary>
		/// DicomDataSet of the Printer object.  This object is set by the Open method.
		/// </summary>        
		public DicomDataSet Printer {
			get { return printer; }
			private set { printer = value; }
		}

		/// <summary>
		/// DicomDataSet used by the Film Box (N-Create) message.
		/// </summary>        
		public DicomDataSet FilmBox {
			get { return filmBox; }
		}

		/// <summary>
        /// DicomDataSet used by the Image Box (N-Set) message.
		/// </summary>        
		public DicomDataSet ImageBox {
			get { return imageBox; }
		}

		/// <summary>
		/// DicomDataSetCollection of Annotations.
		/// </summary>        
		public DicomDataSetCollection Annotations {
			get { return annotations; }
		}

		/// <summary>
		/// Format of each film.  Each entry points to a grid on the page.  The first number indicates the number of columns and the second the number of rows.  If more images are then printed to the page then defined in this string, a new page is started.
		/// </summary>        
		public string Format {
			get { return FilmBox.GetAttributeByKeyword(Keyword.ImageDisplayFormat).ToString(); }
			set { FilmBox.AddText(Keyword.ImageDisplayFormat,value); }
		}

		/// <summary>
		/// Size of the film.  Allowable values are goverened by the DICOM specification and the values supported by the specific printer.  If it is empty, the printer default will be used.
		/// </summary>        
		public string FilmSize {
			get { return FilmBox.GetAttributeByKeyword(Keyword.FilmSizeID).ToString(); }
			set { FilmBox.AddText(Keyword.FilmSizeID, value); }
		}

		/// <summary>
		/// Orientation of each film.
		/// </summary>        
		public string Orientation {
			get { return FilmBox.GetAttributeByKeyword(Keyword.FilmOrientation).ToString(); }
			set { FilmBox.AddText(Keyword.FilmOrientation, value); }
		}

		/// <summary>
		/// Annotation format applied to the next film created.  An empty value removes it.
		/// </summary>        
		public string AnnotationFormat {
			get {
				DicomAttribute a = FilmBox.GetAttributeByKeyword(Keyword.AnnotationDisplayFormatID);
				if (a.ExistsWithValue) return a.ToString();
				return "";
			}
			set {
				// An empty string removes the attribute rather than sending an empty value.
				if (value == "") { FilmBox.Remove(Keyword.AnnotationDisplayFormatID); return; }
				FilmBox.AddText(Keyword.AnnotationDisplayFormatID,value);
			}
		}

		/// <summary>
		/// Next position that an image will be sent to (when using automatic positioning mode).
		/// </summary>        
		public int NextPosition {
			get { return position; }
			set {
				if (value < 0) throw new DicomException((ErrorContext)null, 420);
				// Until a film box has been created the number of image boxes is unknown, so the
				// upper bound is only checked once a film is open.
				if (!newFilm) {
					// Equal to Count is accepted: the next PrintImage then increments past the
					// last box and fails when indexing the image box lists.
					if (value > imageBoxInstanceUids.Count) throw new DicomException((ErrorContext)null, 420);
				}
				position = value;
			}
		}

		/// <summary>
		/// The DicomAssociation object associated with the print
		/// </summary>        
		public DicomAssociation Connection {
			get { return connection; }
			private set { connection = value; }
		}

		/// <summary>
		/// Print images in color (Basic Color) or grayscale (Basic Grayscale).  Colour and BitDepth properties determine the type of image passed when printing an image.
		/// </summary>        
		public bool Colour {
			get { return colour; }
			set {
				// The meta SOP class is negotiated in Open, so switching colour mode on an open
				// connection is refused.
				if (Connection != null && Connection.isOpen) throw new DicomException(514);
				colour = value;
			}
		}

		/// <summary>
		/// Number of bits per grayscale image passed when an image is printed.  12 is the default.  If Colour is set to true, this property is ignored.
		/// </summary>        
		public int BitDepth {
			get { return bitDepth; }
			set { bitDepth = value; }
		}

		#endregion

		#region Methods
		/// <summary>
		/// Open a connection to the printer.
		/// </summary>
		/// <param name="Node">Printer DNS name or static IP</param>        
		/// <param name="Port">Printer port</param>
		/// <param name="CallingAE">The calling Application Entity string.  Can be blank (but preferably set)</param>
		/// <param name="CalledAE">The called Application Entity string expected by the printer.  Can be blank on some printers</param>
		public void Open(string Node, int Port, string CallingAE, string CalledAE) {
			DicomDataSet a;
			// Closing first prints any partly filled film from an earlier connection before a new
			// association replaces it.
			Close();
			Connection = new DicomAssociation();
			DicomContextCollection b = Connection.RequestedContexts;
			// Annotation boxes are negotiated alongside the print meta class so AddAnnotation data
			// can be sent on the same association.
			b.Add(MetaSOPClass);
			b.Add(DicomUIDs.SOPClasses.BasicAnnotationBox);
			
			Connection.Open(Node, Port, CallingAE, CalledAE);
			// MetaSOPClass is read again here, so it reflects Colour; Colour cannot change once
			// Connection is set.
			Connection.MetaSOPClass = MetaSOPClass;
			a = new DicomDataSet(ValidationTypes.None);
			Connection.NGet(DicomUIDs.SOPClasses.Printer, DicomUIDs.WellKnownInstances.Printer, a);
			CheckStatus("Failed to Get Printer Object");
			Printer = Connection.ReturnedIdentifier;
			Connection.NCreate(DicomUIDs.SOPClasses.BasicFilmSession, "", Session);
			CheckStatus("Failed to Create Film Session");		
			filmSessionUid = Connection.LastInstanceUID;
		}

		/// <summary>
		/// Close the connection and finalize the print job.
		/// </summary>        
		public void Close() {
			if (Connection != null) {
				PrintFilm();
				Connection.Close();
			}
			position = 0;
		}

		/// <summary>
        /// Print a DicomImage as a basic color image or basic grayscale image based on the value of DicomPrint.Colour.
		/// </summary>
		/// <param name="Image">Input image</param>        
		/// <param name="Raw">Determines whether or not the image is sent as is.</param>
		/// <param name="UseLabels">Determines whether or not to use the image labels.</param>
		public void PrintImage(DicomImage Image, bool Raw, bool UseLabels) {
			DicomImage b;
			DicomDataSet c;
			DicomAttribute d;
			DicomDataSetCollection e;
			string f;
			string g;
			if (Connection == null || !Connection.isOpen) throw new DicomException((ErrorContext)null, 438);
			if (newFilm) {
				newFilm = false;
				// The film box must reference the film session created in Open before N-CREATE.
				FilmBox.AddReferencedSop(Keyword.ReferencedFilmSessionSequence, DicomUid.FromString(DicomUIDs.SOPClasses.BasicFilmSession.Value), DicomUid.FromString(filmSessionUid));
				Connection.NCreate(DicomUIDs.SOPClasses.BasicFilmBox, "", FilmBox);
				CheckStatus("Failed to Create Film Box");				
				filmBoxUid = Connection.LastInstanceUID;
				c = Connection.ReturnedIdentifier;
				e = c.GetAttributeByKeyword(Keyword.ReferencedImageBoxSequence).ToDataSetCollection();
				// A film box without image boxes cannot take any image, so a missing or empty
				// sequence is treated as an error.
				if (e == null) throw new DicomException((ErrorContext)null, 419);
				if (e.Count <= 0) throw new DicomException((ErrorContext)null, 419);
				// A NextPosition set before the film box existed could not be range-checked, so
				// any value beyond the returned image box count falls back to the first box.
				if (position >= e.Count) position = 0;
				imageBoxInstanceUids.Clear(); imageBoxClassUids.Clear();
				foreach (DicomDataSet h in e) {
					f = h.GetAttributeByKeyword(Keyword.ReferencedSOPInstanceUID).String;
					imageBoxInstanceUids.Add(f);
					g = h.GetAttributeByKeyword(Keyword.ReferencedSOPClassUID).String;
					imageBoxClassUids.Add(g);
				}
				d = c.GetAttributeByKeyword(Keyword.ReferencedBasicAnnotationBoxSequence);
				if (d.Exists) {
					if (d.sequence != null) {
						DicomDataSetCollection e2 = d.ToDataSetCollection();
						if (e2.Count > 0) {
							if (Annotations.Count > 0) {
								// Annotations are matched to the printer's annotation boxes by
								// collection order, not by AnnotationPosition; extra boxes or
								// extra annotations are left unused.
								for (int h = 0; h < e2.Count; h++) {
									if (h < Annotations.Count) {
										f = e2[h].GetAttributeByKeyword(Keyword.ReferencedSOPInstanceUID).ToString();
										DicomDataSet i = Annotations[h];
										// The association's meta SOP class is switched to the
										// annotation class for this N-SET and restored straight
										// after, so later image N-SETs use the print meta class
										// again.
										Connection.MetaSOPClass = DicomUIDs.SOPClasses.BasicAnnotationBox;
										Connection.NSet(DicomUIDs.SOPClasses.BasicAnnotationBox, f, i);
										CheckStatus("Failed to Send Annotation Data (N-SET)");
										Connection.MetaSOPClass = MetaSOPClass;
									}
								}
							}
						}
					}
				}
			}
			b = Image;
			if (!Raw) {
				// Colour images are converted to 8 bits with 3 samples; greyscale ones to BitDepth
				// bits with 1 sample.
				b = Image.PrinterImage(colour ? 8 : BitDepth, colour ? 3 : 1, UseLabels, 1.0f, new Rectangle(), false);
			}
			// Positions sent to the printer are 1-based while NextPosition counts from 0, so the
			// increment turns the 0-based slot into the 1-based ImageBoxPosition.
			position++;
			ImageBox.AddUInt16(Keyword.ImageBoxPosition, (UInt16)position);
			if (colour) { 
				ImageBox.AddSequenceItem(Keyword.BasicColorImageSequence, b.DataSet); 
			} else { 
				ImageBox.AddSequenceItem(Keyword.BasicGrayscaleImageSequence, b.DataSet); 
			}
			// position was pre-incremented, so index position - 1 is the image box just filled;
			// after a film box with 4 boxes and NextPosition = 2, this sends to the third box
			// (ImageBoxPosition 3).
			g = imageBoxInstanceUids[position - 1];
			f = imageBoxClassUids[position - 1];
			Connection.NSet(f, g, ImageBox);
			CheckStatus("Failed to Send DicomImage Data (N-SET)");
			// A full film prints automatically, which also resets position and sets newFilm so the
			// next PrintImage creates a fresh film box.
			if (position >= imageBoxInstanceUids.Count) {
				PrintFilm();
			}
		}

		///<summary>
		/// Print the film.  Used when the user has manually positioned images.
		///</summary>
		public void PrintFilm() {
			DicomDataSet a;
			// Both operands are always evaluated here; a film with no image sent yet (position 0)
			// is not printed or deleted.
			if ((Connection != null) & (position != 0)) {
				a = new DicomDataSet(ValidationTypes.None);
				Connection.NAction(DicomUIDs.SOPClasses.BasicFilmBox, filmBoxUid, 1, a);
				CheckStatus("Failed to Print Film");
				Connection.NDelete(DicomUIDs.SOPClasses.BasicFilmBox, filmBoxUid);
				CheckStatus("Failed to Delete Film Box");
			}		
			// The reset runs even without a connection or a printed film, so Close and Open always
			// start from the first position of a new film.
			position = 0;
			newFilm = true;
			imageBoxInstanceUids.Clear();
			imageBoxClassUids.Clear();
		}

		/// <summary>
		/// Check to see if the last command had any problems and report
		/// </summary>
		/// <param name="Message">The error message to be thrown</param>
		public void CheckStatus(string Message) {
			string str;
			int stat = Connection.LastStatus;
			// Status 0 is success; warning statuses are only logged, and anything else throws with
			// the given message.
			if (stat == 0) return;
			if (!GraphicsHelper.IsWarningStatus(stat)) {
				throw new DicomException((ErrorContext)null, 421, Message, stat);
			}
			str = string.Format("Warning code received during printing: {0:G}.  Status code=0x{1:X}", Message, stat);
			Logger.LogDirection(null, Phase.First, LogLevel.L_WARN, str);
		}

		/// <summary>
		/// Add a predefined annotation to the next page to be printed.
		/// </summary>        
		/// <param name="AnnotationID">The number of the BASIC_ANNOTATION_BOX (1, 2, 3...) on the printer to display annotation.</param>
		/// <param name="AnnotationString">An annotation to be displayed</param>
		public void AddAnnotation(int AnnotationID, string AnnotationString) {
			int i;
			int b = Annotations.Count - 1;
			DicomDataSet c;
			DicomAttribute d;
			
			// Walking backwards keeps the remaining indices valid while matching entries are
			// removed, so any earlier annotation for the same box is replaced.
			while (b >= 0) {
				c = Annotations[b];
				d = c.GetAttributeByKeyword(Keyword.AnnotationPosition);
				if ((d.ExistsWithValue)) {
					i = d.GetFirstUInt16();
					if (i == AnnotationID) {
						Annotations.Remove(c);
					}
				}
				b--;
			}
			DicomDataSet a = new DicomDataSet(ValidationTypes.None);
			a.AddUInt16(Keyword.AnnotationPosition, (UInt16) AnnotationID);
			a.AddText(Keyword.TextString, AnnotationString);
			Annotations.Add(a);
			
		}
		#endregion
	}

}
