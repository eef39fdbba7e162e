/*
 * Defines the library's public enumerations, most of them backed by int and a few by byte. Plain
 * enums select a single case, while those marked Flags give each member its own bit so members can
 * be combined with | and tested with &. Several enums keep old "do"-prefixed members that share
 * values with the current names and are hidden from the editor with EditorBrowsable(Never), so
 * code that still uses them compiles with an obsolete warning and compares equal to the new names.
 */
namespace WelroVo.Enums
{
	// Enums
	public enum LabelType			        : int { Text=0,Ellipse, Rectangle, Line, PolyLine, Polygon, Bitmap, Special, Arc, Arrow=10, Ruler, Image, Formatted=16,ReferenceLine };
	public enum LicenseTypes		        : int { Full = 0, Developer, Trial, Demo };
	/// <summary>
	/// Each function has its own bit, so a set of functions is their OR, for example Read|Write is
	/// 6.
	/// </summary>
	[System.Flags] public enum LicensedFunctions: int { Viewer=1, Read=2, Write=4, Initiator=8, Acceptor=16,QuerySCP=32,NormalisedSCP=64};  
	/// <summary>
	/// Levels are separate bits and combine, for example L_ERROR|L_WARN|L_LOG is 7; no member uses
	/// the value 2048.
	/// </summary>
	[System.Flags] public enum LogLevel  : int { L_ERROR = 1, L_WARN = 2, L_LOG = 4, L_DETAILED = 8, L_ELEMENTSIN = 16, L_ELEMENTSOUT = 32, L_LIMITEDBYTESIN = 64, L_LIMITEDBYTESOUT = 128, L_ALLBYTESIN = 256, L_ALLBYTESOUT = 512, L_JPIP = 1024,	L_CODEC = 4096, L_DEBUG = 8192, L_CACHE = 16384,	L_PROFILE=32768 };
	public enum MaskMode			        : int { None=0,AverageSubtraction,TimeDifference,Minimum,Maximum };
	public enum Plane					    : int { Unchanged,Axial,Coronal,Sagittal};
	/// <summary>
	/// All is 0xFFFF, which covers the low 16 bits and so includes every member above, the highest
	/// of which is 1024.
	/// </summary>
	[System.Flags] public enum PresentationStateFeatures: int {ModalityTransform=1,VoiTransform=2,PresentationTransform=4,TextAnnotations=8,GraphicAnnotations=16,DisplayArea=32, SpatialTransform=64, Shutters=128,Overlays=256,Masking=512,Gamma=1024,All=0x0000FFFF};
	/// <summary>
	/// Byte-backed with implicit values 0 to 4; default(Progression) is LRCP.
	/// </summary>
	public enum Progression: byte {LRCP=0,RLCP,RPCL,PCRL,CPRL};
    public enum ProgressiveStatus   : int { NotStarted=0, Incomplete, RequiredResolution, WholeImage };
    /// <summary>
    /// INSTANCE is an alias for IMAGE, so both are 4 and ToString on 4 may return either name.
    /// </summary>
    public enum QueryLevel          : int { NONE=0, PATIENT=1, STUDY=2, SERIES=3, IMAGE=4, INSTANCE=IMAGE, FRAME=5 };
    /// <summary>
    /// The values are explicit and have gaps, so casting an int such as 3 gives an unnamed value.
    /// </summary>
    public enum QueryRoot           : int { None=0, Patient=1, Study=2, CompositeInstance=4,PatientStudyOnly=9, ModalityWorklist=10, GeneralPurposeWorklist=11 };  
    public enum RetrieveType        : int { Full=0, NoBulkData};  
    public enum RequestType : int { Display=0, Synchronous ,Background }
	/// <summary>
	/// The obsolete members take implicit values 0 to 3 in order, which match Normal, Left, Full
	/// and Right, so old and new names are interchangeable.
	/// </summary>
	public enum RotateState			        : int {
	    [System.Obsolete("Use Normal Instead"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] doRotateNormal,
	    [System.Obsolete("Use Left Instead"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] doRotateLeft,
	    [System.Obsolete("Use Full Instead"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] doRotate180,
	    [System.Obsolete("Use Right Instead"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] doRotateRight,
	    Normal=0, Left=1, Full=2, Right=3 };
	public enum RotationBehaviour           : int { FixedCentrePoint, BoundingBox };
	public enum RotationCentre              : int { LabelCentre, TextCentre, AutoSizeCentre, SpecifiedPoint };
	public enum RotationMode                : int { WithImage, NoRotate, Default, CentreToRotationPoint };
	/// <summary>
	/// AlignNear is 0, so HasFlag(AlignNear) is true for every value; alignment uses the low two
	/// bits, and RoundToLarge adds bit 4, for example AlignFar|RoundToLarge is 6.
	/// </summary>
	[System.Flags] public enum RulerOptions : int { AlignNear = 0x00, AlignCentre = 0x01, AlignFar=0x02,  RoundToLarge = 0x04 };  
    /// <summary>
    /// User2 and User3 follow User1 as 102 and 103, and ImplicitVrOnly is 8 even though it is
    /// declared after them.
    /// </summary>
    public enum SOPClassGroups : int { Services = 0, Images8Bit = 1, Images16Bit = 2, Images32Bit = 3, NonImageObjects = 4, Images1Bit = 5, User1=101, User2, User3, ImplicitVrOnly=8}
	/// <summary>
	/// The obsolete names take 0 to 3, matching Output to Cell1000, and Image3D continues the count
	/// as 4; Unspecified is 99 and hidden from the editor.
	/// </summary>
	public enum ScaleMode			        : int {
	    [System.Obsolete("Use Output Instead"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] doLabelScaleOutput,
	    [System.Obsolete("Use Image Instead"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] doLabelScaleImage,
	    [System.Obsolete("Use Cell Instead"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] doLabelScaleCell,
	    [System.Obsolete("Use Cell1000 Instead"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] doLabelScaleCell1000,
	    Output=0, Image=1, Cell=2, Cell1000=3, Image3D,
	    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] Unspecified=99 };
    /// <summary>
    /// The modes are bits, so Box|AllHandles gives 5.
    /// </summary>
    [System.Flags] public enum SelectMode	: int {
        [System.Obsolete("Use None Instead"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] doSelectNone=0,
        [System.Obsolete("Use Box Instead"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] doSelectBox=1,
        [System.Obsolete("Use BoxHandles Instead"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] doSelectBoxHandles=2,
        [System.Obsolete("Use AllHandles Instead"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] doSelectAllHandles=4,
        None=0, Box=1, BoxHandles=2, AllHandles=4};
	/// <summary>
	/// Each direction has its own bit, and All is a separate bit of 256, not the OR of the eight
	/// directions, which would be 255.
	/// </summary>
	[System.Flags] public enum ShadowTypes  : int {
	    [System.Obsolete("Use None Instead"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] doShadowNone=0,
	    [System.Obsolete("Use TopLeft Instead"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] doShadowTopLeft=1,
	    [System.Obsolete("Use Top Instead"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] doShadowTop=2,
	    [System.Obsolete("Use TopRight Instead"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] doShadowTopRight=4,
	    [System.Obsolete("Use Right Instead"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] doShadowRight=8,
	    [System.Obsolete("Use BottomRight Instead"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] doShadowBottomRight=16,
	    [System.Obsolete("Use Bottom Instead"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] doShadowBottom=32,
	    [System.Obsolete("Use BottomLeft Instead"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] doShadowBottomLeft=64,
	    [System.Obsolete("Use Left Instead"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] doShadowLeft=128,
	    [System.Obsolete("Use All Instead"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] doShadowAll=256,
	                                  None=0,TopLeft=1,Top=2,TopRight=4,Right=8,BottomRight=16,Bottom=32,BottomLeft=64,Left=128,All=256};
    /// <summary>
    /// The codes are explicit hex values; MistypedArgument's 0x212 equals 0x0212, and Success is 0.
    /// </summary>
    public enum StatusCode          : int   { NoSuchAttribute=0x0105, InvalidAttributeValue=0x0106,AttributeListError=0x0107,ProcessingFailure=0x0110,DuplicateSOPInstance=0x0111, NoSuchObjectInstance=0x0112,  NoSuchEventType=0x0113, 
                                                NoSuchArgument = 0x0114, InvalidArgumentValue = 0x0115, AttributeValueOutOfRange = 0x0116, InvalidObjectInstance = 0x0117, NoSuchSOPClass = 0x0118, ClassInstanceConflict = 0x0119, 
                                                MissingAttribute = 0x0120, MissingAttributeValue = 0x0121, SOPClassNotSupported = 0x0122, NoSuchActionType = 0x0123, DuplicateInvocation = 0x0210,UnrecognizedOperation = 0x0211, MistypedArgument = 0x212, 
                                                ResourceLimitation = 0x0213,Cancel=0xFE00,Success=0x0000 };
    /// <summary>
    /// These are sequential from Unknown=0, so StatusType.Success is 4 while StatusCode.Success is
    /// 0, and the two cannot be cast into each other.
    /// </summary>
    public enum StatusType          : int   { Unknown=0,Pending,Failure,Warning, Success, Cancel };
    /// <summary>
    /// StretchCentred is 0x15, which includes StretchTopLeft's 0x10 bit, so HasFlag(StretchTopLeft)
    /// is also true for StretchCentred.
    /// </summary>
    [System.Flags] public enum StretchModes: int   {NoStretch = 0x00, StretchCentred = 0x15, StretchTopLeft = 0x10, TrueSize = 0x20,
        [System.Obsolete("Replaced by NoStretch"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)] None=0x00};
    /// <summary>
    /// The first six values reuse the numbers 0 to 5 of SOPClassGroups.
    /// </summary>
    public enum UIDType             : int   { Service = 0, Image8Bit = 1, Image16Bit = 2, Image32Bit = 3, NonImageObject = 4, Image1Bit = 5, TransferSyntax = 10, MetaSOPClass = 11, ApplicationContext = 12, WellKnownInstance = 13, FrameOfReference = 14 };  
    public enum UserIdentityResponseType : byte { NoResponseRequested = 0x00, PositiveResponseRequested = 0x01 };
    public enum UserIdentityType    : byte { UserName = 0x01, UserNameAndPassword = 0x02, Kerberos = 0x03 };
    /// <summary>
    /// The options combine, for example Basic|CharacterSet is 5.
    /// </summary>
    [System.Flags] public enum ValidationTypes: int  {None=0,Basic=1,ForQuery=2,CharacterSet=4,IgnorePrivateAttributes=8,IgnorePrivateSequences=16,DateRange=32};
    public enum ViewerMode                  : int   { Gdi=0, DirectX=1 };
    public enum VoiLUTFunction              : int   { Linear=0, Sigmoid=1 };
    /// <summary>
    /// None is 2, so default(WaveletTransform) is Irreversible, not None.
    /// </summary>
    public enum WaveletTransform: byte {Irreversible,Reversible,None};
}
