/*
 * Reads or writes a DICOM Part 10 stream. On the first phase it inspects the first 140 bytes to
 * find where group 0002 begins: after the 128-byte preamble and marker, after a leading marker, at
 * byte 0, or not at all. It then reads that meta group, switches to the transfer syntax the group
 * names and reads the main data set. On later phases it writes the preamble, a generated meta
 * group and the data set. StoreMessage sets the transfer syntax and extra meta attributes before
 * it calls ReadElement.
 */
using System;
using System.Collections.Generic;
using WelroVo;
using DicomUIDs = WelroVo.DicomUIDs;
using WelroVo.Enums;

internal abstract class Part10Reader : FragmentedValueCodec
{
	/// <summary>
	/// Absolute stream offset where the meta group ends; 0 means not known yet, and long.MaxValue
	/// is used when the group-length element is missing.
	/// </summary>
	private long metaEnd;

	protected bool ExplicitVr;

	protected bool IsActive;

	internal ReadBehaviours ReadBehaviour;

	internal WriteBehaviours WriteBehaviour;

	internal DicomDataSet DataSet;

	protected string TransferSyntax2;

	internal abstract long GetMetaLength();

	internal abstract void Seek(long position, Phase phase);

	/// <summary>
	/// The first phase prepares Fragments with yg and the other phases with b, both using
	/// BlockSize; detection state starts cleared.
	/// </summary>
	internal Part10Reader(Phase phase)
	{
		if (phase == Phase.First)
		{
			Fragments.yg(FragmentedValueCodec.BlockSize);
		}
		else
		{
			Fragments.b(FragmentedValueCodec.BlockSize);
		}
		IsComplete = false;
		ExplicitVr = false;
		metaEnd = 0L;
		IsActive = true;
	}

	/// <summary>
	/// Built from the global default on the first call, then the same instance is returned on every
	/// later call.
	/// </summary>
	internal override ReadBehaviours GetReadBehaviours()
	{
		if (ReadBehaviour == null)
		{
			ReadBehaviour = ReadBehaviours.CloneBehaviours(DicomGlobal.DefaultReadBehaviour);
		}
		return ReadBehaviour;
	}

	internal override WriteBehaviours GetWriteBehaviours()
	{
		if (WriteBehaviour == null)
		{
			WriteBehaviour = WriteBehaviours.Duplicate(DicomGlobal.DefaultWriteBehaviour);
		}
		return WriteBehaviour;
	}

	/// <summary>
	/// Before completion this is true while metaEnd is unknown or ByteCount is more than 4 bytes
	/// short of it; with metaEnd 200, ByteCount 195 gives true and 196 gives false.
	/// </summary>
	internal override bool IsEncapsulatedValue()
	{
		if (IsComplete)
		{
			return false;
		}
		if (metaEnd <= 0L)
		{
			return true;
		}
		return ByteCount < metaEnd - 4L;
	}

	internal override void FlushBuffers()
	{
	}

	internal override void ResetState(byte first, byte second)
	{
	}

	internal override bool IsLengthUnset()
	{
		return metaEnd == 0L;
	}

	internal override uint ReadElement(DicomDataSet dataSet, Phase phase)
	{
		Logger.LogMessage(this, LogLevel.L_DEBUG, "Start of Transfer");
		DicomDataSet meta = null;
		// 140 bytes covers the 128-byte preamble, the 4-byte marker and the first 8 bytes of the
		// element that follows.
		byte[] header = ImageUtilities.NewByteArray(140L);
		uint total = 0u;
		ValueLength = 0L;
		bool prefixAtStart = false;
		uint offset = 132u;
		string syntax = (string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
		bool groupTwoFirst = true;

		if (phase == Phase.Second && dataSet.IsDicomDirectory(phase))
		{
			dataSet.BuildDirectory(TransferSyntax2, DataSet);
		}
		IsComplete = false;
		Logger.LogMessage(this, LogLevel.L_DEBUG, "Post Flatten");

		if (phase == Phase.First)
		{
			ReadBytes(header, 140u, TagKind.Default2);
			ExplicitVr = false;
			// The marker at bytes 128–131 is the standard preamble layout, so the meta group
			// starts at 132.
			bool preambleMarker = header[128] == 68 && header[129] == 73 && header[130] == 67 && header[131] == 77;
			bool leadingMarker = header[0] == 68 && header[1] == 73 && header[2] == 67 && header[3] == 77;
			if (preambleMarker)
			{
				ExplicitVr = true;
				offset = 132u;
			}
			else if (leadingMarker && header[4] == 2 && header[5] == 0)
			{
				// The marker at byte 0 followed by group 0002 means there is no preamble, so the
				// meta group starts at byte 4.
				ExplicitVr = true;
				offset = 4u;
			}
			else if (header[0] == 2 && header[1] == 0)
			{
				// Group 0002 at byte 0 means a bare meta group with no marker.
				ExplicitVr = true;
				offset = 0u;
			}
			else if (leadingMarker)
			{
				// The marker is present without a meta group, so the data set starts after it
				// (ByteCount 4 below).
				prefixAtStart = true;
			}
			else if (header[0] == 0 && header[1] == 8)
			{
				UsesFragments = true;
			}
			// Bytes 4 and 5 in the uppercase ASCII range look like an explicit VR code after the
			// first tag.
			if (!ExplicitVr && header[4] >= 65 && header[4] <= 90 && header[5] >= 65 && header[5] <= 90)
			{
				HasOffsetTable = true;
			}
		}

		if (ExplicitVr)
		{
			Logger.LogMessage(this, LogLevel.L_DEBUG, "In Part 10");
			SetTransferSyntax(syntax);
			meta = new DicomDataSet(ValidationTypes.None);
			ByteCount = offset;
			if (phase == Phase.First)
			{
				Fragments.yg(TagKind.Default2, offset);
				DicomAttribute groupLength = new DicomAttribute(dataSet);
				IsCompressed = true;
				byte[] start = ImageUtilities.NewByteArray(6L);
				ImageUtilities.a<byte>(header, (long)offset, start, 0, 6L);
				UsesFragments = start[0] == 0;
				// The group number is taken big-endian when the first byte is zero; for bytes 02
				// 00 the little-endian path gives (0<<8)+2 = 2.
				int group = UsesFragments ? (start[0] << 8) + start[1] : (start[1] << 8) + start[0];
				groupTwoFirst = group == 2;
				HasOffsetTable = char.IsUpper((char)start[4]) && char.IsUpper((char)start[5]);
				if (groupTwoFirst)
				{
					// When the first attribute is (0002,0000), its value counted from the position
					// after it gives metaEnd.
					total += groupLength.ReadAttribute(this, phase, dataSet);
					if (groupLength.ElementNumber == 0 && groupLength.GroupNumber == 2)
					{
						metaEnd = groupLength.ReadUInt32() + ByteCount;
					}
					else
					{
						// metaEnd is set to the maximum so IsEncapsulatedValue stays true until
						// GetMetaLength replaces it after the meta group is read.
						IsReadOnly = true;
						metaEnd = long.MaxValue;
						Logger.LogDirection(this, Phase.First, LogLevel.L_WARN, "Missing Meta length - will attempt to work around it");
					}
				}
			}
			else
			{
				// On the write path the marker is placed after the preamble before the 132 bytes
				// are written.
				Array.Copy(new byte[] { 68, 73, 67, 77 }, 0, header, 128, 4);
				if (phase == Phase.Second || phase == Phase.Last)
				{
					WriteBytes(header, 132u, TagKind.Default2, phase);
				}
				Logger.LogMessage(this, LogLevel.L_DEBUG, "Post set buffer");
				byte[] version = ImageUtilities.NewByteArray(2L);
				version[0] = 0;
				version[1] = 1;
				meta.Add(new DicomAttribute(Keyword.FileMetaInformationVersion, version, meta));
				meta.AddStringAttribute(Keyword.MediaStorageSOPInstanceUID, dataSet.GetAttributeByKeyword(Keyword.SOPInstanceUID).String);
				if (dataSet.GetAttributeByKeyword(Keyword.SOPClassUID).ExistsWithValue)
				{
					meta.AddStringAttribute(Keyword.MediaStorageSOPClassUID, dataSet.GetAttributeByKeyword(Keyword.SOPClassUID).String);
				}
				else if (dataSet.GetAttributeByKeyword(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity).Exists)
				{
					// A data set without a SOP class but with a root directory offset is labelled
					// with the directory storage class UID; reading this same UID later copies the
					// instance UID into the data set.
					meta.AddStringAttribute(Keyword.MediaStorageSOPClassUID, "1.2.840.10008.1.3.10");
					IsInitialized = Convert.ToBoolean(DicomGlobal.GetRegWord("WriteUIDs", 0));
				}
				else
				{
					meta.AddStringAttribute(Keyword.MediaStorageSOPClassUID, "");
				}
				meta.AddStringAttribute(Keyword.TransferSyntaxUID, TransferSyntax2);
				meta.AddStringAttribute(Keyword.ImplementationClassUID, ImageUtilities.TrimLastChar(DicomGlobal.ImplementationUID));
				meta.AddStringAttribute(Keyword.ImplementationVersionName, DicomGlobal.ImplementationName);
				if (DataSet != null)
				{
					foreach (DicomAttribute attribute in (IEnumerable<DicomAttribute>)DataSet)
					{
						meta.Add(attribute);
					}
				}
				Logger.LogMessage(this, LogLevel.L_DEBUG, "Pre-meta");
				// The meta group is written in Phase.Third to measure it, and the result becomes
				// the group-length attribute.
				uint metaLength = meta.WriteAttributes(this, Phase.Third);
				Logger.LogMessage(this, LogLevel.L_DEBUG, "Post-meta");
				meta.Add(new DicomAttribute(Keyword.FileMetaInformationGroupLength, metaLength, meta));
			}
			if (groupTwoFirst)
			{
				total += meta.WriteAttributes(this, phase);
				// Once the meta group is read, the data set is read with the syntax it declares; a
				// non-empty OverrideTS set below replaces it.
				SetTransferSyntax(meta.GetAttributeByKeyword(Keyword.TransferSyntaxUID).String);
				if (phase == Phase.First)
				{
					metaEnd = GetMetaLength();
					dataSet.sourceLabel = meta.GetAttributeByKeyword(Keyword.ImplementationClassUID).String;
					IsReadOnly = false;
					IsComplete = false;
				}
			}
			if (!string.IsNullOrEmpty(dataSet.OverrideTS))
			{
				SetTransferSyntax(dataSet.OverrideTS);
			}
			total += dataSet.WriteAttributes(this, phase);
			if (phase == Phase.First && meta.GetAttributeByKeyword(Keyword.MediaStorageSOPClassUID).String == "1.2.840.10008.1.3.10")
			{
				dataSet.AddTextUnvalidated(Keyword.SOPInstanceUID, meta.GetAttributeByKeyword(Keyword.MediaStorageSOPInstanceUID).String);
			}
		}
		else
		{
			if (phase == Phase.First)
			{
				ByteCount = prefixAtStart ? 4 : 0;
				Fragments.yg(TagKind.Default2, (uint)ByteCount);
			}
			if (!string.IsNullOrEmpty(dataSet.OverrideTS))
			{
				SetTransferSyntax(dataSet.OverrideTS);
			}
			if (phase == Phase.First)
			{
				metaEnd = GetMetaLength();
			}
			total += dataSet.WriteAttributes(this, phase);
		}

		if (phase == Phase.First)
		{
			// The anchor stays null when no meta group was found.
			dataSet.AnchorDataSet = meta;
			if (dataSet.IsDicomDirectory(phase))
			{
				dataSet.LoadDirectoryRecords(this);
			}
		}
		if (!IsBigEndianSyntax)
		{
			WriteValue(TagKind.Default2, phase, true);
		}
		return total;
	}

	private void SelectTransferSyntax(string transferSyntax)
	{
		// An empty syntax falls back to explicit VR little endian; any other value is kept
		// unchanged.
		if (transferSyntax == "")
		{
			TransferSyntax2 = (string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
			return;
		}
		TransferSyntax2 = transferSyntax;
	}

	internal void StoreMessage(Phase phase, DicomDataSet dataSet, bool explicitVr, string transferSyntax, object syntaxContext, DicomDataSet extraMeta)
	{
		Logger.LogMessage(this, LogLevel.L_DEBUG, "Start of StoreMessage");
		ExplicitVr = explicitVr;
		DataSet = extraMeta;
		SelectTransferSyntax(transferSyntax);
		UserData.Add(TransferSyntax2, syntaxContext);
		ReadElement(dataSet, phase);
		Logger.LogMessage(this, LogLevel.L_DEBUG, "Start of StoreMessage");
	}
}
