using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Drawing;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    /// <summary>
    /// Provides methods to access, modify, write, send and receive DICOM data sets.
    /// One of the main objects in the DO toolbox.
    /// </summary>
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {
        /// <summary>
        /// Patient name
        /// </summary>
        public string Name
        {
            get
            {
                return GetAttribute(Keyword.PatientName).String;
            }
            set
            {
                AddString(Keyword.PatientName, value);
            }
        }

        /// <summary>
        /// Patient ID
        /// </summary>
        public string PatientID
        {
            get
            {
                return GetAttribute(Keyword.PatientID).String;
            }
            set
            {
                AddString(Keyword.PatientID, value);
            }
        }

        /// <summary>
        /// Access number
        /// </summary>
        public string AccessionNumber
        {
            get
            {
                return GetAttribute(Keyword.AccessionNumber).String;
            }
            set
            {
                AddString(Keyword.AccessionNumber, value);
            }
        }

        /// <summary>
        /// Patient gender in DICOM format (M/F/O)
        /// </summary>
        public string Sex
        {
            get
            {
                object obj = GetAttribute(Keyword.PatientSex).Value;
                // A missing value gives an empty string rather than null.
                if (obj == null)
                    return "";
                else
                    return (string)obj;
            }
            set
            {
                AddString(Keyword.PatientSex, value);
            }
        }

        /// <summary>
        /// Patient date of birth as a System.DateTime
        /// </summary>
        public DateTime DateOfBirth
        {
            get
            {
                object obj = GetAttribute(Keyword.PatientBirthDate).Value;
                // A missing birth date is reported as DateTime.MinValue.
                if (obj == null)
                    return DateTime.MinValue;
                else
                    return (DateTime)obj;
            }
            set
            {
                Add(Keyword.PatientBirthDate, value);
            }
        }

        /// <summary>
        /// Study level UID
        /// </summary>
        public string StudyUID
        {
            get
            {
                return GetAttribute(Keyword.StudyInstanceUID).String;
            }
            set
            {
                AddString(Keyword.StudyInstanceUID, value);
            }
        }

        /// <summary>
        /// Series level UID
        /// </summary>
        public string SeriesUID
        {
            get
            {
                return GetAttribute(Keyword.SeriesInstanceUID).String;
            }
            set
            {
                AddString(Keyword.SeriesInstanceUID, value);
            }
        }

        internal void ResetPixelData()
        {
            // Pixels is reset before the pending attributes are cleared.
            if (Pixels != null)
                Pixels.Reset(this);
            pendingAttributes.Clear();
        }

        public string StudyDescription
        {
            get
            {
                return GetAttribute(Keyword.StudyDescription).String;
            }
            set
            {
                AddString(Keyword.StudyDescription, value);
            }
        }

        public string SeriesDescription
        {
            get
            {
                return GetAttribute(Keyword.SeriesDescription).String;
            }
            set
            {
                AddString(Keyword.SeriesDescription, value);
            }
        }

        /// <summary>
        /// Image unique identifier
        /// </summary>
        public string InstanceUID
        {
            get
            {
                return GetAttribute(Keyword.SOPInstanceUID).String;
            }
            set
            {
                AddString(Keyword.SOPInstanceUID, value);
            }
        }

        /// <summary>
        /// Object class of image (a UID)
        /// </summary>
        public string SOPClass
        {
            get
            {
                // When the directory-record offset attribute is present, the data set is reported
                // as a media storage directory whatever SOPClassUID holds.
                if (GetAttribute(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity).Exists)
                    return (string)DicomUIDs.SOPClasses.MediaStorageDirectory;
                return GetAttribute(Keyword.SOPClassUID).String;
            }
            set
            {
                AddString(Keyword.SOPClassUID, value);
            }
        }

        /// <summary>
        /// Remove an attribute from the data set
        /// </summary>
        /// <param name="Group"></param>
        /// <param name="Element"></param>
        public void Remove(int Group, int Element)
        {
            attributes.Remove(DicomAttribute.MakeTag((ushort)Group, (ushort)Element));
        }

        /// <summary>
        /// Remove an attribute from the data set
        /// </summary>
        /// <param name="Keyword"></param>
        public void Remove(Keyword Keyword)
        {
            // Splits the packed keyword into its high 16 bits (group) and low 16 bits (element).
            // The low half is obtained by shifting left 16 and then arithmetically right 16, so it
            // is sign-extended; the (ushort) cast in Remove(int, int) then restores the original
            // 16-bit value.
            Remove((int)(((uint)Keyword) >> 16), ((int)(uint)Keyword << 16) >> 16);
        }

        /// <summary>
        /// Send a data set to a remote node over a network
        /// </summary>
        /// <param name="Node"></param>
        /// <param name="Port"></param>
        /// <param name="CallingAE"></param>
        /// <param name="CalledAE"></param>
        /// <returns></returns>
        public int Send(string Node, int Port, string CallingAE, string CalledAE)
        {
            return Send(Node, Port, CallingAE, CalledAE, null);
        }

        /// <summary>
        /// Send a data set to a remote node over a network
        /// </summary>
        /// <param name="Node"></param>
        /// <param name="Port"></param>
        /// <param name="CallingAE"></param>
        /// <param name="CalledAE"></param>
        /// <param name="OfferedTS"></param>
        /// <returns></returns>
        public int Send(string Node, int Port, string CallingAE, string CalledAE, IEnumerable<string> OfferedTS)
        {
            using (DicomAssociation dassoc = new DicomAssociation())
            {
                // Offered transfer syntaxes are only passed on when at least one is given; a null
                // or empty list falls back to the default contexts for this SOP class.
                if (OfferedTS != null && OfferedTS.Count() > 0)
                    dassoc.RequestedContexts.Add(SOPClass, OfferedTS);
                else
                    dassoc.RequestedContexts.Add(SOPClass);
                // The association is opened before sending, and the status of the last response is
                // returned; the using block disposes of the association afterwards.
                dassoc.Open(Node, Port, CallingAE, CalledAE);
                dassoc.SendInstances(this);
                return dassoc.LastStatus;
            }
        }

        internal bool DataSetPresent
        {
            get
            {
                // CommandDataSetType 0x0101 means no data set follows the command; an absent tag
                // is treated the same way.
                return GetIntOrDefault(Keyword.CommandDataSetType, 0x0101) != 0x0101;
            }
        }

        internal int Bytes
        {
            get
            {
                // Bytes per sample, rounded up, e.g. 12 bits gives (12+7)/8 = 2.
                return (this.BitsAllocated + 7) / 8;
            }
        }

        internal bool ShouldBe422
        {
            get
            {
                // IndexOf must be greater than zero, so "422" only counts when it is not at the
                // very start of the string.
                return (this.EffectivePhotometricInterpretation.IndexOf("422") > 0);
            }
        }

        internal uint BasicExpandedFrameLengthInBits
        {
            get
            {
                // Columns * Rows * Planes * BitsAllocated, e.g. 512*512*1*16 = 4194304 bits. The
                // product is computed in int before the cast to uint.
                return (uint)(GetAttribute(Keyword.Columns).FirstInt16() * GetAttribute(Keyword.Rows).FirstInt16() * this.Planes * this.BitsAllocated);
            }
        }

        internal uint RequestedFrameLength(PixelRequest pr)
        {
            Size size = pr.GetScaledSize(this);
            // Uses the scaled size from the request rather than the stored Rows and Columns; the
            // bytes per sample round up in the same way as Bytes.
            return (uint)(size.Width * size.Height * this.Planes * ((this.BitsAllocated + 7) / 8));
        }

        internal uint ExpandedFrameLength
        {
            get
            {
                return (uint)(GetAttribute(Keyword.Columns).FirstInt16() * GetAttribute(Keyword.Rows).FirstInt16() * this.Planes * ((this.BitsAllocated + 7) / 8));
            }
        }

        internal uint NativeFrameLength
        {
            get
            {
                // With a photometric interpretation containing "422", the native frame is two
                // thirds of the expanded size, e.g. an expanded 300 bytes is stored as 300*2/3 =
                // 200 bytes.
                return (this.ShouldBe422 ? (ExpandedFrameLength * 2) / 3 : ExpandedFrameLength);
            }
        }

        /// <summary>
        /// Returns the number of frames represented in the data set.
        /// </summary>
        internal int FrameCount
        {
            get
            {
                try
                {
                    DicomAttribute da;
                    // The frame count is decoded once and cached; a cached value of zero or below
                    // triggers a fresh read of NumberOfFrames.
                    if (DecodedFrameCount <= 0)
                    {
                        da = GetAttribute(Keyword.NumberOfFrames);
                        if (!da.ExistsWithValue)
                            DecodedFrameCount = 1;
                        else
                            DecodedFrameCount = Math.Max(1, int.Parse(da.String));
                    }
                    return DecodedFrameCount;
                }
                catch { return 1; }
            }
            set
            {
                // NumberOfFrames is only written when the data set is or was multi-frame, so
                // setting 1 on a single-frame set adds no attribute, but going from many frames
                // back to 1 updates it.
                if (value > 1 || FrameCount > 1)
                    AddString(Keyword.NumberOfFrames, value.ToString());
                DecodedFrameCount = value;
            }
        }

        /// <summary>
        /// Number of bits allocated for a sample
        /// </summary>
        internal int BitsAllocated
        {
            get
            {
                // Default for BitsAllocated when the tag is absent is BitsStored rounded up to a
                // whole byte, e.g. BitsStored 12 gives (12+7)/8*8 = 16; with neither tag present
                // this is 8.
                int _BitsAllocated1 = (GetIntOrDefault(Keyword.BitsStored, 8) + 7) / 8 * 8;
                int _BitsAllocated2 = GetIntOrDefault(Keyword.BitsAllocated, _BitsAllocated1);
                switch (_BitsAllocated2)
                {
                    case 24:
                        // A positive "Treat24BitsAs8" setting makes a 24-bit allocation be
                        // reported as 8 bits, and a warning is logged each time this getter runs
                        // with that setting on.
                        if (DicomGlobal.GetRegWord("Treat24BitsAs8", 0) > 0)
                        {
                            LogWriter.LogMessage(null, LogLevel.L_WARN, "Treating 24 bit bpp as 8");
                            _BitsAllocated2 = 8;
                            break;
                        }
                        break;
                }
                return _BitsAllocated2;
            }
        }

        /// <summary>
        /// Number of significant bits within an allocated sample
        /// </summary>
        internal int BitsStored
        {
            get
            {
                return GetIntOrDefault(Keyword.BitsStored, BitsAllocated);
            }
        }

        internal int HighBit
        {
            get
            {
                return GetIntOrDefault(Keyword.HighBit, BitsAllocated - 1);
            }
        }

        /// <param name="FunctionalGroup"></param>
        /// <param name="FunctionalElement"></param>
        /// <param name="Frame">Frame number, starting at 1.</param>
        /// <returns>A DicomDataSet holding the first item of the macro from the SharedFunctionalGroup, or from the PerFrameFunctionalGroup if it is not shared. Returns null if it doesn't exist.</returns>
        public DicomDataSet FunctionalGroupDataSet(int FunctionalGroup, int FunctionalElement, int Frame)
        {
            DicomDataSet dsEval = null;
            DicomDataSetCollection qcolSharedFunctionalGroups = null, qcolFunctionalGroups = null;
            DicomDataSet dsFunctionalGroups;
            int _MissingPerFrameFunctionalGroupHandling;
            // The shared group is searched first, and the per-frame group is only consulted when
            // the shared group has no item for this macro.
            if (this[Keyword.SharedFunctionalGroupsSequence].ExistsWithValue)
            {
                qcolSharedFunctionalGroups = this[Keyword.SharedFunctionalGroupsSequence].Value as DicomDataSetCollection;
                if (qcolSharedFunctionalGroups.Count > 0 && qcolSharedFunctionalGroups[0][FunctionalGroup, FunctionalElement].Exists)
                    dsEval = (qcolSharedFunctionalGroups[0][FunctionalGroup, FunctionalElement].Value as DicomDataSetCollection)[0];
            }
            if (dsEval == null && this[Keyword.PerFrameFunctionalGroupsSequence].ExistsWithValue)
            {
                qcolFunctionalGroups = this[Keyword.PerFrameFunctionalGroupsSequence].Value as DicomDataSetCollection;
                // Frame is 1-based, so a per-frame sequence shorter than Frame has no item for
                // this frame. The "MissingPerFrameFunctionalGroupHandling" setting decides what
                // happens: 0 throws, 1 returns null, and 2 falls back to frame 1's item.
                if (qcolFunctionalGroups.Count < Frame)
                {
                    _MissingPerFrameFunctionalGroupHandling = DicomGlobal.GetRegWord("MissingPerFrameFunctionalGroupHandling", 0);
                    switch (_MissingPerFrameFunctionalGroupHandling)
                    {
                        case 0: throw new DicomException(713, Frame);
                        case 1: return null;
                        case 2: Frame = 1; break;
                    }
                }
                dsFunctionalGroups = qcolFunctionalGroups[Frame - 1];
                if (dsFunctionalGroups[FunctionalGroup, FunctionalElement].Exists)
                    dsEval = (dsFunctionalGroups[FunctionalGroup, FunctionalElement].Value as DicomDataSetCollection)[0];
            }
            return dsEval;
        }


        /// <param name="Macro"></param>
        /// <param name="Frame"></param>
        /// <returns>Null if PFFG/SFG does not exist.</returns>
        public DicomDataSet FunctionalGroupDataSet(Keyword Macro, int Frame)
        {
            return FunctionalGroupDataSet((int)DicomGlobal.GroupOf(Macro), (int)DicomGlobal.ElementOf(Macro), Frame);
        }

        /// <param name="FunctionalAttribute"></param>
        /// <param name="Frame">Frame number, starting at 1.</param>
        /// <param name="keyword"></param>
        /// <returns>An empty attribute if it doesn't exist in either location</returns>
        public DicomAttribute FunctionalGroupOrRootLevelAttribute(Keyword FunctionalAttribute, int Frame, Keyword keyword)
        {
            DicomDataSet dsPFFG = FunctionalGroupDataSet(FunctionalAttribute, Frame);
            // Once a functional group item exists, its value is returned even when the attribute
            // is absent there; the root level is only consulted when no item is found.
            if (dsPFFG != null)
                return dsPFFG[keyword];
            if (this[keyword].ExistsWithValue)
                return this[keyword];
            // An empty attribute is returned here rather than null, unlike the group and element
            // overload, which returns null.
            return DicomAttribute.NullAttribute;
        }

        /// <param name="FunctionalGroup"></param>
        /// <param name="FunctionalElement"></param>
        /// <param name="Frame">Frame number, starting at 1.</param>
        /// <param name="Group"></param>
        /// <param name="Element"></param>
        /// <returns>Null if it doesn't exist in either location</returns>
        public DicomAttribute FunctionalGroupOrRootLevelAttribute(int FunctionalGroup, int FunctionalElement, int Frame, int Group, int Element)
        {
            DicomDataSet dsPFFG = FunctionalGroupDataSet(FunctionalGroup, FunctionalElement, Frame);
            if (dsPFFG != null)
                return dsPFFG[Group, Element];
            if (this[Group, Element].ExistsWithValue)
                return this[Group, Element];
            return null;
        }
    }
}
