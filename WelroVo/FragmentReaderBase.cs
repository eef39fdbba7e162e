/*
 * Holds encapsulated pixel data as a list of fragment groups, filled either from a pushed byte
 * array or by reading item-tagged fragments from a codec. ReadFrame walks the item headers, copies
 * each fragment into memory, byte-swaps a swapped baseline JPEG fragment, appends it with its
 * stream position and, at nesting level zero, raises a frame-received event on the current server.
 * GetFrameIndex maps a frame number to a fragment group, Wrap returns a shallow or deep copy, and
 * ValidateFragments hands fragment streams and a cloned offset table to a handler, rebuilding
 * state only if the handler marks them modified.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using WelroVo;
using WelroVo.EventArguments;
using DicomUIDs = WelroVo.DicomUIDs;

/// <summary>
/// Base class for encapsulated (fragmented) pixel data.
/// </summary>
internal class FragmentReaderBase : FragmentedFrames, IImageReceiver
{
  /// <summary>
  /// Constructor.
  /// </summary>
  /// <param name="aTag">The tag represented by the buffer.</param>
  internal FragmentReaderBase(string aTag) : base(UidString.FromString(aTag))
  { }

  /// <summary>
  /// Replaces all held fragments with the incoming data; the other arguments are ignored, and
  /// anything that is not a byte array reaches AddFragmentBytes as null.
  /// </summary>
  public void Receive(
    object       aData,
    string       aTransferSyntax,
    DicomDataSet aDataSet,
    bool         aCopy)
  {
    Fragments.Clear();
    AddFragmentBytes(aData as byte[]);
  }

  internal override int GetFrameIndex(int aFrame)
  {
    // When transcoding is needed every frame maps to group 0; otherwise frames are one-based, so
    // frame 3 reads group 2.
    int index = DicomHelpers.NeedsPixelTranscoding(GetTransferSyntax()) ? 0 : aFrame - 1;

    lock (this)
    {
      if (Fragments.Count > index && Fragments[index].Count > 0)
        return index;
    }

    // A missing or empty group raises error 708 with the requested frame number.
    throw new DicomException(708, aFrame.ToString());
  }

  internal override PixelDataProvider Wrap(bool aDeepClone)
  {
    // MemberwiseClone shares the fragment and offset references with this instance.
    FragmentReaderBase clone = MemberwiseClone() as FragmentReaderBase;
    if (aDeepClone)
    {
      CopyFrom(clone);
      PixelDataProvider.ClearSlots(clone);
    }

    return clone;
  }

  internal override uint ReadFrame(
    DataElementCodec aCodec,
    ScanMode         aMode,
    DicomDataSet     aDataSet,
    uint             aLength)
  {
    uint offsetTableLength = 0;
    uint written = ComputeFragmentLength(aCodec, aMode, aDataSet, ref offsetTableLength);

    // Non-default scan modes only add up lengths and store no fragments.
    if (aMode != ScanMode.Default)
      return written + ComputeDataLength(aCodec, aMode, aDataSet);

    // 0xE000 is the element number of the item tag, so the loop stops at the first non-item tag,
    // such as a sequence delimiter.
    ushort tag = ITEM_TAG;
    while (aCodec.HasMoreData())
    {
      uint fragmentLength = 0;
      // Taken before the tag pair is read, so the stored position points at the item header.
      long position = aCodec.bytesRead;
      written += aCodec.EncodeTagPair(aMode, ref tag, ref fragmentLength);
      if (tag != ITEM_TAG)
        break;

      byte[] bytes = DicomHelpers.CreateByteArray(fragmentLength);
      int index = 0;
      written += aCodec.WriteArray(aMode, bytes, ref index, fragmentLength, TagKind.Default2, 0u);

      // byte-swapped baseline JPEG
      if (fragmentLength >= 2 && bytes[0] != 0xFF && bytes[1] == 0xFF &&
          GetTransferSyntax() == (string)DicomUIDs.TransferSyntaxes.JPEGBaseline)
      {
        // JPEG markers begin with 0xFF, so a second byte of 0xFF suggests swapped 16-bit words;
        // swapping turns D8 FF into FF D8, and an odd trailing byte stays put.
        for (int i = 0; i + 1 < bytes.Length; i += 2)
          DicomHelpers.Swap(ref bytes[i], ref bytes[i+1]);
      }

      // Empty fragments are stored through AddFragmentBytes rather than as a segment.
      if (bytes.Length != 0)
        AddFragment(new StreamSegment(bytes), position);
      else
        AddFragmentBytes(bytes);

      AssociationWorker worker = aCodec as AssociationWorker;
      if (worker != null && aCodec.GetNestingLevel() == 0)
      {
        DicomServer server = worker.CurrentServer();
        if (server != null)
          server.RaiseFrameReceived(worker.GetAbstractSyntaxes, Fragments == null ? 1 : Fragments.Count, aDataSet);
      }
    }

    DicomGlobal.ValidateDataSet(this, aDataSet);
    return written;
  }

  internal void ValidateFragments(
    Action<ValidateFragmentsArgs> handler,
    DicomDataSet                  dataSet)
  {
    // The new lists hold the same underlying streams, not copies.
    List<List<Stream>> fragments = new List<List<Stream>>();
    foreach (List<StreamSegment> fragment in Fragments)
      fragments.Add(new List<Stream>(fragment.Select(x => x.BaseStream)));

    ValidateFragmentsArgs args = new ValidateFragmentsArgs() { Fragments = fragments };
    if (Offsets != null)
      args.BasicOffsetTable = Offsets.Clone() as uint[];

    args.DataSet = dataSet;
    handler(args);
    // Nothing changes unless the handler sets Modified.
    if (!args.Modified)
      return;

    // The handler's offset table is taken as given, even null.
    Offsets = args.BasicOffsetTable;
    Fragments.Clear();
    foreach (List<Stream> streams in args.Fragments)
    {
      List<StreamSegment> segments = new List<StreamSegment>();
      Fragments.Add(segments);
      foreach (Stream newFragment in streams)
        segments.Add(new StreamSegment(newFragment, 0, newFragment.Length));
    }
  }

  private const ushort ITEM_TAG = 0xE000;
}
