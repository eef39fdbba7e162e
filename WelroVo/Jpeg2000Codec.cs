/*
 * Moves images between JPEG 2000 data and DICOM datasets, with a BitPlaneCoder doing the
 * codestream work on every path. Import parses a codestream or a JPIP stream and writes the
 * attributes that describe the image. It then stores either the decoded samples or the whole
 * source file as one encapsulated fragment. Export and Compress first turn a pixel array into
 * level-shifted coefficient planes, colour-transforming some three-plane input, and then run the
 * coder. PrepareFunction sets the dataset's sample layout and photometric interpretation for the
 * target transfer syntax and belongs before compression.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.DicomUIDs;
using WelroVo.Enums;
using WelroVo.Internal;

/// <summary>
/// The status methods below return fixed values, so callers never see partial or progressive
/// results from this class.
/// </summary>
class Jpeg2000Codec : PixelDecoder, ICompressor, ICodecBase, IDecompressor, IImporter, IExporter {
  public Jpeg2000Codec(Stream stream, DicomDataSet dataSet) {
    // Peeks at one byte and steps back, so the stream must be seekable. A raw codestream opens
    // with a 0xFF marker byte, so a zero first byte is taken as a wrapping file and FindCodestream
    // is asked for the codestream inside it.
    int firstByte = stream.ReadByte();
    stream.Position--;
    if (firstByte == 0) {
      stream = Jpeg2000Importer.FindCodestream(stream);
    }
    this.Image = new BitPlaneCoder(stream, Kind.First, dataSet);
    // Parses the main header at construction, so Layout and Component are filled before any pixel
    // request arrives.
    this.Image.ParseMain(false);
  }

  public Jpeg2000Codec(): base() { }

  public object Quality(string TransferSyntax, Dictionary<string, object> qmap, DicomDataSet dataset) {
    // Returns the entry stored under the transfer syntax, or null when the map has none; the
    // dataset is not consulted.
    return qmap.TryGetValue(TransferSyntax, out object result) ? result : null;
  }

  public void PrepareFunction(ModificationArguments ModificationArgs) {
    Jpeg2000CompressionOptions options = BitPlaneCoder.CreateCompressionOptions(ModificationArgs, ModificationArgs.OutputTransferSyntax, ModificationArgs.Quality);
    DicomDataSet dataset = ModificationArgs.DataSet;
    // Any colour input is recoded as three 8-bit unsigned RGB samples, so the dataset attributes
    // are rewritten to match the array that will be compressed.
    if (!ModificationArgs.PhotometricInterpretation.StartsWith("MONO")) {
      ModificationArgs.RequestedColourSpace = "RGB";
      dataset.Add(Keyword.SamplesPerPixel, 3);
      dataset.Add(Keyword.BitsAllocated, 8);
      dataset.Add(Keyword.BitsStored, 8);
      dataset.Add(Keyword.HighBit, 7);
      dataset.Add(Keyword.PixelRepresentation, 0);
    }
    // For the lossy syntax the recorded description carries the coder's rate, for example
    // "Irreversible JPEG 2000: Ratio ~= 10". Three planes are then labelled YBR_ICT, while the
    // lossless path labels three planes YBR_RCT.
    if (ModificationArgs.OutputTransferSyntax.Equals(TransferSyntaxes.JPEG2000Lossy.Value)) {
      double qualityJ2Kd5 = options.Rate;
      string lossyDescription = "Irreversible JPEG 2000: Ratio ~= " + qualityJ2Kd5.ToString();
      ModificationArgs.LossyDescription = lossyDescription;
      ModificationArgs.LossyMethod = "ISO_15444_1";
      if (ModificationArgs.Planes == 3) {
        dataset.Add(Keyword.PhotometricInterpretation, "YBR_ICT");
      }
    } else if (ModificationArgs.Planes == 3) {
      dataset.Add(Keyword.PhotometricInterpretation, "YBR_RCT");
    }
  }

  public void Compress(CompressionArguments args) {
    BitPlaneCoder J2Kd5 = new BitPlaneCoder(args);
    FillComponentArrays(args, J2Kd5);
    // The coder is marked initialized only for lossy or JPIP output. Lossless non-JPIP output
    // leaves the flag false.
    J2Kd5.isInitialized = J2Kd5.compressionOptions.Lossy || J2Kd5.compressionOptions.ForJpip;
    // JP2 output starts the packet-header bits afresh before encoding.
    if (args.OutputTransferSyntax == "JP2") {
      J2Kd5.WriteFlag(false);
    }
    // Runs the coder once its Coefficients hold the level-shifted planes that FillComponentArrays
    // produced.
    J2Kd5.Decode();
  }

  public object LockObject() {
    // Callers synchronise on the codec instance itself.
    return this;
  }

  public ProgressiveStatus DownloadStatus(PixelRequest Request) {
    return ProgressiveStatus.WholeImage;
  }

  public override DecompressStatus DecompressState(PixelRequest Request) {
    return DecompressStatus.None;
  }

  public int CalculatedFrameCount() {
    // Reports no frame limit.
    return int.MaxValue;
  }

  public void Export(CompressionArguments args) {
    switch (args.OutputTransferSyntax) {
      case "J2K":
      case "JPC": {
          // An exporter is handed the image alone: the codestream is made from its frame's pixels.
          if (args.SourceArray == null)
            args = new CompressionArguments(args.Image, args.Image.RawPixelValuesByFrame(args.Image.Frame), args.DestinationStream, args.OutputTransferSyntax, args.Quality, args.WriteBehaviour);
          this.Compress(args);
          return;
        }
      default: {
          // Any output syntax other than J2K or JPC is refused.
          throw new DicomException(null, 721);
        }
    }
  }

  public bool Import(ImportArguments args) {
    BitPlaneCoder J2Kd5 = null;
    switch (args.InputTransferSyntax) {
      case "JPP": {
          J2Kd5 = new JpipPixelLoader(args.DataSet, args.SourceStream as MemoryStream, 1).Image;
          break;
        }
      default: {
          J2Kd5 = new BitPlaneCoder(args.SourceStream, Kind.First, args.DataSet);
          // Unlike the constructor, this path does not look for a wrapping file; the source stream
          // is parsed as given.
          J2Kd5.ParseMain(true);
          break;
        }
    }

    int totalColorDepth = J2Kd5.Layout.GetBitDepth(0);
    var height = J2Kd5.Layout.height;
    var width = J2Kd5.Layout.width;
    var planes = J2Kd5.Layout.ComponentCount;
    // Rounds the first component's depth up to whole bytes. For example, 12 bits gives 2 bytes,
    // BitsAllocated 16 and HighBit 11.
    var bytesPerPixel = (totalColorDepth + 7) / 8;
    var bitDepth = bytesPerPixel * 8;
    int signBit = J2Kd5.Layout.IsSigned(0) ? 1 : 0;
    args.DataSet.Add(Keyword.SamplesPerPixel, planes);
    args.DataSet.Add(Keyword.Rows, height);
    args.DataSet.Add(Keyword.Columns, width);
    args.DataSet.Add(Keyword.BitsAllocated, bitDepth);
    args.DataSet.Add(Keyword.BitsStored, totalColorDepth);
    args.DataSet.Add(Keyword.HighBit, totalColorDepth - 1);
    args.DataSet.Add(Keyword.PixelRepresentation, signBit);
    args.DataSet.Add(Keyword.DigitalImageFormatAcquired, "JPEG 2000 Import");
    // For 8-bit data, the window of centre 128 and width 255 spans the full 0–255 range.
    if (totalColorDepth == 8) {
      args.DataSet.Add(Keyword.WindowCenter, 128);
      args.DataSet.Add(Keyword.WindowWidth, 255);
    }
    if (planes == 1) {
      args.DataSet.Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
    } else {
      // The component colour space is queried, but the dataset is labelled RGB whatever that call
      // yields.
      J2Kd5.Component.ColorSpace();
      args.DataSet.Add(Keyword.PhotometricInterpretation, "RGB");
    }

    args.SourceStream.Position = 0;
    // The buffer is rounded up to an even length, for example 1001 to 1002, because DICOM values
    // need even length. The last byte stays zero when the file length is odd.
    byte[] sourceArray = DicomHelpers.CreateByteArray(args.SourceStream.Length + 1 & -2);
    args.SourceStream.Read(sourceArray, 0, (int)args.SourceStream.Length);
    args.DataSet.Add(Keyword.LossyImageCompressionMethod, "ISO_15444_1");
    args.DataSet.Add(Keyword.LossyImageCompression, "01");
    // Uses the uncompressed size over the padded file size. For example, 1 plane at 512×512 with 2
    // bytes per sample gives 524288 / 52430 ≈ 10.
    float ratio = (float)((long)planes * height * width * bytesPerPixel) / sourceArray.Length;
    args.DataSet.Add(Keyword.LossyImageCompressionRatio, ratio);
    UidString transferSyntax = UidString.FromString(TransferSyntaxes.JPEG2000Lossy.Value);

    if (args.InputTransferSyntax == "JPP") {
      // JPIP data is decoded at once over the whole unit area, at full scale and synchronously,
      // and every component is requested.
      J2Kd5.DecodeTile(true, new PixelRequest(PixelRequest.UnitBounds, 1f, RequestType.Synchronous, 1, J2Kd5.Layout.ComponentCount));
      long requestedPixelCount = (J2Kd5.Layout.width - J2Kd5.Layout.originX) * (long)(J2Kd5.Layout.height - J2Kd5.Layout.blockOriginX) * J2Kd5.Layout.ComponentCount;
      // The product is computed in long and checked before the int cast, so oversized dimensions
      // raise an error instead of wrapping.
      if (requestedPixelCount < 0 || requestedPixelCount > int.MaxValue) {
        throw new InvalidDataException("JPEG 2000 image dimensions are out of range");
      }
      int pixelCount = (int)requestedPixelCount;
      Array pixelData;
      // Depths up to 8 bits give (depth-1)/8 = 0 and use bytes. Depths of 9 bits or more use
      // ushort, for example (12-1)/8 = 1.
      if ((totalColorDepth - 1) / 8 != 0) {
        pixelData = DicomHelpers.CreateUShortArray(pixelCount);
      } else {
        pixelData = DicomHelpers.CreateByteArray(pixelCount);
      }
      DecodeSamples(J2Kd5, args, pixelData, null);
      args.DataSet.Add(Keyword.PixelData, pixelData);
      return true;
    }

    // Without pixel import, only the descriptive attributes above are added.
    if (!args.ImportPixelData) {
      return true;
    }

    // The whole source file, not only its codestream, goes into a single fragment. The dataset is
    // switched to the lossy JPEG 2000 syntax to match.
    FragmentReaderBase fragments = new FragmentReaderBase(UidString.ToStringValue(transferSyntax));
    args.DataSet.SetTransferSyntax(UidString.ToStringValue(transferSyntax));
    fragments.AddFragmentBytes(sourceArray);
    args.DataSet.Add(new DicomAttribute(args.DataSet, fragments));
    return true;
  }

  internal static void FillComponentArrays(CompressionArguments args, BitPlaneCoder coder) {
    // Coefficients are indexed [plane][0][0][x, y]. The two middle levels each hold one element,
    // and x comes first.
    coder.Coefficients = new int[args.Planes][][][,];
    // Mask of the stored bits, for example 0x0FFF when 12 bits are stored.
    var NormalQuantum = (1 << coder.bitsStored) - 1;
    // Unsigned samples are shifted to centre on zero; for example, with 8 stored bits a sample of
    // 200 becomes 72. Signed input gets no shift here.
    int Level = args.isSigned ? 0 : -(1 << args.BitsStored - 1);
    // A single read cursor walks the source in row order with samples interleaved per pixel. Every
    // branch advances it one sample at a time.
    int Translated = 0;
    var TranslatedP = new int[args.Planes][][][,];
    var PlaneCount = args.Planes;
    Size size = args.Size;
    var SourceHeight = size.Height;
    var SourceWidth = size.Width;
    for (int PlaneNumber = 0; PlaneNumber < PlaneCount; PlaneNumber++) {
      TranslatedP[PlaneNumber] = new int[1][][,];
      TranslatedP[PlaneNumber][0] = new int[1][,];
      TranslatedP[PlaneNumber][0][0] = new int[SourceWidth, SourceHeight];
    }

    if (args.SourceArray is byte[] vx) {
      if (PlaneCount == 1) {
        for (int y = 0; y < SourceHeight; y++) {
          for (int x = 0; x < SourceWidth; x++) {
            TranslatedP[0][0][0][x, y] = vx[Translated++] + Level;
          }
        }
      } else if (PlaneCount == 3 && coder.Component.ColorSpace() == ComponentLayout.Planar) {
        switch (coder.Component.Wavelet()) {
          case WaveletTransform.Reversible: {
              for (int y = 0; y < SourceHeight; y++) {
                for (int x = 0; x < SourceWidth; x++) {
                  int Pixel = vx[Translated++] + Level;
                  int SRed = vx[Translated++] + Level;
                  int SBlue = vx[Translated++] + Level;
                  int G = (2 * SRed + Pixel + SBlue) >> 2;
                  int Ur = SBlue - SRed;
                  int Vr = Pixel - SRed;
                  TranslatedP[0][0][0][x, y] = G;
                  TranslatedP[1][0][0][x, y] = Ur;
                  TranslatedP[2][0][0][x, y] = Vr;
                }
              }

              break;
            }
          case WaveletTransform.Irreversible: {
              // Only the reversible transform is handled. Irreversible planar input stops with an
              // exception.
              throw new NotImplementedException("Irreversible tramsform not yet implemented");
            }
        }
      } else {
        for (int y = 0; y < SourceHeight; y++) {
          for (int x = 0; x < SourceWidth; x++) {
            for (int p = 0; p < PlaneCount; p++) {
              TranslatedP[p][0][0][x, y] = vx[Translated++] + Level;
            }
          }
        }
      }
    } else if (args.isSigned) {
      ushort[] TranslationArrayUshort = args.SourceArray as ushort[];
      // Sign extension uses masking, then XOR and subtraction of the half range. With 12 bits,
      // 0x0FFF becomes (4095 ^ 2048) - 2048 = -1, and 0x07FF stays 2047.
      var TranslationArrayOffsetUshort = 1 << coder.bitsStored - 1;
      if (PlaneCount == 1) {
        for (int y = 0; y < SourceHeight; y++) {
          for (int x = 0; x < SourceWidth; x++) {
            TranslatedP[0][0][0][x, y] = ((TranslationArrayUshort[Translated++] & NormalQuantum) ^ TranslationArrayOffsetUshort) - TranslationArrayOffsetUshort;
          }
        }
      } else if (PlaneCount == 3 && coder.Component.ColorSpace() == ComponentLayout.Planar) {
        switch (coder.Component.Wavelet()) {
          case WaveletTransform.Reversible: {
              for (int y = 0; y < SourceHeight; y++) {
                for (int x = 0; x < SourceWidth; x++) {
                  // In the signed planar path the samples are masked and sign-extended, like
                  // the single-plane and interleaved branches.
                  int pixel = ((TranslationArrayUshort[Translated++] & NormalQuantum) ^ TranslationArrayOffsetUshort) - TranslationArrayOffsetUshort;
                  int blue = ((TranslationArrayUshort[Translated++] & NormalQuantum) ^ TranslationArrayOffsetUshort) - TranslationArrayOffsetUshort;
                  int red = ((TranslationArrayUshort[Translated++] & NormalQuantum) ^ TranslationArrayOffsetUshort) - TranslationArrayOffsetUshort;
                  TranslatedP[0][0][0][x, y] = (2 * blue + pixel + red) >> 2;
                  TranslatedP[1][0][0][x, y] = red - blue;
                  TranslatedP[2][0][0][x, y] = pixel - blue;
                }
              }

              break;
            }
          case WaveletTransform.Irreversible: {
              throw new NotImplementedException("Irreversible tramsform not yet implemented");
            }
        }
      } else {
        for (int y = 0; y < SourceHeight; y++) {
          for (int x = 0; x < SourceWidth; x++) {
            for (int plane = 0; plane < PlaneCount; plane++) {
              TranslatedP[plane][0][0][x, y] = ((TranslationArrayUshort[Translated++] & NormalQuantum) ^ TranslationArrayOffsetUshort) - TranslationArrayOffsetUshort;
            }
          }
        }
      }
    } else {
      // Unsigned wide samples are masked to the stored bits before the level shift, so any bits
      // above the stored range are dropped.
      ushort[] TranslationArrayUshort = args.SourceArray as ushort[];
      if (PlaneCount == 1) {
        for (int y = 0; y < SourceHeight; y++) {
          for (int x = 0; x < SourceWidth; x++) {
            TranslatedP[0][0][0][x, y] = (TranslationArrayUshort[Translated++] & NormalQuantum) + Level;
          }
        }
      } else if (PlaneCount == 3 && coder.Component.ColorSpace() == ComponentLayout.Planar) {
        switch (coder.Component.Wavelet()) {
          case WaveletTransform.Reversible: {
              for (int y = 0; y < SourceHeight; y++) {
                for (int x = 0; x < SourceWidth; x++) {
                  int pixel = (TranslationArrayUshort[Translated++] & NormalQuantum) + Level;
                  int blue = (TranslationArrayUshort[Translated++] & NormalQuantum) + Level;
                  int red = (TranslationArrayUshort[Translated++] & NormalQuantum) + Level;
                  TranslatedP[0][0][0][x, y] = (2 * blue + pixel + red) >> 2;
                  TranslatedP[1][0][0][x, y] = red - blue;
                  TranslatedP[2][0][0][x, y] = pixel - blue;
                }
              }

              break;
            }
          case WaveletTransform.Irreversible: {
              throw new NotImplementedException("Irreversible tramsform not yet implemented");
            }
        }
      } else {
        for (int y = 0; y < SourceHeight; y++) {
          for (int x = 0; x < SourceWidth; x++) {
            for (int plane = 0; plane < PlaneCount; plane++) {
              TranslatedP[plane][0][0][x, y] = (TranslationArrayUshort[Translated++] & NormalQuantum) + Level;
            }
          }
        }
      }
    }

    // Replaces the empty array set at the start, so the coder only sees fully filled planes.
    coder.Coefficients = TranslatedP;
  }

  internal override bool IsReady() {
    // Always reports not ready.
    return false;
  }
}
