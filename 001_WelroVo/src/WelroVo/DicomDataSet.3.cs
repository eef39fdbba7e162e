using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
	public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
	{
		/// <summary>
		/// Gets or sets the date of birth of the patient.
		/// </summary>
		/// <value>The date of birth, or DateTime.MinValue if absent.</value>
		public DateTime DateOfBirth
		{
			get
			{
				object obj = this.LookupAttribute(Enums.Keyword.PatientBirthDate).Value;
				if (obj != null)
				{
					// The stored value is cast directly to DateTime. A null value yields
					// DateTime.MinValue instead.
					return (DateTime)obj;
				}
				return DateTime.MinValue;
			}
			set
			{
				this.Add(Enums.Keyword.PatientBirthDate, (object)value);
			}
		}

		/// <summary>
		/// Gets or sets the study UID.
		/// </summary>
		/// <value>The study UID.</value>
		public string StudyUID
		{
			get
			{
				return this.LookupAttribute(Enums.Keyword.StudyInstanceUID).String;
			}
			set
			{
				this.AddString(Enums.Keyword.StudyInstanceUID, value);
			}
		}

		/// <summary>
		/// Gets or sets the series UID.
		/// </summary>
		/// <value>The series UID.</value>
		public string SeriesUID
		{
			get
			{
				return this.LookupAttribute(Enums.Keyword.SeriesInstanceUID).String;
			}
			set
			{
				this.AddString(Enums.Keyword.SeriesInstanceUID, value);
			}
		}

		/// <summary>
		/// Gets or sets the study description.
		/// </summary>
		/// <value>The study description.</value>
		public string StudyDescription
		{
			get
			{
				return this.LookupAttribute(Enums.Keyword.StudyDescription).String;
			}
			set
			{
				this.AddString(Enums.Keyword.StudyDescription, value);
			}
		}

		/// <summary>
		/// Gets or sets the series description.
		/// </summary>
		/// <value>The series description.</value>
		public string SeriesDescription
		{
			get
			{
				return this.LookupAttribute(Enums.Keyword.SeriesDescription).String;
			}
			set
			{
				this.AddString(Enums.Keyword.SeriesDescription, value);
			}
		}

		/// <summary>
		/// Gets or sets the instance UID of the current object.
		/// </summary>
		/// <value>The instance UID.</value>
		public string InstanceUID
		{
			get
			{
				return this.LookupAttribute(Enums.Keyword.SOPInstanceUID).String;
			}
			set
			{
				this.AddString(Enums.Keyword.SOPInstanceUID, value);
			}
		}

		/// <summary>
		/// Gets or sets the sop class UID of the current object. A directory is reported as the media storage directory class.
		/// </summary>
		/// <value>The SOP class.</value>
		public string SOPClass
		{
			get
			{
				// The presence of the root directory record offset alone marks a directory. Any
				// SOPClassUID attribute is then ignored.
				if (this.LookupAttribute(Enums.Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity).Exists)
				{
					return (string)DicomUIDs.SOPClasses.MediaStorageDirectory;
				}
				return this.LookupAttribute(Enums.Keyword.SOPClassUID).String;
			}
			set
			{
				this.AddString(Enums.Keyword.SOPClassUID, value);
			}
		}

		/// <summary>
		/// Removes the attribute with the given tag, if present
		/// </summary>
		/// <param name="Group">The group number</param>
		/// <param name="Element">The element number</param>
		public void Remove(int Group, int Element)
		{
			attributes.Remove(DicomAttribute.CombineTag((ushort)Group, (ushort)Element));
		}

		/// <summary>
		/// Removes the element with the given keyword.
		/// </summary>
		/// <param name="Keyword">The keyword.</param>
		public void Remove(Keyword Keyword)
		{
			// The group is the top 16 bits of the keyword value. An arithmetic shift can make it
			// negative when the group is 0x8000 or above, but the ushort cast in Remove(int, int)
			// restores the original 16 bits.
			int group = (int)Keyword >> 16;
			// Shifting left 16 and then right 16 keeps only the low 16 bits, so for keyword
			// 0x00100010 the element is 0x0010. Sign extension for elements of 0x8000 or above is
			// undone by the ushort cast in Remove(int, int).
			int element = (int)Keyword << 16 >> 16;
			this.Remove(group, element);
		}

		/// <summary>
		/// Sends the dataset to a storage SCP called Node with Port, CallingAE, CalledAE parameters
		/// without offering a transfer syntax.
		/// </summary>
		/// <param name="Node">The Node.</param>
		/// <param name="Port">The Port.</param>
		/// <param name="CallingAE">The calling AE.</param>
		/// <param name="CalledAE">The called AE.</param>
		/// <returns>The last status of the association, which contains the status of the operation</returns>
		public int Send(string Node, int Port, string CallingAE, string CalledAE)
		{
			// Passing null means no transfer syntaxes are offered explicitly.
			return this.Send(Node, Port, CallingAE, CalledAE, (string[])null);
		}

		/// <summary>
		/// Sends the dataset to a storage SCP called Node with Port, CallingAE, CalledAE parameters
		/// while <I>offering</I> a list of transfer syntaxes.
		/// </summary>
		/// <param name="Node">The address of the Storage SCP.</param>
		/// <param name="Port">The port of the Storage SCP.</param>
		/// <param name="CallingAE">The application entity title of this object.</param>
		/// <param name="CalledAE">The application entity title we call.</param>
		/// <param name="OfferedTS">An array of strings representing transfer syntaxes.</param>
		/// <returns>The last status of the association, which contains the status of the operation</returns>
		public int Send(string Node, int Port, string CallingAE, string CalledAE, string[] OfferedTS)
		{
			int status;
			// The using block disposes the association even if Open or SendInstances throws. In
			// that case no status is returned.
			using (DicomAssociation dicomAssociation = new DicomAssociation())
			{
				// Both a null and an empty array fall to the overload that names only the SOP
				// class.
				if (OfferedTS != null && OfferedTS.Length != 0)
				{
					dicomAssociation.RequestedContexts.Add(this.SOPClass, (IEnumerable<string>)OfferedTS);
				}
				else
				{
					dicomAssociation.RequestedContexts.Add(this.SOPClass);
				}
				dicomAssociation.Open(Node, Port, CallingAE, CalledAE);
				dicomAssociation.SendInstances(this);
				dicomAssociation.Close();
				// LastStatus is read after Close but before disposal.
				status = dicomAssociation.LastStatus;
			}
			return status;
		}

		/// <summary>
		/// Gets a value indicating whether this <see cref="DicomDataSet"/> has a dataset.
		/// </summary>
		/// <value><c>true</c> if [dataset present]; otherwise, <c>false</c>.</value>
		internal bool DataSetPresent
		{
			get
			{
				// A CommandDataSetType of 0x101 marks a message with no dataset. An absent
				// attribute defaults to 0x101, so it also reads as false.
				return (this.GetIntValue(Enums.Keyword.CommandDataSetType, 0x101) != 0x101);
			}
		}

		/// <summary>
		/// Gets the number of whole bytes needed to hold one sample, derived from BitsAllocated.
		/// </summary>
		/// <value>The bytes.</value>
		internal int Bytes
		{
			get
			{
				// This rounds partial bytes up, so 12 bits gives 2 bytes and 1 bit gives 1 byte.
				return ((this.BitsAllocated + 7) / 8);
			}
		}

		/// <summary>
		/// Gets a value indicating whether the photometric interpretation is a 422 subsampled one.
		/// </summary>
		/// <value>
		/// 	<c>true</c> if should be 422; otherwise, <c>false</c>.
		/// </value>
		internal bool ShouldBe422
		{
			get
			{
				return this.EffectivePhotometricInterpretation.IndexOf("422") > 0;
			}
		}

		/// <summary>
		/// Gets the basic length frame in bits.
		/// </summary>
		/// <value>The basic length frame in bits.</value>
		internal uint BasicExpandedFrameLengthInBits
		{
			get
			{
				short columns = this.LookupAttribute(Enums.Keyword.Columns).GetInt16Value();
				int rows = this.LookupAttribute(Enums.Keyword.Rows).GetInt16Value();
				int planes = this.Planes;
				int allocated = this.BitsAllocated;
				// This result is in bits, not bytes, so 512 columns x 512 rows x 1 plane x 16 bits
				// gives 4194304.
				return (uint)((columns * rows * planes * allocated));
			}
		}

		/// <summary>
		/// Determines the size in bytes of an image for the given request.
		/// </summary>
		/// <param name="request">The request.</param>
		/// <returns></returns>
		internal uint GetPixelBufferLength(PixelRequest request)
		{
			Size size = request.GetOutputSize(this);
			int planes = this.Planes;
			int bitsAllocated = this.BitsAllocated;
			// Bits per sample are rounded up to whole bytes before multiplying. A 256x256
			// single-plane 12-bit output gives 256*256*1*2 = 131072 bytes.
			return (uint)(size.Width * size.Height * planes * ((bitsAllocated + 7) / 8));
		}

		/// <summary>
		/// Gets the length of the expanded frame uncompressed.
		/// </summary>
		/// <value>The length of the expanded frame.</value>
		internal uint ExpandedFrameLength
		{
			get
			{
				short columns = this.LookupAttribute(Enums.Keyword.Columns).GetInt16Value();
				int rows = this.LookupAttribute(Enums.Keyword.Rows).GetInt16Value();
				int planes = this.Planes;
				int allocated = this.BitsAllocated;
				// This gives the same product as BasicExpandedFrameLengthInBits, but in whole
				// bytes per sample.
				return (uint)((columns * rows * planes * ((allocated + 7) / 8)));
			}
		}

		/// <summary>
		/// Gets the length of the native frame in the original coding, for example subsampled YBR422 is 2/3rds
		/// the size of an uncompressed frame.
		/// </summary>
		/// <value>The length of the native frame.</value>
		internal uint NativeFrameLength
		{
			get
			{
				if (this.ShouldBe422)
				{
					// Multiplying before dividing keeps integer precision. A 100x100 three-plane
					// 8-bit frame gives 30000 * 2 / 3 = 20000.
					return (this.ExpandedFrameLength * 2 / 3);
				}
				return this.ExpandedFrameLength;
			}
		}

		/// <summary>
		/// Gets the number of frames in an image.
		/// </summary>
		/// <value>The frame count.</value>
		internal int FrameCount
		{
			get
			{
				int val;
				try
				{
					DicomAttribute a = this.LookupAttribute(Enums.Keyword.NumberOfFrames);
					if (a.ExistsWithValue)
					{
						// Zero or negative counts become 1, and an unparsable string falls to the
						// catch below. Callers therefore always see at least one frame.
						val = Math.Max(1, int.Parse(a.String));
					}
					else
					{
						val = 1;
					}
				}
				catch
				{
					// Any failure in the lookup or the parse counts as a single frame.
					val = 1;
				}
				return val;
			}
		}

		/// <summary>
		/// Gets the number of bits allocated per sample, defaulting to BitsStored rounded up to whole bytes.
		/// </summary>
		/// <value>The bits allocated.</value>
		internal int BitsAllocated
		{
			get
			{
				// The fallback for BitsAllocated is BitsStored rounded up to whole bytes, so
				// BitsStored 12 gives (12+7)/8*8 = 16. With BitsStored also absent it is 8.
				int has = ((this.GetIntValue(Enums.Keyword.BitsStored, 8) + 7) / 8) * 8;
				int bits = this.GetIntValue(Enums.Keyword.BitsAllocated, has);
				// The 24-to-8 substitution happens only when the "Treat24BitsAs8" setting is above
				// zero. Otherwise 24 is returned unchanged.
				if (bits == 24 && DicomGlobal.GetRegWord("Treat24BitsAs8", 0) > 0)
				{
					Logger.LogMessage(null, LogLevel.L_WARN, "Treating 24 bit bpp as 8");
					bits = 8;
				}
				return bits;
			}
		}

		/// <summary>
		/// Gets the number of bits stored in the attribute, corresponding to the precision of the value.
		/// </summary>
		/// <value>The bits stored.</value>
		internal int BitsStored
		{
			get
			{
				// There is no recursion between the two properties. BitsAllocated reads the
				// BitsStored attribute directly, not this property.
				return this.GetIntValue(Enums.Keyword.BitsStored, this.BitsAllocated);
			}
		}

		/// <summary>
		/// Gets the "high bit" corresponding to the MSB position of the data
		/// </summary>
		/// <value>The high bit.</value>
		internal int HighBit
		{
			get
			{
				// With HighBit absent it is one below BitsAllocated, so 16 allocated bits gives
				// 15.
				return this.GetIntValue(Enums.Keyword.HighBit, this.BitsAllocated - 1);
			}
		}

		/// <summary>
		/// Returns the functional group item for a given frame, looking first in the shared collection and
		/// then in the per-frame collection.
		/// </summary>
		/// <param name="FunctionalGroup">The functional group.</param>
		/// <param name="FunctionalElement">The functional element.</param>
		/// <param name="Frame">The frame.</param>
		/// <returns>null if not found, otherwise the dataset containing the item values</returns>
		public DicomDataSet FunctionalGroupDataSet(int FunctionalGroup, int FunctionalElement, int Frame)
		{
			DicomDataSet dataSet4 = null;
			if (this[Enums.Keyword.SharedFunctionalGroupsSequence].ExistsWithValue)
			{
				// Only the first item of the shared sequence is consulted.
				DicomDataSet dataSet2 = (this[Enums.Keyword.SharedFunctionalGroupsSequence].Value as DicomDataSetCollection)[0];
				if (dataSet2[FunctionalGroup, FunctionalElement].Exists)
				{
					dataSet4 = (dataSet2[FunctionalGroup, FunctionalElement].Value as DicomDataSetCollection)[0];
				}
			}
			// A shared value takes precedence. The per-frame sequence is searched only when the
			// shared lookup found nothing.
			if (dataSet4 == null && this[Enums.Keyword.PerFrameFunctionalGroupsSequence].ExistsWithValue)
			{
				// Frame is 1-based, so frame 1 reads item 0 of the per-frame sequence.
				DicomDataSet dataSet3 = (this[Enums.Keyword.PerFrameFunctionalGroupsSequence].Value as DicomDataSetCollection)[Frame - 1];
				if (dataSet3[FunctionalGroup, FunctionalElement].Exists)
				{
					dataSet4 = (dataSet3[FunctionalGroup, FunctionalElement].Value as DicomDataSetCollection)[0];
				}
			}
			return dataSet4;
		}

		/// <summary>
		/// Returns the attribute values, as a dataset, in a given frame of a multiframe image
		/// stored in a "functional group", looking first in the shared collection and then in the per-frame collection.
		/// </summary>
		/// <param name="Macro">The macro.</param>
		/// <param name="Frame">The frame.</param>
		/// <returns>null if it is not a multiframe composite instance with the required item, otherwise
		/// the dataset containing the item values</returns>
		public DicomDataSet FunctionalGroupDataSet(Keyword Macro, int Frame)
		{
			DicomDataSet dataSet4 = null;
			if (this[Enums.Keyword.SharedFunctionalGroupsSequence].ExistsWithValue)
			{
				DicomDataSet dataSet2 = (this[Enums.Keyword.SharedFunctionalGroupsSequence].Value as DicomDataSetCollection)[0];
				if (dataSet2[Macro].Exists)
				{
					dataSet4 = (dataSet2[Macro].Value as DicomDataSetCollection)[0];
				}
			}
			if (dataSet4 == null && this[Enums.Keyword.PerFrameFunctionalGroupsSequence].ExistsWithValue)
			{
				// Frame is 1-based here as well, so frame 1 maps to item 0.
				DicomDataSet dataSet3 = (this[Enums.Keyword.PerFrameFunctionalGroupsSequence].Value as DicomDataSetCollection)[Frame - 1];
				if (dataSet3[Macro].Exists)
				{
					dataSet4 = (dataSet3[Macro].Value as DicomDataSetCollection)[0];
				}
			}
			return dataSet4;
		}

		/// <summary>
		/// Returns an attribute in a "functional group", by first looking in the shared
		/// collection, and if it isn't found, in the per-frame collection.
		/// </summary>
		/// <param name="FunctionalAttribute">The functional group macro.</param>
		/// <param name="Frame">The frame</param>
		/// <param name="keyword">The keyword.</param>
		/// <returns>an attribute or null if the functional group doesn't exist</returns>
		public DicomAttribute FunctionalGroupAttribute(Keyword FunctionalAttribute, int Frame, Keyword keyword)
		{
			DicomDataSet dataSet = this.FunctionalGroupDataSet(FunctionalAttribute, Frame);
			if (dataSet == null)
			{
				return null;
			}
			return dataSet[keyword];
		}

		/// <summary>
		/// Returns an attribute in a "functional group", by first looking in the shared
		/// collection, and if it isn't found, in the per-frame collection.
		/// </summary>
		/// <param name="FunctionalGroup">The functional group</param>
		/// <param name="FunctionalElement">The functional element.</param>
		/// <param name="Frame">The frame</param>
		/// <param name="Group">The Group</param>
		/// <param name="Element">The Element</param>
		/// <returns>an attribute or null if the functional group doesn't exist</returns>
		public DicomAttribute FunctionalGroupAttribute(int FunctionalGroup, int FunctionalElement, int Frame, int Group, int Element)
		{
			DicomDataSet dataSet = this.FunctionalGroupDataSet(FunctionalGroup, FunctionalElement, Frame);
			if (dataSet == null)
			{
				return null;
			}
			return dataSet[Group, Element];
		}

		/// <summary>
		/// Finds an attribute, looking first at the top level of the dataset and, if it is absent there,
		/// in the given functional group macro for the given frame.
		/// </summary>
		/// <param name="Macro">The macro - a grouping MacroKeyword</param>
		/// <param name="Item">The item within the macro</param>
		/// <param name="Frame">The Frame - used if the item is not found at the top level</param>
		/// <returns>the attribute, or the null attribute if it cannot be found</returns>
		public DicomAttribute FindAttribute(Keyword Macro, Keyword Item, int Frame)
		{
			// A value at the top level of the dataset wins over any functional group value for the
			// frame.
			if (this[Item].Exists)
			{
				return this[Item];
			}
			DicomDataSet dataSet = this.FunctionalGroupDataSet(Macro, Frame);
			if (dataSet != null)
			{
				return dataSet[Item];
			}
			// The null attribute is returned instead of null, so callers can test Exists without a
			// null check.
			return DicomAttribute.NullAttribute;
		}

		/// <summary>
		/// Gets the rescale slope and intercept of a monochrome image as two output floats, defaulting to 1 and 0.
		/// A zero slope is treated as 1. When <paramref name="Safe"/> is set and the slope is below 0.01, slope 1 and
		/// intercept 0.1 are used unless the "ForcePetRescale" setting is enabled.
		/// </summary>
		/// <param name="Slope">The slope.</param>
		/// <param name="Intercept">The intercept.</param>
		/// <param name="Safe">if set to <c>true</c> [safe].</param>
		/// <param name="Frame">The frame.</param>
		internal void GetRescaleValues(out float Slope, out float Intercept, bool Safe, int Frame)
		{
			// These defaults stand for non-monochrome images and for any value that is missing or
			// fails to parse.
			Slope = 1f;
			Intercept = 0f;
			if (!this.IsMonochrome())
			{
				return;
			}
			// Each value is parsed in its own try block, so a bad intercept does not prevent the
			// slope from being read.
			try
			{
				DicomAttribute intercept = this.FindAttribute(Enums.Keyword.PixelValueTransformationSequence, Enums.Keyword.RescaleIntercept, Frame);
				if (intercept.ExistsWithValue)
				{
					Intercept = DicomUtilities.ParseFloat(intercept.String);
				}
			}
			catch
			{
			}
			try
			{
				DicomAttribute slope = this.FindAttribute(Enums.Keyword.PixelValueTransformationSequence, Enums.Keyword.RescaleSlope, Frame);
				if (slope.ExistsWithValue)
				{
					Slope = DicomUtilities.ParseFloat(slope.String);
				}
			}
			catch
			{
			}
			// A zero slope would map every pixel to the intercept, so it is replaced with 1.
			if (Slope == 0f)
			{
				Slope = 1f;
			}
			// In safe mode a slope below 0.01, for example 0.005, is replaced with slope 1 and
			// intercept 0.1. This does not apply when the "ForcePetRescale" setting is non-zero.
			if (Safe && Slope < 0.01f && DicomGlobal.GetRegWord("ForcePetRescale", 0) == 0)
			{
				Slope = 1f;
				Intercept = 0.1f;
			}
		}

		/// <summary>
		/// Gets the planes.
		/// </summary>
		/// <value>The planes.</value>
		internal int Planes
		{
			get
			{
				// Only the low 4 bits of SamplesPerPixel are kept. RGB and YBR interpretations are
				// then forced to 3 planes whatever the attribute says.
				int num = this.GetIntValue(Enums.Keyword.SamplesPerPixel, 1) & 15;
				if (this.EffectivePhotometricInterpretation.StartsWith("RGB") || this.EffectivePhotometricInterpretation.StartsWith("YBR"))
				{
					num = 3;
				}
				return num;
			}
		}

		/// <summary>
		/// Gets the pixel representation.
		/// </summary>
		/// <value>The pixel representation.</value>
		internal int PixelRepresentation
		{
			get
			{
				// An absent PixelRepresentation is read as 0.
				return this.GetIntValue(Enums.Keyword.PixelRepresentation, 0);
			}
		}
	}
}
