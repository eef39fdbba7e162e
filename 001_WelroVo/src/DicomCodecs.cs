/*
 * Reads and writes DICOM encapsulated pixel data, keeping every fragment as an in-memory byte
 * array in one list. EncapsulatedFrames2 handles the item-by-item form: a basic offset table item,
 * then fragment items, then a sequence delimiter. JpegEncapsulatedFrames reads a whole value as
 * one block instead. It strips item headers and trailing delimiters from that block, then sets the
 * transfer syntax from the leading bytes. Cloning with Configure and ResetState gives a copy its
 * own fragment objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.EventArguments;
using DicomUIDs = WelroVo.DicomUIDs;

internal class EncapsulatedFrames2 : EncapsulatedFrames, IFragmentContainer
{
    /// <summary>
    /// Backing list returned by GetFragments, so base-class fragment code works on these in-memory
    /// buffers.
    /// </summary>
    internal List<EncapsulatedFrames.Fragment> pv = new List<EncapsulatedFrames.Fragment>();

    internal EncapsulatedFrames2(string tid) : base(DicomUid.FromText(tid))
    {
    }

    internal override void SetFragmentOffset(uint pos)
    {
    }

    internal override uint GetFragmentLength(int fragment)
    {
        return (uint)GetFragments()[fragment].ac().Length;
    }

    /// <summary>
    /// Frame numbers are 1-based; each selected frame copies its fragment count and that many
    /// consecutive fragments, found by summing the counts of earlier frames. For example, with
    /// counts [2,1,3], frame 3 starts at fragment 3 and takes fragments 3 to 5.
    /// </summary>
    internal override PixelDataSource WithFrames(IEnumerable<uint> elements, DicomDataSet ds)
    {
        EncapsulatedFrames2 vo = new EncapsulatedFrames2(GetTransferSyntax());

        foreach (uint element in elements)
        {
            SetFragmentOffset(element);

            int position = (int)element - 1;
            int offset = SumFragmentsBefore(position);

            vo.FragmentCounts.Add(FragmentCounts[position]);

            for (int i = 0; i < FragmentCounts[position]; i++)
                vo.pv.Add(GetFragments()[offset + i]);
        }

        return vo;
    }

    internal override Stream OpenFragmentStream(int fragment, DicomDataSet ds)
    {
        return new MemoryStream(pv[fragment].ac());
    }

    internal override PixelDataSource Configure(bool copy)
    {
        EncapsulatedFrames2 ri = MemberwiseClone() as EncapsulatedFrames2;
        if (copy)
        {
            CopyStateTo(ri);
            PixelDataSource.ReleaseCache(ri);
        }
        return ri;
    }

    /// <summary>
    /// Replaces all pixel data with one frame of one fragment; a value that is not a byte[] gives a
    /// null fragment.
    /// </summary>
    public void SetPixelData(object value, string tid, DicomDataSet ds, bool inner)
    {
        FragmentCounts.Clear();
        FragmentCounts.Add(1);

        GetFragments().Clear();
        GetFragments().Add(new EncapsulatedFrames.Fragment(value as byte[]));
    }

    internal override uint WriteElement(DicomCodec codec, ScanMode direction, DicomDataSet ds, uint length)
    {
        uint len = 0u;
        ulong[] offsets = null;
        uint tableLength = 0u;

        // Direction zero is the read path; any other direction first builds the offset table and
        // its byte length from the current fragments.
        if (direction != 0)
            CombineFragments(ref offsets, ref tableLength);

        // Tag (FFFE,E000) opens the offset-table item, followed by its byte length, which holds
        // four bytes per entry.
        len += codec.WriteUInt16Value(direction, 65534, ReadOptions.a);
        len += codec.WriteUInt16Value(direction, 57344, ReadOptions.a);
        len += codec.DispatchUInt32(direction, ref tableLength, ReadOptions.a);

        if (tableLength > 0u)
        {
            if (direction == 0)
            {
                FrameOffsets = DicomUtilities.AllocateUInts(tableLength / 4u);

                for (int i = 0; i < tableLength / 4u; i++)
                    len += codec.TransferUInt32(direction, ref FrameOffsets[i], ReadOptions.a);

                // BOTHandling 2 rebases the table so the first offset is zero, e.g. [10,20,30]
                // becomes [0,10,20].
                if (DicomGlobal.GetRegWord("BOTHandling", 0) == 2)
                {
                    uint first = FrameOffsets[0];

                    for (int i = 0; i < tableLength / 4u; i++)
                        FrameOffsets[i] -= first;
                }
            }
            else
            {
                for (int i = 0; i < tableLength / 4u; i++)
                    len += codec.TransferUInt64(direction, ref offsets[i], ReadOptions.a);
            }
        }

        // BOTHandling 1 discards the table that was just read.
        if (direction == 0 && DicomGlobal.GetRegWord("BOTHandling", 0) == 1)
        {
            tableLength = 0u;
            FrameOffsets = null;
        }

        if (direction == 0)
        {
            ushort itemTag = 57344;

            // Reads fragment items until a tag other than E000 appears or the codec runs out of
            // data. The sequence delimiter E0DD ends the loop this way.
            while (itemTag == 57344 && codec.HasData())
            {
                uint itemLength = 0u;

                len += codec.WriteUInt16Value(direction, 65534, ReadOptions.a);
                len += codec.DispatchUInt16(direction, ref itemTag, ReadOptions.a);
                len += codec.DispatchUInt32(direction, ref itemLength, ReadOptions.a);

                if (itemTag != 57344)
                    break;

                byte[] data = DicomUtilities.AllocateBytes(itemLength);
                len += codec.TransferByteArrayChecked(direction, ref data, itemLength, ReadOptions.a, 1u);

                // A JPEG marker begins with FF, so a baseline fragment such as D8 FF … is taken as
                // byte-swapped and restored pairwise to FF D8 ….
                if (itemLength >= 2u && data[0] != 255 && data[1] == 255
                    && GetTransferSyntax() == (string)DicomUIDs.TransferSyntaxes.JPEGBaseline)
                {
                    for (int i = 0; i + 1 < data.Length; i += 2)
                        DicomUtilities.Swap(ref data[i], ref data[i + 1]);
                }

                GetFragments().Add(new EncapsulatedFrames.Fragment(data));
            }

            DicomGlobal.a(this, ds);
            IndexFrames(ds);

            return len;
        }

        // The write path emits each fragment as an item, then the (FFFE,E0DD) sequence delimiter
        // and four more bytes.
        for (int i = 0; i < GetFragments().Count; i++)
            len += PixelDataSource.WriteEncapsulatedItems(codec, direction, GetFragments()[i].ac());

        len += codec.WriteUInt16Value(direction, 65534, ReadOptions.a);
        len += codec.WriteUInt16Value(direction, 57565, ReadOptions.a);
        len += codec.WriteUInt16Padding(direction, 4, ReadOptions.a);

        return len;
    }

    [System.Runtime.CompilerServices.SpecialName]
    internal override IList<EncapsulatedFrames.Fragment> GetFragments()
    {
        return pv;
    }

    internal override bool IsFragmentPresent(int fragment)
    {
        return CodecGlobal.a(pv[fragment].ac(), GetTransferSyntax());
    }

    /// <summary>
    /// After MemberwiseClone the list and Fragment objects are shared, so this gives the instance
    /// deep copies in a new list.
    /// </summary>
    internal override void ResetState()
    {
        if (pv == null)
            return;

        List<EncapsulatedFrames.Fragment> nfragments = new List<EncapsulatedFrames.Fragment>();

        foreach (EncapsulatedFrames.Fragment fragment in pv)
        {
            nfragments.Add(fragment.DeepCopy());
        }

        pv = nfragments;
    }

    /// <summary>
    /// The callback gets each fragment's byte array and a clone of the offset table. Fragments and
    /// table are replaced only if the callback sets Modified.
    /// </summary>
    internal void ValidateFragments(Action<ValidateFragmentsArgs> copyFn, DicomDataSet ds)
    {
        byte[][] fragments;

        int i;

        ValidateFragmentsArgs args;

        args = new ValidateFragmentsArgs();

        args.Fragments = new byte[GetFragments().Count][];

        for (i = 0; i < GetFragments().Count; ++i)
        {
            args.Fragments[i] = GetFragments()[i].ac();
        }

        if (FrameOffsets != null)
        {
            args.BasicOffsetTable = FrameOffsets.Clone() as uint[];
        }

        args.DataSet = ds;

        copyFn(args);

        if (args.Modified)
        {
            FrameOffsets = args.BasicOffsetTable;

            GetFragments().Clear();

            fragments = args.Fragments;

            for (i = 0; i < fragments.Length; ++i)
            {
                byte[] fragmentData = fragments[i];

                GetFragments().Add(new EncapsulatedFrames.Fragment(fragmentData));
            }
        }
    }
}

internal class JpegEncapsulatedFrames : EncapsulatedFrames2
{
    internal JpegEncapsulatedFrames(string tid) : base(tid)
    {
    }

    /// <summary>
    /// A zero length reads nothing, and writing uses the item-based base format. Reading takes the
    /// whole value as one block.
    /// </summary>
    internal override uint WriteElement(DicomCodec codec, ScanMode direction, DicomDataSet ds, uint length)
    {
        if (length == 0u)
            return 0u;

        if (direction != 0)
            return base.WriteElement(codec, direction, ds, length);

        byte[] data = DicomUtilities.AllocateBytes(length);
        uint len = codec.TransferByteArrayChecked(direction, ref data, length, ReadOptions.a, ComputeFrameLength(ds));

        // Strips leading item headers (FE FF in little-endian). An item of up to four bytes is
        // skipped whole, e.g. an offset table with one entry skips 8+4=12 bytes. A longer item
        // loses only its 8-byte header.
        while (data.Length >= 8 && data[0] == 254 && data[1] == 255)
        {
            uint itemLength = BitConverter.ToUInt32(data, 4);
            uint skip = 8u;

            if (itemLength <= 4u)
                skip += itemLength;

            byte[] stripped = new byte[data.Length - skip];
            Array.Copy(data, skip, stripped, 0L, data.Length - skip);
            data = stripped;
        }

        if (data.Length >= 2 && data[0] != 255 && data[1] == 255)
        {
            for (int i = 0; i + 1 < data.Length; i += 2)
                DicomUtilities.Swap(ref data[i], ref data[i + 1]);
        }

        // Trailing 8 bytes starting FE FF are a delimiter item and are cut off.
        if (data.Length >= 8 && data[data.Length - 8] == 254 && data[data.Length - 7] == 255)
            Array.Resize(ref data, data.Length - 8);

        // FF 4F at the start selects JPEG 2000 lossy. Otherwise the result of JpegCodecBase.b
        // picks the syntax; null sets IsActive, and an unmatched value leaves the syntax
        // unchanged.
        if (data.Length >= 2 && data[0] == 255 && data[1] == 79)
        {
            TransferSyntax = (string)DicomUIDs.TransferSyntaxes.JPEG2000Lossy;
        }
        else
        {
            JpegCodecBase.ColourMode? id = JpegCodecBase.b(data);

            if (!id.HasValue)
            {
                IsActive = true;
            }
            else if (id.Value == JpegCodecBase.ColourMode.t)
            {
                TransferSyntax = (string)DicomUIDs.TransferSyntaxes.JPEGBaseline;
            }
            else if (id.Value == JpegCodecBase.ColourMode.u)
            {
                TransferSyntax = (string)DicomUIDs.TransferSyntaxes.JPEGExtended;
            }
            else if (id.Value == JpegCodecBase.ColourMode.w)
            {
                TransferSyntax = (string)DicomUIDs.TransferSyntaxes.JPEGLossless;
            }
        }

        AddFragment(data);

        return len;
    }
}
