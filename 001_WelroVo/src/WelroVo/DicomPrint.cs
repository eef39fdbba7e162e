using System;
using System.Drawing;
using System.Collections.Generic;
using WelroVo.Enums;
using DicomUIDs = WelroVo.DicomUIDs;

namespace WelroVo
{
	/// <summary>
	/// Container for Printing functionality
	/// </summary>
	public class DicomPrint
	{
	    
	    #region Private Fields
    
	    private	object	    mTag;				// Data Object
	    private	List<string>	mImageUIDs;			// SOP Instance UIDs of the images contained within this film sheet
	    private	List<string>	mImageClassUIDs;	// SOP Class UIDs of the images contained within this film sheet
	    private	string	    mFilmBoxUID;		// The SOP Instance UID that the printer has given this film sheet
	    private	string	    mSessionUID;		// The SOP Instance UID that the printer has given this film SESSION
	    private	int         mImageCount;		// The number of images received by PrintImage.
	    private	bool	    mFirstPrint;		// Is this the first print of this print container
	    private	DicomAssociation mAssoc;		// The Association to the Print service provider
	    private bool        mColor;             // Whether the printed images are in colour or greyscale
	    private int         mBits;              // The desired bit-depth to which the images should be printed by the Print Service Provider (PSP) (BPP)
	    
        DicomDataSet mSession;
        DicomDataSet mPrinter;
        DicomDataSet mFilmBox;
        DicomDataSet mImageBox;
    	
        DicomDataSetCollection mAnnotations;
	    #endregion
	    
	    
	    
	    #region Manipulation
	    /// <summary>
	    /// Sets or returns the User-Defined Data object		
	    /// </summary>
	    public object Tag {
	        
		    set  {
			    mTag = value;
		    }
		    get  {
			    return (mTag);
		    }

	    } // End Tag Property
	    
        #endregion


        #region Constructor

        /// <summary>
        /// Creates a new, empty DicomPrint object.  
        /// 
        /// Use the DicomPrint object to set up all print parameters then 
        /// call the <code>Open</code> method to open a printing session to the 
        /// print service provider.  Then, call the <code>PrintImage</code> method 
        /// for each image you wish to print.  Properties such as <code>FilmSize</code>
        /// and <code>Format</code> are set directly on the DicomPrint object.
        /// </summary>
        public DicomPrint()
        {
            mFilmBox		= new DicomDataSet(Enums.ValidationTypes.Basic);
            mSession		= new DicomDataSet(Enums.ValidationTypes.Basic);
            mPrinter		= new DicomDataSet(Enums.ValidationTypes.Basic);

            mAnnotations	= new DicomDataSetCollection();
            mImageBox		= new DicomDataSet(Enums.ValidationTypes.Basic);

            mImageClassUIDs 	= new List<string>();
            mImageUIDs			= new List<string>();
            mImageCount 			= 0;
            mFirstPrint			= true;
            mBits = 12;
            mColor = false;
            	
            Orientation	= "PORTRAIT";
            FilmSize = "" ;
            AnnotationFormat = "" ;
            Format = "STANDARD\\1,1";
            Copies = 1;
        }
        
        #endregion //Constructor

        /// <summary>
        /// Opens a connection to a print service provider.
        /// </summary>
        /// <param name="Node">The print service provider node</param>
        /// <param name="Port">The print service provider port number</param>
        /// <param name="CallingAE">The calling application entity title</param>
        /// <param name="CalledAE">The called (print service provider) application entity title</param>
        public void Open( string Node ,int Port , string CallingAE , string CalledAE )
        {
            
            // Any film still holding images is printed and the previous association closed before
            // a new one is set up, so reopening never leaves a half-filled sheet behind.
            this.Close();
            
            mAssoc = new DicomAssociation();
               
            // The context set here depends on Colour, which is why Colour cannot change once an
            // association exists.
            mAssoc.RequestedContexts.Add( MetaSOPClass );
            mAssoc.RequestedContexts.Add( DicomUIDs.SOPClasses.BasicAnnotationBox );
            
            mAssoc.Open( Node , Port , CallingAE , CalledAE );  
            // Set after Open so later N-operations default to the print meta SOP class negotiated
            // above.
            mAssoc.MetaSOPClass = MetaSOPClass;
            // Get the printer characteristics.
            DicomDataSet d;
            d = new DicomDataSet(Enums.ValidationTypes.None);

             
            // Reads the printer's status into Printer before any session is made; a failing status
            // throws from CheckStatus and no session is created.
            mAssoc.NGet( DicomUIDs.SOPClasses.Printer , DicomUIDs.WellKnownInstances.Printer , d);
            
            CheckStatus( "Failed to Get Printer Object" );
            
            mPrinter = mAssoc.ReturnedIdentifier;
                
            // An empty instance UID lets the printer assign one, which is read back from
            // LastInstanceUID.
            mAssoc.NCreate( DicomUIDs.SOPClasses.BasicFilmSession , "" , mSession );
            
            CheckStatus( "Failed to Create Film Session" );
            
            mSessionUID = mAssoc.LastInstanceUID;
                     
        }
        
        /// <summary>
        /// Closes the connection with the print service provider
        /// </summary>
        public void Close()
        {
            
            // Single-pass loop used as a block; break always runs on the first pass.
            while ( true )
            {
                if ( mAssoc != null )
                {
                    // Images already placed on the current sheet are printed before the
                    // association closes.
                    PrintFilm();
                    mAssoc.Close();
                }
                break;
            }
            
            mImageCount = 0 ;
            
        } // End Close() method

        /// <summary>
        /// Prints the specified image to the connected print service provider.
        /// </summary>
        /// <param name="Image">The image to print</param>
        /// <param name="Raw">Send only the pixel data for the image - no window/level transforms.</param>
        /// <param name="UseLabels">Use the image tags PresentationLUTShape, ModalityLUTSequence and VOILUTSequence to determine the window/leveling</param>
        public void PrintImage( DicomImage Image , bool Raw , bool UseLabels )
        {
            
            DicomImage     tImage;
            
            if ( mAssoc == null )
                throw(new DicomException(default(DicomCodec),438));
          
            // The film box is created lazily on the first image of each sheet; PrintFilm sets
            // mFirstPrint back to true so the next image starts a new sheet.
            if ( mFirstPrint )
            {
                
                mFirstPrint = false;
		        
                // The film box must reference the session created in Open, so Open has to succeed
                // before this runs.
                mFilmBox.AddReferencedImage( Keyword.ReferencedFilmSessionSequence , 
                                             DicomUid.FromText( DicomUIDs.SOPClasses.BasicFilmSession.Value ) , 
                                             DicomUid.FromText( mSessionUID ) ); 
                mAssoc.NCreate( DicomUIDs.SOPClasses.BasicFilmBox , "" , mFilmBox );
                
                CheckStatus( "Failed to Create Film Box" );
                
                mFilmBoxUID = mAssoc.LastInstanceUID;
	            
                DicomDataSet d = mAssoc.ReturnedIdentifier;
                    
                // The printer returns one image box per slot in the display format, e.g.
                // STANDARD\2,2 gives 4 boxes; this count decides when the sheet is full.
                DicomDataSetCollection imgSeq	= d.LookupAttribute( Keyword.ReferencedImageBoxSequence ).GetItemCollection() ;
                
                if ( imgSeq == null || imgSeq.Count <= 0 )
                    throw(new DicomException(default(DicomCodec),419));

                // A position set through NextPosition before the box existed could not be
                // range-checked then, so an out-of-range value restarts at the first box.
                if ( mImageCount >= imgSeq.Count )
                    mImageCount = 0;

	            // UIDs are rebuilt per film box because each new box gets fresh image box
	            // instances from the printer.
	            mImageUIDs.Clear();
	            mImageClassUIDs.Clear();
		        foreach ( DicomDataSet ds in imgSeq )
		        {
		            string sz = ds.LookupAttribute( Keyword.ReferencedSOPInstanceUID ).String;
		            mImageUIDs.Add( sz );
		            string vr = ds.LookupAttribute( Keyword.ReferencedSOPClassUID ).String;
		            mImageClassUIDs.Add( vr );
		        }
                                                
                DicomAttribute		    ncSeq = d.LookupAttribute( Keyword.ReferencedBasicAnnotationBoxSequence );
                
                if ( ncSeq.Exists )
                {

                    if ( ncSeq.SequenceItems != null )
                    {
                        // Set the Annotations
                        DicomDataSetCollection colItems			= ncSeq.GetItemCollection();
                        // Annotations are paired with annotation boxes by list order, not by
                        // AnnotationPosition; extra entries on either side are ignored.
                        if ( colItems.Count > 0 && mAnnotations.Count > 0 )
                        {
                            for ( int idx = 0 ; idx < colItems.Count && idx < mAnnotations.Count ; idx++ )
                            {
                                string szInstanceUID			= colItems[idx].LookupAttribute( Keyword.ReferencedSOPInstanceUID ).ToString();
                                DicomDataSet tDs				= mAnnotations[idx];
                                // The annotation N-SET must be sent under the annotation box
                                // class, then the print meta class is restored for the image
                                // N-SETs that follow.
                                mAssoc.MetaSOPClass				= DicomUIDs.SOPClasses.BasicAnnotationBox;
                                mAssoc.NSet( DicomUIDs.SOPClasses.BasicAnnotationBox , szInstanceUID , tDs );
                                
                                CheckStatus( "Failed to Send Annotation Data (N-SET)" );
                                
                                mAssoc.MetaSOPClass = this.MetaSOPClass;
                            }
                        }
                    }
                }
                
            }
            
            tImage			= Image;
            // Single-pass block: with Raw the image is sent unchanged, otherwise it is converted
            // for the printer.
            while ( true )
            {
                if ( Raw )
                    break;
                // Colour images are rendered at 8 bits with 3 samples per pixel; greyscale uses
                // BitDepth with 1 sample.
                tImage	= Image.PrinterImage( mColor ? 8 : mBits , mColor ? 3 : 1 , UseLabels , 1 , new Rectangle( 0 , 0 , 0 , 0 ) , false );
        
                break;
            }

            // Incremented before use, so ImageBoxPosition is 1-based while the UID lists are
            // 0-based: after the first image mImageCount is 1 and index 0 is used.
            mImageCount++;
            
            mImageBox.AddUShort( Keyword.ImageBoxPosition , (ushort)mImageCount );

            // Single-pass block choosing the colour or greyscale image sequence by the mode fixed
            // at Open.
            while ( true )
            {

                if ( mColor ) 
                { // Using Basic Color Image Sequence
                    mImageBox.AddItem( Keyword.BasicColorImageSequence , tImage.DataSet ) ;
                    break;
                }
                
                mImageBox.AddItem( Keyword.BasicGrayscaleImageSequence , tImage.DataSet ) ;

                break;
            }
            
            string szInstance	= mImageUIDs[mImageCount-1];
            string szSOPClass	= mImageClassUIDs[mImageCount-1];
            
            mAssoc.NSet( szSOPClass , szInstance , mImageBox );
            
            CheckStatus( "Failed to Send DicomImage Data (N-SET)" );

            // When the last box is filled the sheet is printed and cleared automatically, e.g. on
            // the fourth image of a 2x2 format.
            if ( mImageCount >= mImageUIDs.Count )
                PrintFilm();

        } // End PrintImage() method
        
        #region Properties
        
        /// <summary>
        /// Returns a DicomDataSet pointing to the Film Session
        /// </summary>
        public DicomDataSet Session 
        {
	        get { return mSession; }
        } //End Session Property
        
        /// <summary>
        /// Returns the correct meta SOP class object to use given the containers current operational
        /// mode.	
        /// </summary>
        public string MetaSOPClass 
        {
            
            get 
            {
                // The meta class follows Colour, so it stays the same for the life of an
                // association.
                return ( this.mColor ? DicomUIDs.MetaSOPClasses.BasicColorPrint : DicomUIDs.MetaSOPClasses.BasicGrayscalePrint );
            }
        
        } // End MetaSOPClass property
        
        /// <summary>
        /// Returns or sets the number of copies	
        /// </summary>
        public short Copies 
        {
            
            get 
            {
                // Number of copies is held as a string in the session data set and parsed back, so
                // the getter throws if the attribute holds no numeric text.
                return short.Parse(mSession.LookupAttribute( Keyword.NumberOfCopies).ToString());
            }
            
            set 
            {
                // Only takes effect if set before Open, since the session is created there from
                // mSession.
                mSession.AddString( Keyword.NumberOfCopies , value.ToString() );
            }
        
        } //End Copies Property

        /// <summary>
        /// Returns a DicomDataSet that contains all the printer status information	
        /// </summary>
        public DicomDataSet Printer 
        {
	        get { return mPrinter; }
        } //End Printer Property

        /// <summary>
        /// Returns the current Film Box DataSet.     	
        /// </summary>
        public DicomDataSet FilmBox 
        {
	        get { return mFilmBox; }
        } //End FilmBox Property

        /// <summary>
        /// Returns the current Image Box DataSet.
        /// </summary>
        public DicomDataSet ImageBox 
        {
	        get { return mImageBox; }
        } //End ImageBox Property
        
        /// <summary>
        /// Returns the annotation data
        /// </summary>
        public DicomDataSetCollection Annotations 
        {
	        get { return mAnnotations; }
        } //End Annotations Property
        
        #endregion
        
        #region Film Formatting Properties

        /// <summary>
        /// Sets the film size	
        /// </summary>
        /// <remarks>
        /// Valid values are:
        /// A3 \ A4 \ A5 \ A4/3 \ B4 \ B5 \ 8in x 14in x 
        /// 8in x 10in x 8in x 8 in 7in x 7in x 10in x 12in x
        /// /10in x 12in x 11in x 11in /14in x 14in x /14in x 17in x 18in x 24in x24in /24cm x 24cm x / 24cm x 30cm /
        /// </remarks>
        public string FilmSize
        {
            set
            {
                // Stored in the film box data set, which is sent when the first image of each
                // sheet creates the box; changes apply from the next sheet.
                this.mFilmBox.AddString( Keyword.FilmSizeID , value );
            }
            get
            {
                return mFilmBox.LookupAttribute( Keyword.FilmSizeID).ToString(); 
            }
        } // End FilmSize Property

        /// <summary>
        /// Sets the Orientation
        /// </summary>
        /// <remarks>Valid values for this are:\n 
        /// PORTRAIT\n 
        /// LANDSCAPE</remarks>
        public string Orientation 
        {
            set
            {
                this.mFilmBox.AddString( Keyword.FilmOrientation , value );
            }
            get
            {
                return mFilmBox.LookupAttribute( Keyword.FilmOrientation).ToString();
            
            }
        }

        /// <summary>
        /// Sets the display format of the images being displayed on the film	
        /// </summary>
        /// <remarks>
        /// The print format must be specified for every print operation.  
        /// The DICOM specification allows for any NxM image format.
        /// However most printers support only certain layouts.
        /// 
        /// Valid values for the image display format are:
        /// STANDARD\C,R, ROW\R, COL\C, n = 1, 2, 3 4, 5, 6, 7, 8, 9
        /// c = 1, 2, 3, 4, 5, 6, 7, 8,
        /// r = 1, 2, 3, 4, 5, 6, 7, 8, 
        /// s = 10, 12, 14, 16, 18, 20, 24, 25, 30, 35, 36
        /// c,r,s are integers that represent the number of columns and rows and the combined image size of the image format.
        ///
        /// e.g. STANDARD\1,1
        /// e.g. STANDARD\2,2
        /// e.g. STANDARD\3,3 
        /// 
        /// </remarks>
        public string Format
        {
            set
            {
                // This value decides how many image boxes the printer creates and so when a sheet
                // counts as full.
                this.mFilmBox.AddString( Keyword.ImageDisplayFormat , value ) ;
            }
            get
            {
                return this.mFilmBox.LookupAttribute( Keyword.ImageDisplayFormat).ToString(); 
            }
        } // End Format Property
        
        /// <summary>
        /// This specifies the desired format of the images to be sent to the print service provider.
        /// If true, images are sent as colour images, otherwise as greyscale images.
        /// 
        /// This cannot be changed once a connection has been opened.
        /// </summary>
        public bool Colour 
        {
        	get { return mColor; }
        	
        	set 
        	{
        	    // Changing mode after Open would mismatch the negotiated meta class, so it is
        	    // refused.
        	    if ( mAssoc != null )
        	        throw(new DicomException(514));
        	    mColor = value; 
        	} // End set
        	
        } // End Colour Property	
        
        /// <summary>
        /// The the desired bit-depth to which the images should be printed by the Print Service Provider (PSP).
        /// This only affects greyscale images.
        /// </summary>
        public int BitDepth
        {
            get { return mBits; }
            // Ignored in colour mode, where 8 bits are always used.
            set { mBits = value; }
        }
        
        /// <summary>
        /// Specifies the format of the annotation if annotations are sent to the print service provider
        /// </summary>
        public string AnnotationFormat
        {
            set
            {
                // An empty string removes the attribute instead of sending an empty value; the
                // getter then reports "" again.
                if ( value == "")
                {
                    this.mFilmBox.Remove( Keyword.AnnotationDisplayFormatID );
                }
                else
                {
                    this.mFilmBox.AddString( Keyword.AnnotationDisplayFormatID , value );
                }
            } // End Set
            
            get
            {
                DicomAttribute lq = mFilmBox.LookupAttribute(Keyword.AnnotationDisplayFormatID);
                if ( lq.ExistsWithValue )
                {
                    return lq.ToString();
                }
                else
                    return "";
            } // End Get

        } // End AnnotationFormat Property
        #endregion
        
        /// <summary>
        /// Forces the printing of the current film.  
        /// 
        /// This is called automatically when the current film sheet is full.
        /// </summary>
        public void PrintFilm()
        {
            DicomDataSet c;

            // Nothing is sent when no image has been placed, so calling this on an empty sheet or
            // with no association only resets state.
            if ( this.mAssoc != null && this.mImageCount != 0 )
            {
                c = new DicomDataSet(Enums.ValidationTypes.None);
                
                // Action type 1 asks the printer to print the film box.
                mAssoc.NAction( DicomUIDs.SOPClasses.BasicFilmBox , this.mFilmBoxUID , 1 , c );
                
                CheckStatus( "Failed to Print Film" );
                
                // The film box is deleted after printing so the next sheet gets a new box and new
                // image box UIDs.
                mAssoc.NDelete( DicomUIDs.SOPClasses.BasicFilmBox , this.mFilmBoxUID );
                
                CheckStatus( "Failed to Delete Film Box" );
            }
        
    	    // Reset runs even if nothing was printed, so the next PrintImage always creates a
    	    // fresh film box.
    	    mImageCount		= 0;
    	    mFirstPrint		= true;
            mImageClassUIDs.Clear();
            mImageUIDs.Clear();
        
        } // End PrintFilm() method
        
        /// <summary>
        /// Returns or sets the postion for the next image or column
        /// </summary>
        public int NextPosition
        {
            set 
            {
	            // Single-pass blocks used as guards: negative values are always rejected.
	            while ( true )
	            {
		            if ( value >= 0 )
			            break;
		            throw(new DicomException(default(DicomCodec),420));
	            } // End While
	            // Upper bound is checked only once a film box exists; before that the box count is
	            // unknown and PrintImage range-checks it later.
	            while ( !mFirstPrint )
	            {
		            if ( value < mImageUIDs.Count )
	                    break;
		            throw(new DicomException(default(DicomCodec),420));
	            } // End While
	            // The value is the count of images already placed, so 0 puts the next image in box
	            // 1.
	            mImageCount = value;
            }
            get
            {
                return mImageCount;
            }
        } // End NextPosition Property
        
        #region Methods
        /// <summary>
        /// Called after each operation to check the returned status value.
        /// </summary>
        /// <param name="Message">A string that is appended to any error generated</param>
        public void CheckStatus( string Message )
        {
            
            int Status;
            Status = mAssoc.LastStatus;

            // Status 0 is success and nothing is logged.
            if ( Status == 0 )
                return;

            // Statuses that match are treated as warnings and logged; any other non-zero status
            // throws with Message attached.
            if ( !DicomUtilities.MatchesStatusCode( Status ) )
                throw( new DicomException( default(DicomCodec) , 421 , Message , Status )  );

            string szErrorString = String.Format("Warning code received during printing: {0:G}.  Status code=0x{1:X}", Message , Status );
            Logger.LogDirectional( null , LogCategory.None , LogLevel.L_WARN , szErrorString );
            
        } // End CheckStatus method.
        #endregion

        /// <summary>
        /// Adds an annotation to the film box.
        /// </summary>
        /// <param name="AnnotationID">The 'key' value for the annotation (as defined by AnnotationDisplayFormatID)</param>
        /// <param name="AnnotationString">The annotation string to send to the printer.   Valid DICOM character sets apply to this string.</param>
        public void AddAnnotation( int AnnotationID , string AnnotationString)
        {
            DicomDataSet	d;
            // Walks backwards so removing an entry does not shift the ones not yet visited.
            int		Count	= this.mAnnotations.Count - 1;
            while ( Count >= 0 )
            {
	            d = this.mAnnotations[Count];
	            DicomAttribute id = d.LookupAttribute( Keyword.AnnotationPosition );
	            if ( id.ExistsWithValue )
	            {
	                // An existing annotation at the same position is replaced rather than
	                // duplicated.
	                if ( id.GetUInt16Value() == AnnotationID )
	                {
	                    this.mAnnotations.Remove( d );
	                }
	            }
	            Count--;
            }

	        d = new DicomDataSet(Enums.ValidationTypes.None);
	        d.AddUShort( Keyword.AnnotationPosition , (ushort)AnnotationID );
	        d.AddString( Keyword.TextString , AnnotationString );
	        // Annotations are sent only when a new film box is created, so entries added mid-sheet
	        // apply from the next sheet.
	        this.mAnnotations.Add( d );
        }
        
        
        /// <summary>
        /// Returns the association used for printing
        /// </summary>
        public DicomAssociation Connection
        {
        	get { return mAssoc; }
        } // End Connection Property
	} // End class DicomPrint

} // End namespace WelroVo
