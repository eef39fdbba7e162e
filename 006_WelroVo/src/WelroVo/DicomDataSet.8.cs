/*
 * Extends the DICOM data set with validation, pixel-data handling, bulk-data merging, file output
 * and image-format setup. Validation walks each attribute and recurses into sequence items,
 * tracking the current position on a shared stack so errors can be located. Pixel data is held in
 * a decoder attached to the PixelData attribute, and SetDicomCodec or SetNonDicomCodec install
 * that decoder. SaveToFile opens the file and stores the Reader that WriteToFileStream later
 * needs, since WriteToFileStream writes nothing when Reader is unset. Bulk data is resolved per
 * attribute through a caller-supplied fetch function or a web download.
 */
using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace WelroVo
{
    /// <summary>
    /// The contents of a DICOM file.
    /// </summary>
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {
        /// <summary>
        /// Sets the shared pattern and default validation flags once per type. The pattern accepts
        /// one to eight backslash-separated parts, each of one to eight upper-case letters, digits,
        /// spaces or underscores.
        /// </summary>
        static DicomDataSet()
        {
            InvalidFileNamePattern = new Regex(@"^([0-9A-Z _]{1,8}\\){0,7}[0-9A-Z _]{1,8}$");
            DefaultValidationTypes2 = ValidationTypes.Basic | ValidationTypes.CharacterSet;
        }

        private static void CopyContentSequence(DicomDataSet source, DicomDataSet target)
        {
            // Returns early when the source has no content sequence with a value, so the target is
            // left untouched.
            if (!source.GetAttributeByKeyword(Keyword.ContentSequence).ExistsWithValue)
                return;

            // Only items that pass HasConceptModifier are kept, and the target gets a content
            // sequence only when at least one item qualifies.
            var items = source.GetAttributeByKeyword(Keyword.ContentSequence).sequence.Where(HasConceptModifier);
            if (items.Any())
                target.AddSequence(Keyword.ContentSequence, new DicomDataSetCollection { items });
        }

        /// <summary>
        /// Finds the first item whose keyword attribute string equals value, searching in order. If
        /// none matches, it appends a new empty item and sets created to true. The new item does
        /// not get the searched value, so the caller must set it.
        /// </summary>
        private DicomDataSet FindItemByValue(string value, Keyword keyword, out bool created)
        {
            // Items is created lazily, so an empty collection is searched and the first call
            // always creates an item.
            if (Items == null)
                Items = new DicomDataSetCollection();

            foreach (DicomDataSet item in Items)
            {
                if (item.GetAttributeByKeyword(keyword).String == value)
                {
                    created = false;
                    return item;
                }
            }

            created = true;
            DicomDataSet newItem = new DicomDataSet();
            Items.Add(newItem);
            // The new item inherits this data set's validation flags, so later validation treats
            // it the same way.
            newItem.ValidationTypes = ValidationTypes;
            return newItem;
        }

        internal void SetFrameTiming(float frameTime)
        {
            this.Add(Keyword.FrameIncrementPointer, BitConverter.GetBytes(0x10630018));
            // FrameTime is stored as 1000 divided by the argument. For example, 25 gives 40.
            this.Add(Keyword.FrameTime, 1000f / frameTime);
        }

        internal void ApplyPixelChanges()
        {
            Pixels.Attach(this);
        }

        internal event AttributeLoader OnUpdate
        {
            add
            {
                // Lock-free subscribe. If another thread replaced the delegate between the read
                // and the swap, CompareExchange returns that newer value and the loop retries with
                // it, so no handler is lost.
                AttributeLoader current = UpdateDelegate;
                AttributeLoader previous;
                do
                {
                    previous = current;
                    current = Interlocked.CompareExchange(ref UpdateDelegate, (AttributeLoader)Delegate.Combine(previous, value), previous);
                }
                while (current != previous);
            }
            remove
            {
                // Same retry loop as add, using Delegate.Remove.
                AttributeLoader current = UpdateDelegate;
                AttributeLoader previous;
                do
                {
                    previous = current;
                    current = Interlocked.CompareExchange(ref UpdateDelegate, (AttributeLoader)Delegate.Remove(previous, value), previous);
                }
                while (current != previous);
            }
        }

        internal void RaiseUpdate() => UpdateDelegate?.Invoke();

        public void DecompressAll()
        {
            if (Pixels != null)
                Pixels.Decompress(this);
        }

        /// <summary>
        /// Validate the data set and throw an exception at the first error
        /// </summary>
        public void Validate()
        {
            // The collector built with true makes the first reported error throw instead of being
            // collected.
            this.ValidateItems(new ValidationErrorCollector(true, ValidationTypes), new Stack<ItemLocation>());
        }

        /// <summary>
        /// Validate the data set and return the collected errors
        /// </summary>
        /// <returns>List of validation exceptions</returns>
        public List<DicomValidationException> ValidateAll()
        {
            ValidationErrorCollector res = new ValidationErrorCollector(false, ValidationTypes);
            this.ValidateItems(res, new Stack<ItemLocation>());
            return res.Errors;
        }

        /// <summary>
        /// Skips attributes without a value and recurses into each sequence item with the same
        /// collector and path. Non-sequence attributes validate their own value, and only
        /// string-typed ones receive their string form.
        /// </summary>
        internal void ValidateItems(ValidationErrorCollector E, Stack<ItemLocation> Path)
        {
            foreach (DicomAttribute A in this)
            {
                if (!A.ExistsWithValue)
                    continue;

                if (A.VR == "SQ")
                {
                    // With IgnorePrivateSequences set, a private sequence and everything inside it
                    // is skipped.
                    if ((ValidationTypes & ValidationTypes.IgnorePrivateSequences) != 0 && A.IsPrivate)
                        continue;

                    DicomDataSetCollection SQ = (DicomDataSetCollection)A.Value;

                    // A query allows only one item per sequence
                    if (E.ValidationKind == ValidationTypes.ForQuery && SQ.Count > 1)
                        E.Report(new DicomValidationException(600, A, Path, 0));

                    // Increment path into sequence
                    ItemLocation location = new ItemLocation(A, 0);
                    // One location object is pushed per sequence and its Index is overwritten for
                    // each item, numbered from 1. Errors raised in item 3 therefore report index
                    // 3. The matching Pop keeps the stack balanced for sibling attributes.
                    Path.Push(location);

                    // Validate all sub items
                    for (int I = 0; I < SQ.Count; I++)
                    {
                        DicomDataSet DD = SQ[I];
                        location.Index = I + 1;
                        DD.ValidateItems(E, Path);
                    }

                    // Decrement path
                    Path.Pop();
                }
                else
                {
                    if ((ValidationTypes & ValidationTypes.IgnorePrivateAttributes) != 0 && A.IsPrivate)
                        continue;

                    // Non-string representations pass null, so ValidateValue must work from the
                    // attribute itself.
                    string str = A.ValueRepresentation.isString ? A.String : null;
                    A.ValidateValue(E, str, Path);
                }
            }
        }

        /// <summary>
        /// Gets the pixel data of a frame as it is held, together with its transfer syntax.
        /// </summary>
        /// <param name="Frame">The frame to be accessed</param>
        /// <returns>An Array containing the pixel data</returns>
        public Array OriginalPixelData(int Frame, out string TransferSyntax)
        {
            if (Pixels != null)
            {
                // A codec returns the frame's encoded bytes as read into memory, with the codec's
                // transfer syntax. Other decoders return the frame's pixel array with the syntax
                // the data set was loaded with.
                if (Pixels is PixelDataCodec)
                {
                    TransferSyntax = Pixels.TransferSyntaxUid();
                    System.IO.MemoryStream ms = new System.IO.MemoryStream();
                    (Pixels as PixelDataCodec).GetFrameStream(Frame, this).CopyTo(ms);
                    return ms.ToArray();
                }
                else
                {
                    TransferSyntax = OriginalTS;
                    return Pixels.GetPixels(Frame, this, null, true).GetArrayData();
                }
            }
            else
            {
                // Without pixel data, the caller gets an empty syntax string and a null array.
                TransferSyntax = "";
                return null;
            }
        }

        /// <summary>
        /// Saves the data set to the specified path
        /// </summary>
        /// <param name="Path"></param>
        internal void SaveToFile(string Path)
        {
            this.FilePath = Path;
            // FileMode.Create truncates any existing file. The stream stays open in FileStream,
            // and Reader is kept so WriteToFileStream can append pixel-related output later.
            FileStream = new System.IO.FileStream(Path, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
            Reader = new StreamSegment(FileStream, true, Phase.Encapsulated, true);
            Reader.StoreMessage(Phase.Encapsulated, this, true, OriginalTS, null, null);
        }

        internal void WriteToFileStream()
        {
            if (Pixels != null)
            {
                if (Reader != null)
                {
                    // Only attributes passing HasValidCode are written, wrapped in a new data set.
                    // The closing WriteValue follows only when at least one was written.
                    var dataParts = this.Where(HasValidCode);
                    if (dataParts.Any())
                    {
                        new DicomDataSet(dataParts).WriteAttributes(Reader, Phase.Encapsulated);
                        Reader.WriteValue(TagKind.Default2, Phase.Encapsulated, false);
                    }
                }
                // Pixels is released whenever it exists, even when Reader is null and nothing was
                // written.
                Pixels.Release();
            }
        }

        /// <summary>
        /// Merges retrieved bulk data into the dataset
        /// </summary>
        /// <param name="GetData">Retrieves the bulk data from a URI</param>
        /// <param name="RequireBulkData"></param>
        public void MergeBulkData(Func<System.Uri, byte[]> GetData, bool RequireBulkData)
        {
            // Visits every attribute path and resolves only those that carry a bulk-data URI.
            ForEachAttribute(P =>
            {
                DicomAttribute A = GetAttribute(P);
                if (!string.IsNullOrEmpty(A.BulkDataUri))
                    ResolveBulkData(A, GetData, RequireBulkData);
            });
        }

        private byte[] DownloadBulkData(System.Uri uri)
        {
            using (var client = new System.Net.WebClient())
            {
                return client.DownloadData(uri);
            }
        }

        private void ResolveBulkData(DicomAttribute dicomAttribute, Func<System.Uri, byte[]> getData, bool requireBulkData)
        {
            // When data is returned, the attribute gets the bytes and its URI is cleared, so a
            // later merge skips it. When null is returned, a warning is logged and the URI stays.
            // Exception 714 is thrown only when bulk data is required.
            byte[] data = getData(new System.Uri(dicomAttribute.BulkDataUri));
            if (data != null)
            {
                dicomAttribute.SetBytes(data, false);
                dicomAttribute.BulkDataUri = null;
                return;
            }
            string str = string.Format("No BulkData obtained from {0} for attribute ({1},{2})", dicomAttribute.BulkDataUri, dicomAttribute.GroupNumber.ToString("X4"), dicomAttribute.ElementNumber.ToString("X4"));
            Logger.LogMessage(null, LogLevel.L_WARN, str);
            if (requireBulkData)
                throw new DicomException(714, dicomAttribute.BulkDataUri, dicomAttribute.GroupNumber.ToString("X4"), dicomAttribute.ElementNumber.ToString("X4"));
        }

        /// <summary>
        /// Retrieves all bulk data and merges it back into the data set
        /// </summary>
        public void GetAllBulkData()
        {
            ForEachAttribute(ResolveDelayedData);
        }

        public void GetAllURIBulkData()
        {
            // Downloads each URI over the web with bulk data required, so the first missing
            // download throws after its warning.
            MergeBulkData(DownloadBulkData, true);
        }

        /// <summary>
        /// Updates the data set to indicate that the pixel data is
        /// compressed according to the supplied Transfer Syntax.
        /// </summary>
        /// <param name="TS"></param>
        public void SetDicomCodec(WelroVo.DicomUIDs.UID TS, WelroVo.DicomCodecs.IDecompressor dec, System.IO.Stream Stream)
        {
            // Sets the transfer syntax first. The decompressor array is sized to FrameCount only
            // if absent, and only slot 0 is filled here. The stream becomes the single fragment of
            // a new reader, which is attached as the PixelData attribute's decoder.
            SetTransferSyntax((string)TS);
            if (Decompressors == null)
                Decompressors = new WelroVo.DicomCodecs.IDecompressor[FrameCount];

            Decompressors[0] = dec;
            var px = new PixelDataReader((string)TS);
            px.AppendStreamFragment(Stream);
            PixelDataDecoder pixels = px;

            DicomAttribute att = new DicomAttribute(Keyword.PixelData, this);
            att.pixels = pixels;
            Add(att);
        }

        /// <summary>
        /// Updates the data set to indicate that the pixel data is
        /// non-DICOM, supplied by a frame source.
        /// </summary>
        /// <param name="source"></param>
        public void SetNonDicomCodec(IFrameSource source)
        {
            // The marker syntax NON-DICOM is recorded, and frames then come from the supplied
            // source through FrameSourceImage.
            SetTransferSyntax("NON-DICOM");

            PixelDataDecoder pixels = new FrameSourceImage(source);

            DicomAttribute att = new DicomAttribute(Keyword.PixelData, this);
            att.pixels = pixels;
            Add(att);
        }

        /// <summary>
        /// Sets the image description attributes from the supplied arguments
        /// </summary>
        /// <param name="BitDepth">no. bits per pixel</param>
        /// <param name="SamplesPerPixel">no. samples per pixel</param>
        /// <param name="T">transformation applied to the pixel size</param>
        /// <param name="Size">size in pixels of source image</param>
        /// <param name="AspectRatio">pixel width/height</param> 
        internal void ConfigureImageFormat(int BitDepth, int SamplesPerPixel, Matrix T, Size Size, float AspectRatio)
        {
            // One sample per pixel gives MONOCHROME2, anything else gives RGB. Pixels are unsigned
            // with planar configuration 0.
            Add(Keyword.SamplesPerPixel, SamplesPerPixel);

            if (SamplesPerPixel == 1)
            {
                AddText(Keyword.PhotometricInterpretation, "MONOCHROME2");
            }
            else
            {
                AddText(Keyword.PhotometricInterpretation, "RGB");
            }

            AddUInt16(Keyword.Rows, (ushort)Size.Height);
            AddUInt16(Keyword.Columns, (ushort)Size.Width);
            AddUInt16(Keyword.BitsStored, (ushort)BitDepth);
            // For BitDepth 12, HighBit is 11, WindowCenter is 2048 and WindowWidth is 4095.
            AddUInt16(Keyword.HighBit, (ushort)(BitDepth - 1));
            AddUInt16(Keyword.PixelRepresentation, (ushort)0);
            SetPlanarConfiguration(0);
            Add(Keyword.WindowCenter, 1 << (BitDepth - 1));
            Add(Keyword.WindowWidth, (1 << BitDepth) - 1);

            // Transforms a pixel-shaped size of AspectRatio by 1 and takes the absolute
            // width-to-height ratio. A ratio within 1 percent of 1 writes no PixelAspectRatio. A
            // ratio of 1.5 gives (int)(3780 + 0.5) = 3780, stored as 3780\2520.
            SizeF ImageSizeInMM = MatrixExtensions.TransformSizeAbs(T, new SizeF(AspectRatio, 1));
            float fXScale = ImageSizeInMM.Width / ImageSizeInMM.Height;

            if (fXScale > 1.01 || fXScale < 0.99)
            {
                AddText(Keyword.PixelAspectRatio, string.Format("{0}\\{1}", (int)(2520 * fXScale + .5f), 2520));
            }
        }
    }
}
