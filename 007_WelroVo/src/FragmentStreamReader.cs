/*
 * Reads encapsulated pixel data as fragments from a stream and groups those fragments by frame.
 * CopyFrameBytes either defers parsing when an offset table is usable or collects every fragment
 * as the source is read. GetGroupIndex later parses groups on demand, starting from a table offset
 * or from where the last parse stopped. Source, basePosition and the parse cursor are shared by
 * these paths and must be set through Attach before any group is parsed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WelroVo;

/// <summary>
/// reads encapsulated pixel data fragments directly from the underlying stream
/// </summary>
internal class FragmentStreamReader : FragmentCodec
{
    /// <summary>
    /// stream holding the fragment data
    /// </summary>
    protected PixelStream Source = null;
    /// <summary>
    /// Number of groups requested by the last GetGroupIndex call; paired with parsedPosition to
    /// resume parsing.
    /// </summary>
    private int parsedCount = 0;
    /// <summary>
    /// Absolute stream position just after the last parsed group.
    /// </summary>
    private long parsedPosition = 0;
    /// <summary>
    /// Absolute stream position of the fragment data; table offsets are relative to it.
    /// </summary>
    protected long basePosition = 0;

    /// <summary>
    /// constructor
    /// </summary>
    internal FragmentStreamReader(string szFileName)
        : base(DicomUid.b(szFileName))
    {
    }

    /// <summary>
    /// attaches the reader to a stream
    /// </summary>
    /// <param name="xs">stream to read from</param>
    /// <param name="lStartPosition">stream position of the fragment data</param>
    /// <param name="lReserved">not used</param>
    internal void Attach(System.IO.Stream xs, long lStartPosition, long lReserved)
    {
        Source = new PixelStream(xs);
        this.basePosition = lStartPosition;
        // Resets the parse cursor so a sequential parse starts at the beginning of the data.
        parsedPosition = this.basePosition;
    }

    /// <summary>
    /// clone function overriding layer 1
    /// </summary>
    internal override PixelDataReader Reopen(bool bCloneElements)
    {
        FragmentStreamReader sr = MemberwiseClone() as FragmentStreamReader;

        // Without element cloning the copy shares Source and cached state with this instance.
        if (!bCloneElements)
            return sr;

        this.CopyFrom(sr);

        if (Source != null)
            sr.Source = Source.h();

        // The clone's frame cache is cleared so it does not reuse frames cached by this instance.
        PixelDataReader.ClearFrameCache(sr);
        return sr;
    }

    /// <summary>
    /// data read function
    /// </summary>
    internal override uint CopyFrameBytes(DicomDataCodec ex, Priority2 dc, DicomDataSet xr, uint ce)
    {
        // quick read
        bool quickRead = ex.HasTrailingPadding() && ex.GetReadLimit() <= 0 && DicomGlobal.GetRegWord("DisableQuickRead", 0) == 0;
        uint fragmentCount = 0;
        uint ln = this.ReadFragments(ex, dc, xr, ref fragmentCount);
        // With no fragments counted there is no offset table to rely on, so the full read is used.
        if (fragmentCount == 0)
            quickRead = false;

        // A nonzero dc only adds up fragment lengths and does not attach a stream.
        if (dc != 0)
        {
            ln += this.SumFragmentLengths(ex, dc, xr);
            return ln;
        }

        StreamBackedSource eh = null;
        if (ex.HasTrailingPadding())
        {
            eh = ex as StreamBackedSource;
            this.Attach(eh.GetStream(), eh.BytesRead, 0L);

            if (quickRead)
            {
                this.basePosition = eh.BytesRead;
                if (fragmentCount > 4)
                {
                    // Reads a 32-bit value 4 bytes past the start; for example, if
                    // FragmentOffsets[1] is 100 and this value is 200, the offsets are discarded.
                    uint lq = BitConverter.ToUInt32(DicomUtilities.ReadBytesAt(Source, this.basePosition + 4, 4), 0);
                    if (FragmentOffsets[1] < lq)
                    {
                        FragmentOffsets = null;
                        quickRead = false;
                    }
                }

                if (quickRead)
                {
                    // Quick read stops consuming the source here, so groups are parsed later by
                    // GetGroupIndex.
                    eh.MarkFinished();
                    return 0;
                }
            }
        }

        // otherwise normal read
        bool finished = false;
        while (!finished && ex.HasPendingData())
        {
            long lPosition = eh.BytesRead;
            StreamView item = new StreamView(Source, ref lPosition, ref finished);
            if (!finished)
                this.AddFragment(item, eh.BytesRead - this.basePosition);
            // Advances the source past the fragment so the next loop pass reads the following one.
            eh.BytesRead = lPosition;
            eh.ReadFrom(eh.BytesRead, dc);
        }
        return ln;
    }

    /// <summary>
    /// parses the fragments in the data stream up to the given group, returning the group index
    /// </summary>
    internal override int GetGroupIndex(int surrogate)
    {
        // Converts the 1-based request to a 0-based group index; special transfer syntaxes always
        // use group 0.
        int le = surrogate - 1;
        if (DicomUtilities.IsSpecialTransferSyntax(this.GetTransferSyntaxUid()))
            le = 0;

        // The lock keeps concurrent callers from moving the shared stream position and group list.
        lock (this)
        {
            if (FragmentGroups.Count > le && FragmentGroups[le].Count > 0)
                return le;

            if (FragmentOffsets == null)
                throw new DicomException(708, surrogate.ToString());

            int iThisElement;
            long lPosition;
            // For example, a request of 3 with 5 offsets and 1 parsed group starts at group 1, at
            // FragmentOffsets[1] + basePosition.
            if (le >= 0 && FragmentOffsets.Length > le)
            {
                iThisElement = Math.Min(le, FragmentGroups.Count);
                lPosition = FragmentOffsets[iThisElement] + this.basePosition;
            }
            else
            {
                // Outside the table, parsing resumes where the previous call stopped.
                iThisElement = parsedCount;
                lPosition = parsedPosition;
            }

            for (; iThisElement < le + 1; iThisElement++)
            {
                bool finished = false;
                List<StreamView> qi = new List<StreamView>();

                // A group ends at the next table offset; the last group, or any group without a
                // table entry, runs until the stream reports the end.
                long lEnd = (FragmentOffsets != null && FragmentOffsets.Length > iThisElement + 1)
                    ? FragmentOffsets[iThisElement + 1] + this.basePosition
                    : long.MaxValue;

                while (!finished && lPosition < lEnd)
                {
                    StreamView item = new StreamView(Source, ref lPosition, ref finished);
                    if (!finished)
                        qi.Add(item);
                }

                // Groups are appended, so group indexes follow the order in which they are parsed.
                FragmentGroups.Add(qi);
            }

            this.parsedPosition = lPosition;
            this.parsedCount = surrogate;
            return le;
        }
    }

    private void ReleaseSource()
    {
        lock (this)
        {
            // Setting Source to null makes a second call do nothing.
            if (Source != null)
            {
                Source.Close();
                Source = null;
            }
        }
    }

    /// <summary>
    /// called by base destructor
    /// </summary>
    protected override void DisposeManaged(bool f)
    {
        // The stream is released only for explicit disposal; the base cleanup always runs.
        if (f)
        {
            this.ReleaseSource();
        }
        base.DisposeManaged(f);
    }

    /// <summary>
    /// called to close and free the non-managed resources (normally the stream)
    /// </summary>
    public void Close()
    {
        // Closing is the same as explicit disposal, so the stream is closed and released.
        this.DisposeManaged(true);
    }

}
