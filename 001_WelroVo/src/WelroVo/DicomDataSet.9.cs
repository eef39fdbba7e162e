/*
 * Holds part of the DicomDataSet partial class: recursive validation of attributes and nested
 * sequence items, access to a frame's pixel data as stored, and building a new dataset from a
 * chosen subset of frames. Validate walks attributes in enumeration order and recurses into each
 * sequence item, keeping a shared stack of item locations that it pushes and pops around each
 * sequence. ExtractFrames clones the dataset, trims the per-frame data, gives the copy a new
 * instance UID, records the extraction and contributing equipment, and replaces its pixel source.
 * Small helper types for a native codec, attribute requests and concept-modifier filtering are
 * nested here too.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using WelroVo.Enums;

namespace WelroVo
{
    /// <summary>
    /// Class representing a Dicom dataset (e.g. an object). This is the main class for working with WelroVo.
    /// </summary>   
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IEnumerable, IDisposable
    {
        static DicomDataSet()
        {
            // Datasets validate basic rules and character set terms unless their validation types
            // are changed.
            defaultValidationTypes = ValidationTypes.Basic | ValidationTypes.CharacterSet;
            instanceCounter = 0;
            // Matches one to eight backslash-separated terms, each one to eight characters from
            // digits, uppercase letters, space or underscore.
            characterSetPattern = new Regex(@"^([0-9A-Z _]{1,8}\\){0,7}[0-9A-Z _]{1,8}$");
        }

        /// <summary>
        /// The caller owns path, and the stack is back in its starting state when the method
        /// returns because every push is matched by a pop. Problems are passed to collector rather
        /// than thrown.
        /// </summary>
        internal void Validate(ValidationCollector collector, Stack<ItemLocation> path)
        {
            foreach (DicomAttribute attribute in this)
            {
                // Attributes that are absent or have no value are skipped entirely, sequences
                // included.
                if (!attribute.ExistsWithValue)
                    continue;

                if (attribute.VR == "SQ")
                {
                    if (((ValidationTypes & ValidationTypes.IgnorePrivateSequences) != 0) && attribute.IsPrivate)
                        continue;

                    DicomDataSetCollection items = (DicomDataSetCollection)attribute.Value;
                    // Only query validation limits a sequence to one item; a sequence with two
                    // items reports a single error here, but both items are still validated below.
                    if (collector.ValidationType == ValidationTypes.ForQuery && items.Count > 1)
                    {
                        collector.Report(new DicomValidationException(600, attribute, path, 0));
                    }

                    ItemLocation location = new ItemLocation(attribute, 0);
                    path.Push(location);
                    for (int index = 0; index < items.Count; index++)
                    {
                        DicomDataSet item = items[index];
                        // Item positions are numbered from one, so the third item in the
                        // collection is reported with index 3.
                        location.Index = index + 1;
                        item.Validate(collector, path);
                    }
                    // The pop must stay after the loop so that sibling attributes are reported
                    // with their parent's path only.
                    path.Pop();
                }
                else
                {
                    if (((ValidationTypes & ValidationTypes.IgnorePrivateAttributes) != 0) && attribute.IsPrivate)
                        continue;

                    string value;
                    if (attribute.Reader.g())
                    {
                        value = attribute.String;
                    }
                    else
                    {
                        // A null value is passed when the reader check fails, so ValidateItems
                        // gets no string form for this attribute.
                        value = null;
                    }
                    attribute.ValidateItems(collector, value, path);
                }
            }
        }

        /// <summary>
        /// Returns the pixel data of the selected frame in original transfer syntax.
        /// </summary>
        /// <param name="Frame">The number of frame to return. Must be less than number of frames, all datasets contain at least 1 frame.</param>
        /// <param name="TransferSyntax">The transfer syntax string of returned data</param>
        /// <returns>An array holding the selected frame</returns>
        public Array OriginalPixelData(int Frame, out string TransferSyntax)
        {
            PixelDataSource Pixels;

            Pixels = this.Pixels;

            // With no pixel data, the caller gets null and an empty transfer syntax instead of an
            // exception.
            if (Pixels == null)
            {
                TransferSyntax = "";
                return null;
            }

            if (Pixels is EncapsulatedFrames)
            {
                // Encapsulated frames report their own transfer syntax and return the frame's
                // bytes as stored.
                TransferSyntax = Pixels.GetTransferSyntax();
                return (Pixels as EncapsulatedFrames).GetFrameBytes(Frame, this);
            }

            // Other pixel data is read at its bit depth and reported with the dataset's original
            // transfer syntax.
            TransferSyntax = OriginalTS;
            return Pixels.ReadFrameByBitDepth(Frame, this, null).ad();
        }

        /// <summary>
        /// Returns a subset of this dataset (in a new dataset) representing only the frames specified in the Frames list
        /// </summary>
        /// <param name="Frames">The frames to extract</param>
        /// <returns>A dataset</returns>
        public DicomDataSet FrameSubSet(IEnumerable<uint> Frames)
        {
            return ExtractFrames(Frames, null);
        }

        /// <summary>
        /// The frame values are used directly as indexes into the per-frame sequence, so they count
        /// from zero; frames {2, 5} keep per-frame items 2 and 5 and set NumberOfFrames to 2. The
        /// frames sequence is enumerated by Count, by the loop and by WithFrames.
        /// </summary>
        internal DicomDataSet ExtractFrames(IEnumerable<uint> frames, DicomDataSet extraction)
        {
            // Clone(false) supplies the copy, and all later changes are made to it.
            DicomDataSet result = Clone(false) as DicomDataSet;
            result.Add(Keyword.NumberOfFrames, frames.Count());

            if (result[Keyword.PerFrameFunctionalGroupsSequence].Exists)
            {
                var perFrameItems = result[Keyword.PerFrameFunctionalGroupsSequence].Value as DicomDataSetCollection;
                var selectedItems = new DicomDataSetCollection();
                foreach (uint frame in frames)
                {
                    var frameIndex = (int)frame;
                    selectedItems.Add(perFrameItems[frameIndex]);
                }
                result.Add(Keyword.PerFrameFunctionalGroupsSequence, selectedItems);
            }

            result.RemovePrivateAttributes();
            result.InstanceUID = DicomGlobal.NewUID();

            // When extraction is given, it is appended to an existing frame extraction sequence or
            // starts a new one.
            if (extraction != null)
            {
                extraction.Add(Keyword.MultiFrameSourceSOPInstanceUID, InstanceUID);

                if (result[Keyword.FrameExtractionSequence].Exists)
                {
                    (result[Keyword.FrameExtractionSequence].Value as DicomDataSetCollection).Add(extraction);
                }
                else
                {
                    result.AddItem(Keyword.FrameExtractionSequence, extraction);
                }
            }

            DicomDataSet equipment = new DicomDataSet();
            equipment.Add(Keyword.Manufacturer, "Northwind Imaging");
            equipment.Add(Keyword.ManufacturerModelName, "WelroVo.NET");
            equipment.Add(Keyword.ContributionDateTime, DateTime.Now);

            DicomDataSet purpose = new DicomDataSet();
            purpose.Add(Keyword.CodeValue, "109105");
            purpose.Add(Keyword.CodingSchemeDesignator, "DCM");
            purpose.Add(Keyword.CodeMeaning, "Frame Extracting Equipment");
            equipment.AddItem(Keyword.PurposeOfReferenceCodeSequence, purpose);

            // The equipment item is appended, so any contributing equipment already listed is
            // kept.
            if (result[Keyword.ContributingEquipmentSequence].Exists)
            {
                (result[Keyword.ContributingEquipmentSequence].Value as DicomDataSetCollection).Add(equipment);
            }
            else
            {
                result.AddItem(Keyword.ContributingEquipmentSequence, equipment);
            }

            // The new pixel source is built from this dataset's frames and replaces the copy's
            // pixel data attribute.
            PixelDataSource framePixels = result.Pixels.WithFrames(frames, this);
            result.Add(new DicomAttribute(result, framePixels));

            return result;
        }

        internal class NativeCodec : WelroVo.DicomCodecs.SimpleCodec
        {
            public NativeCodec() : base(16, false)
            {
            }

            public override void Decompress(WelroVo.DicomCodecs.DecompressionArguments args)
            {
                // A ushort destination is filled by reading into a byte buffer first and then
                // block-copying those bytes. A byte destination is read into directly, and other
                // destination types are left untouched.
                if (args.DestinationArray is ushort[])
                {
                    byte[] buffer;

                    buffer = new byte[args.SourceStream.Length];
                    args.SourceStream.Read(buffer, 0, (int)args.DataSet.NativeFrameLength);
                    Buffer.BlockCopy(buffer, 0, args.DestinationArray, 0, (int)args.SourceStream.Length);
                }
                else
                {
                    if (args.DestinationArray is byte[])
                    {
                        args.SourceStream.Read((args.DestinationArray as byte[]), 0, (int)args.DataSet.NativeFrameLength);
                    }
                }
            }
        }

        private struct AttributeRequest
        {
            public Keyword Target;
            public bool IsRequired;
            public bool AllowEmpty;

            public AttributeRequest(Keyword target, bool isRequired, bool allowEmpty)
            {
                this.Target = target;
                this.IsRequired = isRequired;
                this.AllowEmpty = allowEmpty;
            }
        }

        [Serializable]
        private sealed class ConceptModifierFilter
        {
            public static readonly ConceptModifierFilter Instance = new ConceptModifierFilter();
            public static Func<DicomDataSet, bool> Predicate;

            /// <summary>
            /// Returns true only when the item's RelationshipType string is exactly "HAS CONCEPT
            /// MOD".
            /// </summary>
            internal bool IsConceptModifier(DicomDataSet dataSet)
            {
                string relationship = dataSet.LookupAttribute(Keyword.RelationshipType).String;
                return relationship == "HAS CONCEPT MOD";
            }
        }

        internal delegate void Callback();
    }
}
