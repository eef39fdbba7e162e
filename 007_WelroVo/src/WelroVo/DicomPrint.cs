using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using WelroVo.Enums;

namespace WelroVo {
	/// <summary>
	/// Provides methods for sending images to a DICOM print server or film printer.
	/// </summary>
	public class DicomPrint {
		private string connectionFilmBox;
		private readonly List<string> sopClasses;
		private readonly List<string> sopInstances;

		private bool newFilm;
		private int nextPosition;
		private bool colour;
		private readonly DicomDataSet session;
		private DicomDataSet printer;
		private readonly DicomDataSet filmBox;
		private readonly DicomDataSet imageBox;
		private readonly DicomDataSetCollection annotations;
		private DicomAssociation connection;

		/// <summary>
		/// Initializes a new instance of the <see cref="DicomPrint"/> class.
		/// </summary>
		public DicomPrint() {
			filmBox = DicomDataSet.CreateBasic();
			session = DicomDataSet.CreateBasic();
			Printer = DicomDataSet.CreateBasic();
			annotations = new DicomDataSetCollection();
			imageBox = DicomDataSet.CreateBasic();
			sopInstances = new List<string>();
			sopClasses = new List<string>();
			nextPosition = 0;
			newFilm = true;
			BitDepth = 12;
			colour = false;
			Orientation = "PORTRAIT";
			FilmSize = "";
			AnnotationFormat = "";
			Format = "STANDARD\\1,1";
			Copies = 1;
		}

		/// <summary>
		/// Gets or sets an object associate with this DicomPrint object.
		/// </summary>
		/// <value>An object containing anything you wish to be associated
		/// with the DicomPrint object.</value>
		public object Tag { get; set; }

		/// <summary>
		/// Gets the Basic Film Session dataset. Modify this dataset
		/// to specify general Print Job information.
		/// </summary>
		/// <value>The <see cref="DicomDataSet"/> that holds Print Job information.</value>
		public DicomDataSet Session => session;

		/// <summary>
		/// Gets the Meta SOP Class used for printing. It is the Basic Color Print
		/// Meta SOP class when <see cref="Colour"/> is set, otherwise the
		/// Basic Grayscale Print Meta SOP class.
		/// </summary>
		/// <value>The Meta SOP Class</value>
		public string MetaSOPClass {
			get {
				if (colour) {
					return (string)DicomUIDs.MetaSOPClasses.BasicColorPrint;
				}
				return (string)DicomUIDs.MetaSOPClasses.BasicGrayscalePrint;
			}
		}

		/// <summary>
		/// Indicates the number of copies of one film that should be printed
		/// with this Basic Print Job.
		/// </summary>
		/// <value>A value between 1 and 99 that specifies the number of copies (default value is 1).</value>
		public short Copies {
			// This parses the stored NumberOfCopies text, so it throws if the Session attribute
			// has been set to a non-numeric value.
			get { return short.Parse(Session.GetAttributeByKeyword(Keyword.NumberOfCopies).ToString()); }
			set { Session.SetString(Keyword.NumberOfCopies, value.ToString()); }
		}

		/// <summary>
		/// Gets the Printer dataset returned by the printer when the connection was opened.
		/// </summary>
		/// <value>The <see cref="DicomDataSet"/> describing the printer.</value>
		public DicomDataSet Printer {
			get { return printer; }
			private set { printer = value; }
		}

		/// <summary>
		/// Gets the Basic Film Box dataset. Modify this dataset to specify
		/// the characteristics of the printed film(s). The value for the
		/// image display format must be in the <see cref="Format"/> property
		/// and not set in the <see cref="FilmBox"/> directly.
		/// </summary>
		/// <value>The <see cref="DicomDataSet"/> specifying the
		/// characteristics of the printed film(s).</value>
		public DicomDataSet FilmBox => filmBox;

		/// <summary>
		/// Gets the Basic Grayscale Image Box dataset. Modify this dataset to
		/// specify the characteristics of the images to be printed.
		/// </summary>
		/// <value>The <see cref="DicomDataSet"/> specifying characteristics
		/// of the images to be printed.</value>
		public DicomDataSet ImageBox => imageBox;

		/// <summary>
		/// Gets the collection of <see cref="DicomDataSet"/> objects holding information
		/// about the annotations to be printed.
		/// </summary>
		/// <value>The collection of <see cref="DicomDataSet"/> objects.</value>
		public DicomDataSetCollection Annotations => annotations;

		/// <summary>
		/// Indicates the size of the film to be printed.
		/// </summary>
		/// <value>A <see cref="string"/> containing the film size. It is recommended that one
		/// of the defined terms below be used but vendor defined values may be specified.
		/// 8INX10IN, 10INX12IN, 10INX14IN, 11INX14IN, 12INX12IN, 14INX14IN,
		/// 14INX17IN, 24CMX24CM, 24CMX30CM.
		/// </value>
		public string FilmSize {
			get { return FilmBox.GetAttributeByKeyword(Keyword.FilmSizeID).ToString(); }
			set { FilmBox.SetString(Keyword.FilmSizeID, value); }
		}

		/// <summary>
		/// Indicates the orientation of the images on the printed film.
		/// </summary>
		/// <value>A <see cref="string"/> containing the images orientation. It is strongly
		/// recommended that one of the defined terms below be used but vendor
		/// defined values may be set: PORTRAIT and LANDSCAPE.
		/// </value>
		public string Orientation {
			get { return FilmBox.GetAttributeByKeyword(Keyword.FilmOrientation).ToString(); }
			set { FilmBox.SetString(Keyword.FilmOrientation, value); }
		}

		/// <summary>
		/// A display format configuration string for the images to be printed
		/// on the film.
		/// </summary>
		/// <value>
		/// <p>A <see cref="string"/> containing the characteristics of images to be displayed
		/// on the film. This string is divided into two sections, the first dictating the format used
		/// to display the images and the second dictating the size of the images.</p>
		/// <p>The defined terms are:</p>
		/// <p>STANDARD\{columns},{rows} - where columns can be 1, 2, 3, 4, 5 or 6 and rows can be 1, 2, 3, 4, 5, 6, 7, 8, 9 or 10.</p>
		/// <p>ROW\{-list of rows-} - where list of rows is a comma separated list of any number of rows.</p>
		/// <p>COL\{-list of columns-} - where list of columns is a comma separated list of any number of columns.</p>
		/// <p>SLIDE[,{sorting format}]\{rows},{columns} - where rows is 1 or 2 and columns is 1.</p>
		/// <p>SUPERSLIDE[,{sorting format}]\{rows},{columns} - where rows is 1, 2 or 3 and column is 1.</p>
		/// <p>Vendors may extend this list by specifying their own configuration formats.</p>
		/// </value>
		public string Format {
			get { return FilmBox.GetAttributeByKeyword(Keyword.ImageDisplayFormat).ToString(); }
			set { FilmBox.SetString(Keyword.ImageDisplayFormat, value); }
		}

		/// <summary>
		/// Indicates the characteristics of the annotations that are to be printed with the images.
		/// </summary>
		/// <value>The <see cref="string"/> describing the annotation format.</value>
		public string AnnotationFormat {
			get {
				var a = FilmBox.GetAttributeByKeyword(Keyword.AnnotationDisplayFormatID);
				return a.ExistsWithValue ? a.ToString() : "";
			}
			set {
				// An empty string removes the attribute, and the getter returns "" when the
				// attribute is missing, so "" always means no annotation format.
				if (value == "") {
					FilmBox.Remove(Keyword.AnnotationDisplayFormatID);
				}
				else {
					FilmBox.SetString(Keyword.AnnotationDisplayFormatID, value);
				}
			}
		}

		/// <summary>
		/// Sets the position in the film after which the next image is to be printed.
		/// </summary>
		/// <value>The <see cref="int"/> specifying the where the next image is to be printed.</value>
		/// <remarks>By default the position is 0 and this causes the images to start
		/// in position 1 and then continue to be printed in consecutive positions. When all
		/// positions in the film have been used the film is printed and a new film is started.
		/// </remarks>
		public int NextPosition {
			get { return nextPosition; }
			set {
				// A position below 0 is always refused. A position beyond the current film's box
				// count is refused only while a film is in use; before the first image the box
				// count is not yet known, and PrintImage wraps an out-of-range value to 0.
				switch (true) {
					case true when value < 0:
						throw new DicomException((DicomDataCodec)null, 420);

					case true when value > sopInstances.Count && !newFilm:
						throw new DicomException((DicomDataCodec)null, 420);

					default:
						nextPosition = value;
						break;
				}
			}
		}

		/// <summary>
		/// Gets the <see cref="DicomAssociation"/> object for the connection to the printer.
		/// </summary>
		/// <value>The <see cref="DicomAssociation"/> object that was created
		/// when <see cref="Open"/> was called.</value>
		public DicomAssociation Connection => connection;

		/// <summary>
		/// Indicates whether colour images are to be printed.
		/// </summary>
		/// <value><b>True</b> if colour images are to be printed, otherwise <b>false</b>.</value>
		public bool Colour {
			get { return colour; }
			set {
				// The Meta SOP class is chosen from Colour when Open requests the presentation
				// contexts, so changing it on an open connection would not match the negotiated
				// contexts.
				if (connection != null && connection.isOpen) {
					throw new DicomException(514);
				}

				colour = value;
			}
		}

		/// <summary>
		/// Used to indicate the bit depth of the images when printed on a
		/// grayscale film. The default is 12 bits.
		/// </summary>
		/// <value>
		/// If colour is true this value is ignored and the printer is sent
		/// eight bit images.</value>
		public int BitDepth { get; set; }

		/// <summary>
		/// Open a print connection with the DICOM server specified and create the
		/// Basic Film Session SOP instance.
		/// </summary>
		/// <param name="Node">The IP address or TCP/IP node name of the DICOM server.</param>
		/// <param name="Port">The TCP/IP port number that the DICOM server is listening on.
		/// If set to 0, 104 is used.</param>
		/// <param name="CallingAE">Calling Application Entity title to be supplied in the
		/// request sent to the server.</param>
		/// <param name="CalledAE">Called Application Entity title or a <see cref="string"/> containing
		/// a comma separated list of titles to be supplied in the request properties sent to the server.</param>
		public void Open(string Node, int Port, string CallingAE, string CalledAE) {
			// Any earlier connection is closed first, which also prints a partly filled film from
			// it.
			Close();

			connection = new DicomAssociation();
			DicomContextCollection dcc = connection.RequestedContexts;

			// MetaSOPClass must be read after Colour is final; it decides both the negotiated
			// context and the class set on the connection.
			dcc.Add(MetaSOPClass);
			dcc.Add((string)DicomUIDs.SOPClasses.BasicAnnotationBox);

			connection.Open(Node, Port, CallingAE, CalledAE);
			connection.MetaSOPClass = MetaSOPClass;
			DicomDataSet request = new DicomDataSet(ValidationTypes.None);
			// The Printer N-GET uses the well-known printer instance; its status is checked before
			// the returned dataset is kept.
			connection.NGet((string)DicomUIDs.SOPClasses.Printer, (string)DicomUIDs.WellKnownInstances.Printer, request);
			CheckStatus("Failed to Get Printer Object");
			Printer = connection.ReturnedIdentifier;

			connection.NCreate((string)DicomUIDs.SOPClasses.BasicFilmSession, "", Session);
			CheckStatus("Failed to Create Film Session");
			connectionFilmSession = connection.LastInstanceUID;
		}

		private string connectionFilmSession;

		/// <summary>
		/// Close a print connection with the DICOM server.
		/// </summary>
		public void Close() {
			if (connection != null) {
				// Any images already placed on the current film are printed before the association
				// is released.
				PrintFilm();
				connection.Close();
			}

			nextPosition = 0;
		}

		/// <summary>
		/// Send an image to the printer and print it when it has been filled with images.
		/// </summary>
		/// <param name="Image">The <see cref="DicomImage"/> object containing the image to be printed.</param>
		/// <param name="Raw">If <b>true</b> the data set of the Image is sent as it is; if <b>false</b>
		/// a printer image is rendered from the Image and sent.</param>
		/// <param name="UseLabels">if <b>true</b> the DICOM image label string is used on the printed output; if <b>false</b> the DICOM image label string is not used.</param>
		public void PrintImage(DicomImage Image, bool Raw, bool UseLabels) {
			if (connection == null || !connection.isOpen) {
				throw new DicomException((DicomDataCodec)null, 438);
			}

			switch (newFilm) {
				case true:
					newFilm = false;
					// Each new film box must reference the film session created in Open, so this
					// needs connectionFilmSession to have been set by a successful Open.
					FilmBox.AddReference(Keyword.ReferencedFilmSessionSequence, DicomUid.Parse(DicomUIDs.SOPClasses.BasicFilmSession.Value), DicomUid.Parse(connectionFilmSession));
					connection.NCreate((string)DicomUIDs.SOPClasses.BasicFilmBox, "", FilmBox);
					CheckStatus("Failed to Create Film Box");
					connectionFilmBox = connection.LastInstanceUID;
					DicomDataSet dicomDataSet = connection.ReturnedIdentifier;
					// The printer answers the film box creation with one referenced image box per
					// position in the chosen Format; these UIDs are the only targets for image
					// N-SETs on this film.
					DicomDataSetCollection refImgBoxSeq = dicomDataSet.GetAttributeByKeyword(Keyword.ReferencedImageBoxSequence).ToSequenceCollection();
					if (refImgBoxSeq == null) {
						throw new DicomException((DicomDataCodec)null, 419);
					}

					if (refImgBoxSeq.Count <= 0) {
						throw new DicomException((DicomDataCodec)null, 419);
					}

					while (true) {
						// A NextPosition left past the end of this film's boxes is wrapped to 0,
						// so printing restarts at position 1 instead of indexing past the lists.
						if (nextPosition >= refImgBoxSeq.Count) {
							nextPosition = 0;
						}

						// The lists are rebuilt from scratch so index i always holds the class and
						// instance UID of image box position i + 1.
						sopClasses.Clear();
						sopInstances.Clear();

						foreach (var ds in refImgBoxSeq) {
							var instanceUID = ds.GetAttributeByKeyword(Keyword.ReferencedSOPInstanceUID).String;
							sopInstances.Add(instanceUID);
							var classUID = ds.GetAttributeByKeyword(Keyword.ReferencedSOPClassUID).String;
							sopClasses.Add(classUID);
						}

						break;
					}

					DicomAttribute annBoxSeq = dicomDataSet.GetAttributeByKeyword(Keyword.ReferencedBasicAnnotationBoxSequence);

					if (annBoxSeq.Exists) {
						if (!Equals(annBoxSeq.sequence, null)) {
							var items = annBoxSeq.ToSequenceCollection();

							if (items != null) {
								// A printer returning no annotation boxes leaves the case here, so
								// the user's annotations are not sent for this film.
								if (items.Count <= 0) {
									break;
								}

								// An empty annotation list ends this case early; the images of the
								// new film are still sent below.
								if (Annotations.Count <= 0) {
									break;
								}

								var sopInst = 0;
								// Annotations are paired with the printer's annotation boxes by
								// index; whichever list is shorter decides how many are sent, and
								// the extra entries on the other side are ignored.
								while (sopInst < items.Count && sopInst < Annotations.Count) {
									var instUID = items[sopInst].GetAttributeByKeyword(Keyword.ReferencedSOPInstanceUID).ToString();
									var dds = Annotations[sopInst];
									// The N-SET to an annotation box is sent under the Basic
									// Annotation Box class, and the print Meta SOP class is put
									// back straight after so that later image box calls go out
									// under it.
									connection.MetaSOPClass = (string)DicomUIDs.SOPClasses.BasicAnnotationBox;
									connection.NSet((string)DicomUIDs.SOPClasses.BasicAnnotationBox, instUID, dds);
									CheckStatus("Failed to Send Annotation Data (N-SET)");
									connection.MetaSOPClass = MetaSOPClass;
									sopInst++;
								}
							}
						}
					}

					break;

				default:
					break;
			}

			var bitmap = Image;

			if (!Raw) {
				// Colour output is always rendered at 8 bits with 3 samples, so BitDepth only
				// affects grayscale films; for example BitDepth 12 gives 12-bit, 1-sample images.
				bitmap = Image.PrinterImage(colour ? 8 : BitDepth, colour ? 3 : 1, UseLabels, 1f, default(Rectangle), false);
			}

			// Positions are 1-based: with nextPosition 0 the first image goes to box position 1
			// and uses list entry 0.
			nextPosition++;
			imageBox.SetUShort(Keyword.ImageBoxPosition, (ushort)nextPosition);

			if (colour) {
				imageBox.AddSequenceItem(Keyword.BasicColorImageSequence, bitmap.DataSet);
			}
			else {
				imageBox.AddSequenceItem(Keyword.BasicGrayscaleImageSequence, bitmap.DataSet);
			}

			var sop = sopInstances[nextPosition - 1];
			var sopClass = sopClasses[nextPosition - 1];
			connection.NSet(sopClass, sop, imageBox);

			CheckStatus("Failed to Send DicomImage Data (N-SET)");

			// Once the last position is used the film is printed and reset, so the next call
			// starts a new film box.
			if (nextPosition >= sopInstances.Count) {
				PrintFilm();
			}
		}

		/// <summary>
		/// Send the current contents of the film to the printer and start a new film.
		/// </summary>
		public void PrintFilm() {
			if (connection != null) {
				// A nextPosition of 0 means no image was placed on the current film, so no print
				// or delete is sent for an empty film box.
				if (nextPosition != 0) {
					DicomDataSet dds = new DicomDataSet(ValidationTypes.None);
					connection.NAction((string)DicomUIDs.SOPClasses.BasicFilmBox, connectionFilmBox, 1, dds);
					CheckStatus("Failed to Print Film");
					connection.NDelete((string)DicomUIDs.SOPClasses.BasicFilmBox, connectionFilmBox);
					CheckStatus("Failed to Delete Film Box");
				}
			}

			// The state is reset even with no connection, so the next PrintImage creates a fresh
			// film box.
			nextPosition = 0;
			newFilm = true;
			sopInstances.Clear();
			sopClasses.Clear();
		}

		/// <summary>
		/// Checks the status of the last operation on the connection, logging warnings
		/// and throwing a <see cref="DicomException"/> on failure.
		/// </summary>
		/// <param name="Message">The description of the operation used in the log or the exception.</param>
		public void CheckStatus(string Message) {
			// Status 0 is success. Codes that DicomUtilities treats as transient are logged as
			// warnings and the operation goes on; any other code throws with the operation message
			// and status.
			switch (connection.LastStatus) {
				case 0:
					break;

				default:
					if (!DicomUtilities.IsTransientCode(connection.LastStatus)) {
						throw new DicomException((DicomDataCodec)null, 421, Message, connection.LastStatus);
					}

					var err = string.Format("Warning code received during printing: {0:G}.  Status code=0x{1:X}",
					  Message, connection.LastStatus);
					Logger.LogDirection(null, Priority2.Lowest, LogLevel.L_WARN, err);
					break;
			}
		}

		#region annotations
		/// <summary>
		/// Add an annotation to the list of annotations to be printed.
		/// </summary>
		/// <param name="AnnotationID">An ID number to be applied to the annotation.
		/// This is used to replace an existing annotation.</param>
		/// <param name="AnnotationString">A <see cref="string"/> containing the text
		/// of the annotation.</param>
		/// <remarks>Any existing annotations with the same ID are removed and the new annotation
		/// is added to the end of the list.</remarks>
		public void AddAnnotation(int AnnotationID, string AnnotationString) {
			// The loop runs backwards so removing an item does not shift the items still to be
			// checked. Every annotation with the same position is removed, not just the first.
			for (int i = Annotations.Count - 1; i >= 0; i--) {
				DicomDataSet dds = Annotations[i];
				DicomAttribute da = dds.GetAttributeByKeyword(Keyword.AnnotationPosition);

				if (da.ExistsWithValue) {
					if (da.GetFirstUInt16() == AnnotationID) {
						Annotations.Remove(dds);
					}
				}
			}

			DicomDataSet d = new DicomDataSet(ValidationTypes.None);
			// The ID is stored as the annotation position and cast to ushort, so values outside
			// 0..65535 wrap; for example 65537 is stored as 1.
			d.SetUShort(Keyword.AnnotationPosition, (ushort)AnnotationID);
			d.SetString(Keyword.TextString, AnnotationString);
			((Collection<DicomDataSet>)Annotations).Add(d);
		}
		#endregion
	}
}
