using System;
using System.ComponentModel;
using WelroVo.Exceptions;

namespace WelroVo.Enums
{
/// <summary>
    /// Values for graphic label types
    /// </summary>
    public enum LabelType : int
    {
        Text = 0,
        /// <summary>
        /// Each value is fixed in the code, so labels stored as integers keep their meaning if
        /// members are reordered.
        /// </summary>
        Ellipse = 1,
        Rectangle = 2,
        Line = 3,
        PolyLine = 4,
        Polygon = 5,
        Bitmap = 6,
        Special = 7,
        Arc = 8,
        Arrow = 10,
        Ruler = 11,
		Image = 12,
		Formatted = 16,
		/// <summary>
		/// Values 9 and 13 to 15 are skipped, so the numbers do not run on without gaps.
		/// </summary>
		ReferenceLine = 17,
		CustomFormatted = 18
    }

    /// <summary>
    /// Types of WelroVo licenses
    /// </summary>
    public enum LicenseTypes
    {
        Full,
        Developer,
        Trial,
        Demo
    }

    /// <summary>
    /// WelroVo licensed function flags
    /// </summary>
    [Flags]
    public enum LicensedFunctions : int
    {
        Viewer = 0x1,
        Read = 0x2,
        Write = 0x4,
        Initiator = 0x8,
        Acceptor = 0x10,
		QuerySCP = 0x20,
		NormalisedSCP = 0x40
    }

    /// <summary>
    /// Logging categories
    /// </summary>
    [Flags]
    public enum LogLevel
    {
        L_ERROR = 0x1,
        L_WARN = 0x2,
        L_LOG = 0x4,
        L_DETAILED = 0x8,
        L_ELEMENTSIN = 0x10,
		L_ELEMENTSOUT = 0x20,
        L_LIMITEDBYTESIN = 0x40,
        L_LIMITEDBYTESOUT = 0x80,
        L_ALLBYTESIN = 0x100,
        L_ALLBYTESOUT = 0x200,
		L_JPIP = 0x400,
		/// <summary>
		/// The value 0x800 is skipped, so no level uses that bit.
		/// </summary>
		L_CODEC = 0x1000,
		L_DEBUG = 0x2000,
		L_CACHE = 0x4000,
		L_PROFILE = 0x8000
	}

	/// <summary>
	/// Mask modes
	/// </summary>
	public enum MaskMode
	{
		None,
		AverageSubtraction,
		TimeDifference,
		Minimum,
		Maximum,
		ReverseTimeDifference
	}

    public enum ParseOptions
    {
        /// <summary>
        /// Create a DicomException if an error occurs
        /// </summary>
        ParseThrow = 0,
        /// <summary>
        /// Don't create a DicomException if an error occurs
        /// </summary>
        ParseNoThrow,
        /// <summary>
        /// Always create String value types
        /// </summary>
        String,
        /// <summary>
        /// Always create String value types, and don't
        /// create a DicomException if an error occurs
        /// </summary>
        ParseNoThrowAsString
    }

	/// <summary>
	/// Defines an image plane for image manipulations
	/// </summary>
	public enum Plane
	{
		Unchanged = 0,
		Axial,
		Coronal,
		Sagittal
	}

	/// <summary>
	/// Standard GSPS presentation state functions
	/// </summary>
	[Flags]
	public enum PresentationStateFeatures
	{
		ModalityTransform = 0x01,
		VoiTransform = 0x02,
		PresentationTransform = 0x04,
		TextAnnotations = 0x08,
		GraphicAnnotations = 0x10,
		DisplayArea = 0x20,
		SpatialTransform = 0x40,
		Shutters = 0x80,
		Overlays = 0x100,
		Masking = 0x200,
		Gamma = 0x400,
		/// <summary>
		/// All is 0xffff, which sets every defined bit from 0x01 to 0x400 and also bits that have
		/// no named feature, so a test for equality with All needs exactly 0xffff.
		/// </summary>
		All = 0xffff
	}

	/// <summary>
	///Progression methods for progressive
	/// </summary>
	public enum Progression : byte
	{
	    /// <summary>
	    /// Layer, Resolution, Component, Precinct
	    /// </summary>
	    LRCP = 0,
	    /// <summary>
	    /// Resolution, Layer, Component, Precinct
	    /// </summary>
		RLCP,
		/// <summary>
		/// Resolution, Position, Component, Layer
		/// </summary>
		RPCL,
		/// <summary>
		/// Position, Component, Resolution, Layer
		/// </summary>
		PCRL,
		/// <summary>
		/// Component, Position, Resolution, Layer
		/// </summary>
		CPRL
	}
	
    public enum ProgressiveStatus : int
	{
        NotStarted = 0,
        Incomplete,
        RequiredResolution,
		WholeImage
	}
	
    public enum QueryLevel : int
    {
        /// <summary>
        /// Levels are numbered from PATIENT at 1 down to FRAME at 5, so a larger value means a
        /// finer level.
        /// </summary>
        NONE = 0,
        PATIENT = 1,        
        STUDY = 2,
        SERIES = 3,
        IMAGE = 4,
        /// <summary>
        /// IMAGE and INSTANCE share the value 4, so converting 4 back to a name or a string may
        /// give either one, and a switch cannot have a case for both.
        /// </summary>
        INSTANCE = 4,
		FRAME = 5
    }
	
    public enum QueryRoot : int
    {
		None = 0,
		
        Patient = 1,
		
        Study = 2,
		
        /// <summary>
        /// Values run 0, 1, 2, 4, 9, 10, 11, 12 with gaps, so they cannot be used as array indexes
        /// or checked as one continuous range.
        /// </summary>
        CompositeInstance = 4,

		/// <summary>
		/// "First, the Identifier shall be matched against all instances of the PATIENT entity ... ; then the STUDY entity ... ; and finally the SERIES , EQUIPMENT and FRAME OF REFERENCE entities ... ; but not against any entities subordinate to SERIES ...
		/// </summary>
        PatientStudyOnly = 9,

        ModalityWorklist = 10,

        GeneralPurposeWorklist = 11,

        UnifiedProcedureStep = 12
	}

	public enum RequestType : int
	{
		Display,
		Synchronous,
		Background
	}

	/// <summary>
    /// Type of bulkdata returned by retrieval
    /// </summary>
    public enum RetrieveType
    {
        Full,
        NoBulkData
    }

	public enum RotateState
	{
		[Obsolete("Use Normal Instead"), EditorBrowsable(EditorBrowsableState.Never)]
		doRotateNormal = 0,
		[Obsolete("Use Left Instead"), EditorBrowsable(EditorBrowsableState.Never)]
		doRotateLeft = 1,
		[Obsolete("Use Full Instead"), EditorBrowsable(EditorBrowsableState.Never)]
		doRotate180 = 2,
		[Obsolete("Use Right Instead"), EditorBrowsable(EditorBrowsableState.Never)]
		doRotateRight = 3,
		/// <summary>
		/// The obsolete doRotate names share the values 0 to 3 with these, so old and new names
		/// compare equal and code may use either.
		/// </summary>
		Normal = 0,
		Left = 1,
		Full = 2,
		Right = 3
	}

	public enum RotationBehaviour : int
	{
		FixedCentrePoint,
		BoundingBox
	}

	/// <summary>
	/// Where the ruler text will be centered from
	/// </summary>
	public enum RotationCentre : int
	{
		LabelCentre = 0,
		TextCentre = 1,
		AutoSizeCentre = 2,
		SpecifiedPoint = 3
	}

	public enum RotationMode
	{
		WithImage = 0,
		NoRotate,
		Default,
		CentreToRotationPoint
	}

	/// <summary>
	/// Graphic label ruler options
	/// </summary>
	[Flags]
	public enum RulerOptions : int
	{
		/// <summary>
		/// AlignNear is zero and so is the default when no alignment bit is set; AlignCentre and
		/// AlignFar are separate bits and can both be set at once.
		/// </summary>
		AlignNear = 0,
		AlignCentre = 0x1,
		AlignFar = 0x2,
		RoundToLarge = 0x4
	}

	/// <summary>
	/// Flags for each of the SOP class groups implemented in the class SopClasses
	/// </summary>
	[Flags]
	public enum SOPClassGroups : int
	{
		Services = 0x1,
		Images8Bit = 0x2,
		Images16Bit = 0x4,
		Images32Bit = 0x8,
		NonImageObjects = 0x10,
		Images1Bit = 0x20,
		TransferSyntax = 0x40,

		/// <summary>
		/// The bits 0x1 to 0x800 match UIDType bit for bit, so a value can be cast from one enum to
		/// the other for those bits.
		/// </summary>
		MetaSOPClass = 0x80,
		
		ApplicationContext = 0x100,

		WellKnownInstance = 0x200,

		FrameOfReference = 0x400,

		SopClass = 0x800,

		/// <summary>
		/// User1 to User3 and ImplicitVrOnly use bits above 0x800 that UIDType lacks, so these are
		/// lost if a value is treated as a UIDType.
		/// </summary>
		User1 = 0x1000,

		User2 = 0x2000,

		User3 = 0x4000,

		ImplicitVrOnly = 0x8000
	}

	public enum ScaleMode : int
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use Output Instead")]
		doLabelScaleOutput = 0,
		[Obsolete("Use Image Instead"), EditorBrowsable(EditorBrowsableState.Never)]
		doLabelScaleImage = 1,
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use Cell Instead")]
		doLabelScaleCell = 2,
		[Obsolete("Use Cell1000 Instead"), EditorBrowsable(EditorBrowsableState.Never)]
		doLabelScaleCell1000 = 3,
		/// <summary>
		/// Each obsolete doLabelScale name has the same value as the new name beside it, so stored
		/// or serialised values are unchanged by the rename.
		/// </summary>
		Output = 0,
		Image = 1,
		Cell = 2,
		Cell1000 = 3,
		Image3D = 4,
		[EditorBrowsable(EditorBrowsableState.Never)]
		Unspecified = 99
	}

	/// <summary>
	/// Label selection modes
	/// </summary>
	[Flags]
	public enum SelectMode : int
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use None Instead")]
		doSelectNone = 0,
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use Box Instead")]
		doSelectBox = 1,
		[Obsolete("Use BoxHandles Instead"), EditorBrowsable(EditorBrowsableState.Never)]
		doSelectBoxHandles = 2,
		[Obsolete("Use AllHandles Instead"), EditorBrowsable(EditorBrowsableState.Never)]
		doSelectAllHandles = 4,
		/// <summary>
		/// None is zero, so as a flag it cannot be tested with HasFlag, because every value
		/// contains it; test for equality with None instead.
		/// </summary>
		None = 0,
		Box = 1,
		BoxHandles = 2,
		AllHandles = 4
	}

	/// <summary>
	/// Shadow flags for graphical labels
	/// </summary>
	[Flags]
	public enum ShadowTypes : int
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use None Instead")]
		doShadowNone = 0,
		[Obsolete("Use TopLeft Instead"), EditorBrowsable(EditorBrowsableState.Never)]
		doShadowTopLeft = 1,
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use Top Instead")]
		doShadowTop = 2,
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use TopRight Instead")]
		doShadowTopRight = 4,
		[Obsolete("Use Right Instead"), EditorBrowsable(EditorBrowsableState.Never)]
		doShadowRight = 8,
		[Obsolete("Use BottomRight Instead"), EditorBrowsable(EditorBrowsableState.Never)]
		doShadowBottomRight = 0x10,
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use Bottom Instead")]
		doShadowBottom = 0x20,
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use BottomLeft Instead")]
		doShadowBottomLeft = 0x40,
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use Left Instead")]
		doShadowLeft = 0x80,
		[Obsolete("Use All Instead"), EditorBrowsable(EditorBrowsableState.Never)]
		doShadowAll = 0x100,
		/// <summary>
		/// The obsolete doShadow names keep the same bit values as these, so flags from old and new
		/// names can be combined freely.
		/// </summary>
		None = 0,
		TopLeft = 1,
		Top = 2,
		TopRight = 4,
		Right = 8,
		BottomRight = 0x10,
		Bottom = 0x20,
		BottomLeft = 0x40,
		Left = 0x80,
		/// <summary>
		/// All is its own bit, 0x100, not the union of the eight side bits, so setting every side
		/// does not equal All.
		/// </summary>
		All = 0x100
	}

	/// <summary>
	/// DICOM Status Codes
	/// </summary>
	/// <remarks>DICOM codes that are mutually exclusive in the context of different
	/// services do not appear more than once.
	/// However, the 'S' in 'Success' renders the capital forms of 'SUCCESS'and 'SUCCCESS' 
	/// ambiguous, so canonical 'Success' names are given preference.</remarks>
	public enum StatusCode
	{
		NoSuchAttribute            = 0x0105,
		InvalidAttributeValue      = 0x0106,
		AttributeListError	         = 0x0107,
		ProcessingFailure          = 0x0110,
		DuplicateSOPInstance       = 0x0111,
		NoSuchObjectInstance       = 0x0112, 
		NoSuchEventType            = 0x0113,
		NoSuchArgument             = 0x0114,
		InvalidArgumentValue       = 0x0115,
		AttributeValueOutOfRange   = 0x0116,
		InvalidObjectInstance		   = 0x117,		
		NoSuchSOPClass             = 0x0118,
		ClassInstanceConflict      = 0x0119,
		MissingAttribute					 = 0x120,
		MissingAttributeValue			 = 0x121,
		SOPClassNotSupported	       = 0x0122,
		NoSuchActionType           = 0x0123,
		DuplicateInvocation        = 0x0210,
		UnrecognizedOperation      = 0x0211,
		MistypedArgument           = 0x0212,
		ResourceLimitation         = 0x0213,
        /// <summary>
        /// Cancel is 0xFE00 and Success is 0, matching the status values named in StatusType.
        /// </summary>
        Cancel                     = 0xFE00,
        Success					   = 0
	}

	public enum StatusType : int {
		///<summary>Status type not published or directly evaluated</summary>
        Unknown,		
		///<summary>DICOM status Pending (0xff00)</summary>
        Pending,
		///<summary>The DICOM error statuses</summary> 
        Failure,
		///<summary>The DICOM warning statuses</summary> 
		Warning,
		///<summary>DICOM status Success (0x0000)</summary>
		Success,		
		///<summary>DICOM status Cancel (0xfe00)</summary>
		Cancel
	}
	
	[Flags]
	public enum StretchModes : int
	{
		/// <summary>
		/// Stretch to the surface only according to the overall image x and y exclusive scale factors
		/// </summary>
		NoStretch		= 0x00,
		/// <summary>
		/// StretchCentred is 0x15, the union of StretchTopLeft (0x10) and StretchTopRight (0x05),
		/// so a bit test for either of those also matches StretchCentred; compare whole values to
		/// tell the three apart.
		/// </summary>
		StretchCentred	= 0x10 + 0x4 + 0x01,
		StretchTopLeft	= 0x10,
		StretchTopRight	= 0x04 + 0x01,
		TrueSize		= 0x20,

		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Replaced by NoStretch")]
		None			= 0x00
	}

	public enum SubscribeTargetResource : int
	{
		Worklist = 0x1,
		FilteredWorklist = 0x2,
		Workitem = 0x3
	}

	[Flags]
	public enum UIDType : int
	{
		Service			= 0x1,
		Image8Bit		= 0x2,
		Image16Bit		= 0x4,
		Image32Bit		= 0x8,
		NonImageObject	= 0x10,
		Image1Bit		= 0x20,
		TransferSyntax	= 0x40,
		MetaSOPClass	= 0x80,
		ApplicationContext= 0x100,
		WellKnownInstance= 0x200,
		FrameOfReference= 0x400,
		SopClass		= 0x800
	}

	public enum UPSState
	{
		SCHEDULED,
		INPROGRESS,
		CANCELLED,
		COMPLETED
	}

	[Serializable]
	public enum UserIdentityResponseType : byte
	{
		NoResponseRequested = 0,
		PositiveResponseRequested = 1
	}

	[Serializable]
	public enum UserIdentityType : byte
	{
		UserName = 0x01,
		UserNameAndPassword = 0x02,
		Kerberos = 0x03,
		SamlAssertion = 0x04,
		JsonWebToken = 0x05
	}

	[Flags]
	[Obsolete("Use ValidateAll overload with ValidateOptions parameter for refined results")]
	public enum ValidationTypes : int
	{
		None               = 0x0,
		Basic              = 0x1,
		ForQuery           = 0x2,
		CharacterSet       = 0x4,
		IgnorePrivateAttributes = 0x8,
		IgnorePrivateSequences   = 0x10,
		DateRange					 = 0x20
	}

	public enum ViewerMode
	{
		Gdi,
		DirectX,
		/// <summary>
		/// The name that the test application's designer gives the GDI mode.
		/// </summary>
		StackMode = Gdi
	}

	public enum VoiLUTFunction : int
	{
		Linear=0,
		Sigmoid=1
	}

	public enum WaveletTransform : byte
	{
		Irreversible,
		Reversible,
		None
	}

	#region Workitem operations

	/// <summary>
	/// Workitem service operations
	/// </summary>
	public enum WorkItemOperation : int
	{
		None = 0,
		Create,
		Search,
		ChangeState,
		Update,
		/// <summary>
		/// Retreive keeps this spelling because changing a public member name would break code that
		/// uses it.
		/// </summary>
		Retreive,
		RequestCancellation,
		Subscribe,
		Unsubscribe,
		SuspendGlobalSubscription
	}
	#endregion
}
