/*
 * Exposes common header fields of the data set as string and date properties that read through
 * GetAttributeByKeyword and write through AddText or Add. It also derives pixel layout values
 * (bits per sample, frame sizes in bits and bytes, frame count) from Rows, Columns, BitsAllocated
 * and related attributes. Send opens an association, proposes the data set's SOP class, transmits
 * this instance and returns the association's last status. Functional group lookup checks the
 * shared functional groups sequence before the per-frame item, and the attribute helpers combine
 * that lookup with root-level attributes, in differing order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace WelroVo
{
	public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
	{
		public string AccessionNumber
		{
			get
			{
				return GetAttributeByKeyword(Enums.Keyword.AccessionNumber).String;
			}
			set
			{
				AddText(Enums.Keyword.AccessionNumber, value);
			}
		}

		public string Sex
		{
			get
			{
				// Unlike the other string properties, this reads Value directly and returns an
				// empty string when it is null.
				var v = GetAttributeByKeyword(Enums.Keyword.PatientSex).Value;
				if (v == null) return "";
				return (string)v;
			}
			set
			{
				AddText(Enums.Keyword.PatientSex, value);
			}
		}
		public DateTime DateOfBirth
		{
			get
			{
				// A missing birth date yields DateTime.MinValue; a present value is cast, so it
				// must be stored as a DateTime.
				var v = GetAttributeByKeyword(Enums.Keyword.PatientBirthDate).Value;
				if (v == null)
					return DateTime.MinValue;
				return (DateTime)v;
			}
			set
			{
				Add(Enums.Keyword.PatientBirthDate, value);
			}
		}

		public string StudyUID
		{
			get
			{
				return GetAttributeByKeyword(Enums.Keyword.StudyInstanceUID).String;
			}
			set
			{
				AddText(Enums.Keyword.StudyInstanceUID, value);
			}
		}

		public string SeriesUID
		{
			get
			{
				return GetAttributeByKeyword(Enums.Keyword.SeriesInstanceUID).String;
			}
			set
			{
				AddText(Enums.Keyword.SeriesInstanceUID, value);
			}
		}
		/// <summary>
		/// Drops the planes that Pixels caches for this data set, then clears the change listeners.
		/// </summary>
		internal void ResetPixelState()
		{
			if (Pixels != null)
			{
				Pixels.PlaneCacheDelete(this);
			}
			changeListeners.Clear();
		}

		public string StudyDescription
		{
			get
			{
				return GetAttributeByKeyword(Enums.Keyword.StudyDescription).String;
			}
			set
			{
				AddText(Enums.Keyword.StudyDescription, value);
			}
		}

		public string SeriesDescription
		{
			get
			{
				return GetAttributeByKeyword(Enums.Keyword.SeriesDescription).String;
			}
			set
			{
				AddText(Enums.Keyword.SeriesDescription, value);
			}
		}

		public string InstanceUID
		{
			get
			{
				return GetAttributeByKeyword(Enums.Keyword.SOPInstanceUID).String;
			}
			set
			{
				AddText(Enums.Keyword.SOPInstanceUID, value);
			}
		}

		public string SOPClass
		{
			get
			{
				// A data set holding the root directory record offset is reported as a media
				// storage directory, whatever its SOPClassUID says.
				if (GetAttributeByKeyword(Enums.Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity).Exists)
					return DicomUIDs.SOPClasses.MediaStorageDirectory;
				return GetAttributeByKeyword(Enums.Keyword.SOPClassUID).String;
			}
			set
			{
				AddText(Enums.Keyword.SOPClassUID, value);
			}
		}
		public void Remove(int Group, int Element)
		{
			attributes.Remove(DicomAttribute.MakeTag((ushort)Group, (ushort)Element));
		}

		public void Remove(Enums.Keyword Keyword)
		{
			int group, element;
			// The keyword value carries the group in its high 16 bits and the element in its low
			// 16. For example, 0x00280010 gives group 0x0028 and element 0x0010; shifting left
			// then right clears the upper half.
			group = (int)((uint)Keyword >> 16);
			element = (int)((uint)Keyword << 16 >> 16);
			Remove(group, element);
		}
		public int Send(string Node, int Port, string CallingAE, string CalledAE)
		{
			return Send(Node, Port, CallingAE, CalledAE, null);
		}

		public int Send(string Node, int Port, string CallingAE, string CalledAE, IEnumerable<string> OfferedTS)
		{
			int result;
			using (DicomAssociation Assoc = new DicomAssociation())
			{
				// A null or empty transfer syntax list both propose the SOP class without an
				// explicit list.
				if (OfferedTS == null)
				{
					Assoc.RequestedContexts.Add(SOPClass);
				}
				else if (OfferedTS.Count() <= 0)
				{
					Assoc.RequestedContexts.Add(SOPClass);
				}
				else
				{
					Assoc.RequestedContexts.Add(SOPClass, OfferedTS);
				}
				// Contexts are added before Open, and LastStatus is read before the using block
				// disposes the association.
				Assoc.Open(Node, Port, CallingAE, CalledAE);
				Assoc.SendInstances(this);
				result = Assoc.LastStatus;
			}
			return result;
		}

		internal bool DataSetPresent
		{
			get
			{
				// In DICOM, CommandDataSetType 0x0101 means no data set follows. A missing
				// attribute defaults to 0x0101, so it also reads as absent.
				return GetIntValue(Enums.Keyword.CommandDataSetType, 0x0101) != 0x0101;
			}
		}
		internal int Bytes
		{
			get
			{
				// Rounds bits up to whole bytes: 12 bits gives 2 and 8 bits gives 1.
				return (BitsAllocated + 7) / 8;
			}
		}

		internal bool ShouldBe422
		{
			// Requires "422" after position 0; "YBR_FULL_422" matches at index 9.
			get { return EffectivePhotometricInterpretation.IndexOf("422") > 0; }
		}

		internal uint BasicExpandedFrameLengthInBits
		{
			get
			{
				// Example: 512 columns, 512 rows, 1 plane and 16 bits give 4,194,304 bits.
				return (uint)(GetAttributeByKeyword(Enums.Keyword.Columns).GetFirstInt16() * GetAttributeByKeyword(Enums.Keyword.Rows).GetFirstInt16() * Planes * BitsAllocated);
			}
		}

		internal uint MeasureFrameLength(WelroVo.Internal.PixelRequest pxR)
		{
			var s = pxR.GetScaledSize(this);
			// Uses the request's scaled size rather than the stored Rows and Columns.
			return (uint)(s.Width * s.Height * Planes * ((BitsAllocated + 7) / 8));
		}

		internal uint ExpandedFrameLength
		{
			get
			{
				return (uint)(GetAttributeByKeyword(Enums.Keyword.Columns).GetFirstInt16() * GetAttributeByKeyword(Enums.Keyword.Rows).GetFirstInt16() * Planes * ((BitsAllocated + 7) / 8));
			}
		}

		internal uint NativeFrameLength
		{
			get
			{
				if (ShouldBe422)
				{
					// A 4:2:2 frame stores two thirds of the expanded size, e.g. 100x100 with 3
					// planes of 8 bits gives 30000 expanded bytes and 20000 native. Multiplying
					// before dividing keeps integer precision.
					return ExpandedFrameLength * 2 / 3;
				}
				return ExpandedFrameLength;
			}
		}

		internal int FrameCount
		{
			get
			{
				try
				{
					// A positive cached count is reused. A missing attribute caches 1, a value
					// below 1 is clamped to 1, and a parse failure returns 1 without caching.
					if (CachedFrameCount > 0)
						return CachedFrameCount;
					var a = GetAttributeByKeyword(Enums.Keyword.NumberOfFrames);
					if (!a.ExistsWithValue)
					{
						CachedFrameCount = 1;
						return CachedFrameCount;
					}
					CachedFrameCount = Math.Max(1, int.Parse(a.String));
					return CachedFrameCount;
				}
				catch
				{
					return 1;
				}
			}
			set
			{
				// Single-frame sets never gain a NumberOfFrames attribute, but a multi-frame set
				// reduced to 1 frame gets its attribute updated.
				if (value > 1 || CachedFrameCount > 1)
				{
					AddText(Enums.Keyword.NumberOfFrames, value.ToString());
				}
				CachedFrameCount = value;
			}
		}
		internal int BitsAllocated
		{
			get
			{
				// With no BitsAllocated, the default is BitsStored rounded up to a multiple of 8:
				// 12 gives 16, and neither present gives 8.
				int storedBytes = (GetIntValue(Enums.Keyword.BitsStored, 8) + 7) / 8 * 8;
				int result = GetIntValue(Enums.Keyword.BitsAllocated, storedBytes);
				// When the Treat24BitsAs8 setting is positive, 24 bits is reported as 8 and a
				// warning is logged.
				if (result == 24 && DicomGlobal.GetRegWord("Treat24BitsAs8", 0) > 0)
				{
					Logger.LogMessage(null, Enums.LogLevel.L_WARN, "Treating 24 bit bpp as 8");
					result = 8;
				}
				return result;
			}
		}
		internal int BitsStored
		{
			get
			{
				return GetIntValue(Enums.Keyword.BitsStored, BitsAllocated);
			}
		}
		internal int HighBit
		{
			get
			{
				return GetIntValue(Enums.Keyword.HighBit, BitsAllocated - 1);
			}
		}

		public DicomDataSet FunctionalGroupDataSet(int FunctionalGroup, int FunctionalElement, int Frame)
		{
			DicomDataSet TheFunctionOfFrame = null;
			DicomDataSetCollection DataSetCollectionPerFrameFunctionalGroupsSequence;
			DicomDataSetCollection DataSetCollectionSharedFunctionalGroupsSequence;
			int MissingPerFrameFunctionalGroupHandling;

			// If the shared sequence's first item holds the macro, that macro's first item applies
			// to every frame.
			if (this[Enums.Keyword.SharedFunctionalGroupsSequence].ExistsWithValue)
			{
				DataSetCollectionSharedFunctionalGroupsSequence = this[Enums.Keyword.SharedFunctionalGroupsSequence].Value as DicomDataSetCollection;
				if (DataSetCollectionSharedFunctionalGroupsSequence.Count > 0 && DataSetCollectionSharedFunctionalGroupsSequence[0][FunctionalGroup, FunctionalElement].Exists)
				{
					TheFunctionOfFrame = (DataSetCollectionSharedFunctionalGroupsSequence[0][FunctionalGroup, FunctionalElement].Value as DicomDataSetCollection)[0];
				}
			}
			if (TheFunctionOfFrame != null)
				return TheFunctionOfFrame;

			if (!this[Enums.Keyword.PerFrameFunctionalGroupsSequence].ExistsWithValue)
				return TheFunctionOfFrame;

			DataSetCollectionPerFrameFunctionalGroupsSequence = this[Enums.Keyword.PerFrameFunctionalGroupsSequence].Value as DicomDataSetCollection;
			// Frame is 1-based. If the per-frame sequence is shorter than Frame, the setting
			// chooses the outcome: 0 throws, 1 returns null, 2 falls back to frame 1. Other values
			// keep the original index.
			if (DataSetCollectionPerFrameFunctionalGroupsSequence.Count < Frame)
			{
				MissingPerFrameFunctionalGroupHandling = DicomGlobal.GetRegWord("MissingPerFrameFunctionalGroupHandling", 0);
				switch (MissingPerFrameFunctionalGroupHandling)
				{
					case 0:
						throw new DicomException(713, Frame);
					case 1:
						return null;
					case 2:
						Frame = 1;
						break;
				}
			}

			var FrameDataSet = DataSetCollectionPerFrameFunctionalGroupsSequence[Frame - 1];
			if (FrameDataSet[FunctionalGroup, FunctionalElement].Exists)
			{
				TheFunctionOfFrame = (FrameDataSet[FunctionalGroup, FunctionalElement].Value as DicomDataSetCollection)[0];
			}
			return TheFunctionOfFrame;
		}

		public DicomDataSet FunctionalGroupDataSet(Enums.Keyword Macro, int Frame)
		{
			return FunctionalGroupDataSet((int)DicomGlobal.GetGroup(Macro), (int)DicomGlobal.GetElement(Macro), Frame);
		}

		public DicomAttribute FunctionalGroupOrRootLevelAttribute(Enums.Keyword FunctionalAttribute, int Frame, Enums.Keyword keyword)
		{
			var a = FunctionalGroupDataSet(FunctionalAttribute, Frame);
			if (a != null)
				return a[keyword];
			// The macro's attribute wins; otherwise the root attribute is used, or EmptyAttribute
			// when it has no value. The integer overload returns null instead.
			if (!this[keyword].ExistsWithValue)
				return DicomAttribute.EmptyAttribute;
			return this[keyword];
		}

		public DicomAttribute FunctionalGroupOrRootLevelAttribute(int FunctionalGroup, int FunctionalElement, int Frame, int Group, int Element)
		{
			var a = FunctionalGroupDataSet(FunctionalGroup, FunctionalElement, Frame);
			if (a != null)
				return a[Group, Element];
			if (!this[Group, Element].ExistsWithValue) return null;
			return this[Group, Element];
		}

		public DicomAttribute FindAttribute(Enums.Keyword Macro, Enums.Keyword Item, int Frame)
		{
			// Unlike FunctionalGroupOrRootLevelAttribute, the root level is checked first, and a
			// root attribute without a value still wins.
			if (this[Item].Exists)
				return this[Item];
			DicomDataSet dataset = FunctionalGroupDataSet(Macro, Frame);
			if (dataset != null)
				return dataset[Item];
			return DicomAttribute.EmptyAttribute;
		}
	}
}
