/*
 * Holds encapsulated pixel data as groups of fragment streams, with one group per frame. Fragments
 * come either from a whole byte value when the attribute changes, or from items read off a codec.
 * The fragments and the offset table can then be passed to a validation callback that may replace
 * both.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System;
using WelroVo;
using WelroVo.EventArguments;

class FragmentedPixelData: FragmentCodec, ISetObserver
{
  internal FragmentedPixelData(string transferSyntax): base(DicomUid.b(transferSyntax)) {}
  /// <summary>
  /// Any new value throws away every existing group before its bytes are split into fragments
  /// again.
  /// </summary>
  public void OnChange(object value, string name, DicomDataSet dataSet, bool flag)
  {
    FragmentGroups.Clear();
    this.AddBytes(value as byte[]);
  }

  internal override int GetGroupIndex(int frame)
  {
    // Frames are 1-based, so frame 3 maps to group 2.
    return frame - 1;
  }

  internal override PixelDataReader Reopen(bool copy)
  {
    // MemberwiseClone is shallow, so the clone shares the same fragment lists and offset array as
    // this instance.
    FragmentedPixelData clone = MemberwiseClone() as FragmentedPixelData;
    if(copy)
    {
      this.CopyFrom(clone);
      PixelDataReader.ClearFrameCache(clone);
    }
    return clone;
  }

  internal override uint CopyFrameBytes(DicomDataCodec codec, Priority2 priority, DicomDataSet dataSet, uint frame)
  {
    ushort doublet;
    uint count;
    long position;
    byte[] singlet;
    uint offsetTableLength = 0;
    // The offset table is read first, and its size is included in the returned byte total.
    uint length = this.ReadFragments(codec, priority, dataSet, ref offsetTableLength);
    if(priority == Priority2.Lowest)
    {
      doublet = 57344;
      // Items are read one after another until a tag other than 57344 appears or the codec runs
      // out of data.
      while(doublet == 57344 && codec.HasPendingData())
      {
        count = 0;
        position = codec.BytesRead;
        length += codec.ReadUInt16AndUInt32(priority, ref doublet, ref count);
        if(doublet == 57344)
        {
          singlet = DicomUtilities.CreateByteArray(count);
          length += codec.ReadByteArrayValue(priority, ref singlet, count, ReadOptions.a, 1u);
          // Only for JPEG Baseline: a fragment starting D8 FF has its bytes swapped in pairs and
          // becomes FF D8. With an odd length, the last byte stays where it is.
          if(count >= 2 && singlet[0] != 255 && singlet[1] == 255 && this.GetTransferSyntaxUid() == (string)DicomUIDs.TransferSyntaxes.JPEGBaseline)
          {
            for(int index = 0; index + 1 < singlet.Length; index += 2)
            {
              DicomUtilities.Swap(ref singlet[index], ref singlet[index + 1]);
            }
          }
          // The position from before the tag read is stored, so it gives the fragment's start in
          // the source.
          this.AddFragment(new StreamView(singlet), position);
        }
      }
      DicomGlobal.RaiseValidateFragments(this, dataSet);
    }
    else
    {
      // At other priorities, fragments are only measured and not stored.
      length += this.SumFragmentLengths(codec, priority, dataSet);
    }
    return length;
  }

  internal void ValidateFragments(Action<ValidateFragmentsArgs> validate, DicomDataSet dataSet)
  {
    ValidateFragmentsArgs args;
    List<List<Stream>>
      fragments = new List<List<Stream>>();
    foreach(List<StreamView> group in FragmentGroups)
    {
      fragments.Add(new List<Stream>(group.Select(u => u.BaseStream)));
    }
    args = new ValidateFragmentsArgs();
    args.Fragments = fragments;
    if(FragmentOffsets != null)
      args.BasicOffsetTable = FragmentOffsets.Clone() as uint[];
    args.DataSet = dataSet;
    validate(args);
    if(!args.Modified)
      return;
    FragmentOffsets = args.BasicOffsetTable;
    // When Modified is set, the groups are rebuilt, and each returned stream is wrapped as a view
    // over its full length.
    FragmentGroups.Clear();
    foreach(List<Stream> streams in args.Fragments)
    {
      List<StreamView> frag = new List<StreamView>();
      FragmentGroups.Add(frag);
      foreach(Stream stream in streams)
      {
        frag.Add(new StreamView(stream, 0, stream.Length));
      }
    }
  }
}
