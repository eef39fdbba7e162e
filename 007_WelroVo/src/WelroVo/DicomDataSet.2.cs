/*
 * Holds a set of attributes in a sorted list keyed by a uint, together with the transfer syntax
 * they were read in and settings for validation, caching and overrides. Every reading path ends in
 * Read(Stream): file, byte-array and URL input are turned into a stream, and the file, stream and
 * array constructors call the matching Read. Read(Stream) clears the list and lets a
 * StreamBackedSource fill this instance. The rest builds on that list: pixel access, removing
 * private attributes, resolving a colour from one of three attributes, and disposal.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Drawing;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.DicomCodecs;

namespace WelroVo
{
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {

    #region Fields

        /// <summary>
        /// Kept in ascending key order by the SortedList. CopyFrom can make two data sets share
        /// this same instance.
        /// </summary>
        private SortedList<uint, DicomAttribute> attributes = new SortedList<uint, DicomAttribute>();   
        internal string sourceName = "";   
        /// <summary>
        /// An empty string means no syntax has been recorded, and OriginalTS then reports Explicit
        /// VR Little Endian. SetTransferSyntax changes it and resets Decompressors at the same
        /// time.
        /// </summary>
        internal string ReadTransferSyntax = "";
        private CacheTypes cacheMode = DicomImage.DefaultCacheMode;   
        /// <summary>
        /// Interlocked.Increment on the shared static counter gives each instance its own number,
        /// even when instances are built on several threads at once. InternalID uses it.
        /// </summary>
        private readonly int instanceId = Interlocked.Increment(ref instanceCounter);
        internal ReaderWriterLock dataLock = new ReaderWriterLock();     
        private Dictionary<string, object> overrides = new Dictionary<string, object>();    
        private ValidationTypes validationMode = DefaultValidationTypes;      
        private readonly List<ChangeRecord> changeLog = new List<ChangeRecord>();   

        /// <summary>
        /// Pairs each spacing or shutter keyword with the SpacingKind that describes the form of
        /// its value.
        /// </summary>
        private readonly AttributeEntry[] attributeEntries =
        new[] {
			// spacing
			new AttributeEntry(Keyword.ImagerPixelSpacing, SpacingKind.DecimalString),
			new AttributeEntry(Keyword.DetectorElementSpacing, SpacingKind.DecimalString),
			new AttributeEntry(Keyword.PixelSpacing, SpacingKind.DecimalString),
			new AttributeEntry(Keyword.PixelAspectRatio, SpacingKind.IntegerString),
			new AttributeEntry(Keyword.ImagePlanePixelSpacing, SpacingKind.DecimalString),
			// shutters
	        new AttributeEntry(Keyword.CenterOfCircularShutter, SpacingKind.Arithmetic),
			new AttributeEntry(Keyword.VerticesOfThePolygonalShutter, SpacingKind.Arithmetic),
        };

        internal int bufferSize = 4096;

        #endregion

    #region Constructors

        internal DicomDataSet(ValidationTypes validationTypes)
        {
            ValidationTypes = validationTypes;
        }//DicomDataSet

        public DicomDataSet()     
        {
        }//DicomDataset

        /// <summary>
        /// Attributes are copied shallowly or deeply according to Deep, but ChildRecords is shared
        /// by reference. ValidationDataSet takes the original's owner field, not the original
        /// itself. If the original had no owner, the copy therefore validates against itself.
        /// </summary>
        public DicomDataSet(DicomDataSet Original, bool Deep)
        {

            CopyAttributes(Original, this, Deep, true);

            ChildRecords = Original.ChildRecords;
            sourceName = Original.sourceName;
            ValidationTypes = Original.ValidationTypes;
            ValidationDataSet = Original.owner;
        }//DicomDataSet

        public DicomDataSet(string Filename, ReadBehaviours ReadBehaviour = null)
        {
            Read(Filename, ReadBehaviour);
        }//DicomDataSet

        /// <summary>
        /// Attributes are added one at a time through Add, in the order the source yields them.
        /// </summary>
        internal DicomDataSet(IEnumerable<DicomAttribute> source)      
        {
            foreach (var loopVariable in source)
                Add(loopVariable);
        }//DicomDataSet

        #endregion

    #region Public Properties

        public string OriginalTS
        {
            get
            {
                // For example, a data set built in memory and never read reports Explicit VR
                // Little Endian here.
                if (ReadTransferSyntax=="")
                    return DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
                else
                    return ReadTransferSyntax;
            }
        }

        #endregion

        internal void SetTransferSyntax(string transferSyntax)
        {
            ReadTransferSyntax = transferSyntax;
            Decompressors = null;
        }

        public DicomDataSet(System.IO.Stream Stream, ReadBehaviours ReadBehaviour = null)
        {
            Read(Stream, ReadBehaviour);
        }//DicomDataSet

        public DicomDataSet(byte[] Array, ReadBehaviours ReadBehaviour = null)
        {
            Read(Array, ReadBehaviour);
        }//DicomDataSet

        public ValidationTypes ValidationTypes
        {
            get
            {
                return validationMode;
            }
            set
            {
                validationMode = value;
            }
        }//ValidationTypes

        /// <summary>
        /// When no owner is set, validation uses this data set itself.
        /// </summary>
        public DicomDataSet ValidationDataSet { get { return owner ?? this; } set{owner = value;}}
     
        /// <summary>
        /// The list is cleared first, so reading replaces the current contents rather than merging
        /// into them. Read options are replaced only when a non-null ReadBehaviours is given.
        /// Whether the stream can seek is passed on to the source.
        /// </summary>
        public void Read(Stream Stream, ReadBehaviours ReadBehaviour = null)
        {
            LicenseGuard.EnsureReadLicensed();
            attributes.Clear();

            StreamBackedSource ReaderWriter = new StreamBackedSource(Stream, false, Priority2.Lowest, Stream.CanSeek, null);

            if (ReadBehaviour != null)
                ReaderWriter.ReadOptions = ReadBehaviour;

            ReaderWriter.ReadSequenceItem(this, Priority2.Lowest);
        }//Stream

        public void Read(string FileName, ReadBehaviours ReadBehaviour = null)
        {
            Logger.LogDirection(null, Priority2.Lowest, LogLevel.L_LOG, "Reading from file: " + FileName);
            // FileShare.Read lets other readers open the file at the same time. The using block
            // closes the file even if parsing throws.
            using (FileStream FS = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Read(FS, ReadBehaviour);
            }
        }//Filename

        public void Read(byte[] Array, ReadBehaviours Behaviour = null)
        {
            // Wraps the given array in a stream and parses it with the same behaviours.
            using (MemoryStream MS = new MemoryStream(Array))
            {
                Read(MS, Behaviour);
            }
        }//Array

        public void ReadURL(string URL)
        {
            using (WebClient WC = new WebClient())
            {
                // The whole resource is downloaded into memory before parsing starts, and default
                // read behaviours are used.
                Read(WC.DownloadData(URL), null);
            }
        }//URL

    #region Public Methods

        /// <summary>
        /// The getter reads every frame. The setter stores the array as an Implicit VR Little
        /// Endian pixel attribute, and when Planes is 3 it also sets PhotometricInterpretation to
        /// RGB.
        /// </summary>
        public Array RawPixels
        {
            get
            {
                return Pixels.ReadAllFrames(this);
            }
            set
            {
                Add(new DicomAttribute(this, PixelDataReader.CreateFromObject(value, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian, this, false)));
                if (Planes == 3)
                    Add(Keyword.PhotometricInterpretation, "RGB");
            }
        }//RawPixels

        /// <summary>
        /// Returns null in two cases: when Pixels is not a FragmentCodec, and when opening the
        /// frame throws. In the second case the error is logged.
        /// </summary>
        public Stream GetPixelStream(int Frame)
        {
            try
            {
                if (Pixels is FragmentCodec)
                    return ((FragmentCodec)Pixels).OpenFrameStream(Frame, this);
            }
            catch (Exception EE)
            {
                Logger.Log(null, LogLevel.L_ERROR, "Error getting pixel stream- " + EE.Message);
            }
            return null;
        }//GetPixelStream

        public Dictionary<string, object> Overrides
        {
            get
            {
                return overrides;
            }
            set
            {
                overrides = value;
            }
        }//Overrides

        /// <summary>
        /// Holds the monitor on this instance for the whole scan. LockTaken makes sure Exit runs
        /// only if Enter actually took the lock.
        /// </summary>
        public void RemovePrivateAttributes()
        {
            DicomAttribute ToTest;
            DicomDataSet ThisLocked = this;
            bool LockTaken = false;
            try
            {
                Monitor.Enter(ThisLocked, ref LockTaken);

                // The loop runs from the last index down, so removing an attribute never shifts an
                // index that has not been visited yet.
                for (int Index = Count - 1; Index >= 0; Index--)
                {
                    ToTest = this[Index];
                    if (ToTest.IsPrivate)
                        Remove(ToTest.Group, ToTest.Element);
                }

            }
            finally
            {
                if (LockTaken)
                    Monitor.Exit(ThisLocked);
            }
        }//RemovePrivateAttributes

        /// <summary>
        /// Only the attributes are cleared. The transfer syntax, overrides and validation settings
        /// stay as they were.
        /// </summary>
        public void Clear()
        {
            attributes.Clear();
        }//Clear

        #endregion

    #region Internal Methods

        protected void CopyFrom(DicomDataSet source)
        {
            // The source's list is shared, not copied, so later changes to either data set show up
            // in both.
            attributes = source.attributes;
            SetTransferSyntax(source.ReadTransferSyntax);
        }//CopyFrom

        /// <summary>
        /// The first attribute that has a value decides the colour: the Lab keyword first, then the
        /// palette keyword, then the gray keyword. If none has a value, defaultColour is returned.
        /// All three paths yield 16-bit channels, which are reduced to 8 bits at the end.
        /// </summary>
        internal Color ResolveColor(Keyword labKeyword, Keyword paletteKeyword, Keyword grayKeyword, Color defaultColour)
        {
            ushort red, green, blue;

            if (this[labKeyword].ExistsWithValue)
            {
                var values = this[labKeyword].GetUInt16Array();
                var ps = DicomUtilities.CreateFloatArray(values.Length);
                // Scales L from 0–65535 to 0–100. For example, 65535 gives 100.
                ps[0] = values[0] / 655.35f;
                // Maps 0–65535 onto roughly −128 to 127. For example, 32896 gives 0, 0 gives −128,
                // and 65535 gives about 127.0.
                ps[1] = ((values[1] - 32896) * 128 / 32896f);
                ps[2] = ((values[2] - 32896) * 128 / 32896f);

                int[] rgb = DicomGlobal.ColourConverter.CIELabToRGB(ps);
                red = (ushort)rgb[0];
                green = (ushort)rgb[1];
                blue = (ushort)rgb[2];
            }
            else if (this[paletteKeyword].ExistsWithValue)
            {
                var palette = this[paletteKeyword].GetUInt16Array();
                red = palette[0];
                green = palette[1];
                blue = palette[2];
            }
            else if (this[grayKeyword].ExistsWithValue)
            {
                red = green = blue = this[grayKeyword].GetFirstUInt16();
            }
            else
                return defaultColour;

            // Dividing by 256 keeps the high byte of each channel. For example, 65535 gives 255
            // and 32768 gives 128.
            return Color.FromArgb(255, (byte)(red / 256), (byte)(green / 256), (byte)(blue / 256));
        }//ResolveColor

        internal string InternalID
        {
            // For example, instance number 7 gives "#7#".
            get { return "#" + instanceId + "#"; }
        }

        #endregion

        /// <summary>
        /// Monochrome sets one sample per pixel. Colour sets three samples and also the standard
        /// planar configuration.
        /// </summary>
        internal void SetPhotometric(bool monochrome)
        {
            if (monochrome)
            {
                Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
                Add(Keyword.SamplesPerPixel, 1);
            }
            else
            {
                Add(Keyword.PhotometricInterpretation, "RGB");
                Add(Keyword.SamplesPerPixel, 3);
                SetPlanarConfiguration(PlanarConfigurations.Standard);
            }
        }//SetPhotometric

        internal void RemoveMatching(bool enabled)
        {
            GroupFilter filter = new GroupFilter();
            filter.Enabled = enabled;
            filter.DataSet = this;

            // ToList collects the matching keywords before any removal, so the data set is not
            // changed while it is still being enumerated.
            foreach (Keyword keyword in this.Where(filter.MatchesGroupFilter).Select(DelegateCache.Instance.GetKeyword).ToList())
                Remove(keyword);
        }//RemoveMatching

    #region IDisposable Methods

        /// <summary>
        /// Releases the pixel data and frames, then clears the attributes. Any exception thrown
        /// during these steps is swallowed.
        /// </summary>
        public virtual void Dispose()
        {
            try
            {
                if (Pixels != null)
                    Pixels.Dispose();
                DisposeFrames();
                attributes.Clear();
            }
            catch { }
        }//Dispose

        #endregion

    #region Static Properties and Methods

        public static ValidationTypes DefaultValidationTypes
        {
            get
            {
                return DefaultValidation;
            }
            set
            {
                DefaultValidation = value;
            }
        }//DefaultValidationTypes

        internal bool HasValidationType(ValidationTypes validationType)
        {
            // True only when every bit of validationType is set. A zero argument therefore always
            // returns true.
            return (ValidationTypes & validationType) == validationType;
        }//HasValidationType

        #endregion

        public CacheTypes CacheMode
        {
            get
            {
                return cacheMode;
            }
            set
            {
                // Each change of cache mode is logged with the identifier, when there is one.
                Logger.Log(null, LogLevel.L_CACHE, Identifer?.ToString() + "CacheMode = " + value);
                cacheMode = value;
            }
        }//CacheMode

        internal static DicomDataSet CreateBasic()
        {
            // A data set made here has only Basic validation set, instead of the default
            // validation types.
            return new DicomDataSet(ValidationTypes.Basic);
        }//CreateBasic

    }//Class DicomDataSet


}//Namespace
