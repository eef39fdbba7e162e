using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo {
  /// <summary>
  /// DICOM data sets are modelled by this class. A data set is a collection of data elements that are sorted in order of their tag values. The interface implements the enumerable interface, so the individual data elements can be accessed using a 'foreach' statement.
  /// </summary>

  public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable {
    private void ResolveDelayedData(SequencePath path) {
      DicomAttribute targetAttribute = path.TargetAttribute;
      // With no deferred loader, a bulk data URI is the fallback. With neither, the attribute is
      // left as it is.
      if (targetAttribute.DelayedData == null) {
        if (!string.IsNullOrEmpty(targetAttribute.BulkDataUri)) {
          this.ResolveBulkData(targetAttribute, (Uri s) => this.DownloadBulkData(s), true);
        }
        return;
      }
      byte[] array = targetAttribute.DelayedData(this);
      if (array != null) {
        targetAttribute.SetBytes(array, false);
        // The loader is cleared only after it returns bytes, so it is not run again. On a null
        // result it stays set and is retried on the next access, logging this warning each time.
        targetAttribute.DelayedData = null;
        return;
      }
      Logger.LogMessage(null, LogLevel.L_WARN, string.Format("No BulkData obtained from DelayedData for attribute ({0},{1})", targetAttribute.GroupNumber.ToString("X4"), targetAttribute.ElementNumber.ToString("X4")));
    }
    internal class ImageDecompressor : SimpleCodec {
      public ImageDecompressor() : base(16, false){
      }
      /// <summary>
      /// Decompress the pixel data.
      /// </summary>
      /// <param name="args">Arguments to the decompressor operation. See <see cref="DecompressionArguments"/>.</param>
      public override void Decompress(DecompressionArguments args) {
        // Byte destinations receive the frame bytes directly with no intermediate copy.
        if (args.DestinationArray is byte[]) {
          args.SourceStream.Read(args.DestinationArray as byte[], 0, (int)args.DataSet.NativeFrameLength);
        } else if (args.DestinationArray is ushort[]) {
          // The buffer is sized to the whole stream but only one native frame is read into it.
          // BlockCopy then copies stream-length bytes, so the ushort destination must hold at
          // least that many bytes.
          byte[] array = new byte[args.SourceStream.Length];
          args.SourceStream.Read(array, 0, (int)args.DataSet.NativeFrameLength);
          Buffer.BlockCopy(array, 0, args.DestinationArray, 0, (int)args.SourceStream.Length);
        }
      }
    }
    private class ChangeListener {
      public int[] Samples;
      public int Offset;
      public int Tag2;
      public int Size2;
    }
    private struct ElementSlot {
      public readonly Keyword Keyword;
      public readonly AccessMode Access;
      public ElementSlot(Keyword keyword, AccessMode access) {
        this.Keyword = keyword;
        this.Access = access;
      }
    }
    private enum AccessMode {
      Standard,
      Delayed,
      Bulk
    }
    internal delegate void AttributeLoader();
  }
}
