/*
 * Works out the value representation (VR) of an attribute when the stored one is blank or a
 * placeholder, and builds a three-dimensional pixel array from decoded frames. ResolveVR keeps any
 * concrete VR already on the attribute. For Blank, PD, Z2 or Z3 it calls LookupVR, which reads the
 * data dictionary and narrows placeholder results using the pixel object's VR, the dataset's
 * BitsAllocated or PixelRepresentation, or the attribute's data length. Initialize resets the
 * attribute's state. BuildPixelArray sizes the array from the dataset's image size, planes, planar
 * configuration and frame count, decodes each frame into one flat buffer, and then copies that
 * buffer into the array.
 */
using System;
using System.Drawing;
using System.Text;
using WelroVo.Internal;
using System.Threading.Tasks;

namespace WelroVo
{
    public partial class DicomAttribute : IDisposable
    {
        /// <summary>
        /// BitsAllocated defaults to 16 when there is no dataset, so a null dataset always yields
        /// OW. With 8 or fewer bits the result is OB only when the transfer-syntax helper returns
        /// true. For example, BitsAllocated 8 with a helper result of false gives OW.
        /// </summary>
        internal static CVRType InferVR(DicomDataSet dataSet, string transferSyntax)
        {
            int bitsAllocated = 16;
            if (dataSet != null)
            {
                bitsAllocated = dataSet.BitsAllocated;
            }
            if (bitsAllocated > 8)
            {
                return CVRType.OW;
            }
            if (!DicomHelpers.IsNotImplicitLittleEndian(transferSyntax))
            {
                return CVRType.OW;
            }
            return CVRType.OB;
        }

        private CVRType ResolveVR(DicomDataSet dataSet, string transferSyntax)
        {
            // Blank and the PD, Z2 and Z3 placeholders count as unresolved and go to the
            // dictionary. Any other stored VR is returned as is, even if it differs from the
            // dictionary entry.
            if (this.VRType == CVRType.Blank
                || this.VRType == CVRType.PD
                || this.VRType == CVRType.Z2
                || this.VRType == CVRType.Z3)
            {
                return this.LookupVR(dataSet, transferSyntax);
            }
            return this.VRType;
        }

        private CVRType LookupVR(DicomDataSet dataSet, string transferSyntax)
        {
            // The dictionary entry may itself be a placeholder, and the switch below turns each
            // placeholder into a concrete VR.
            CVRType dictionaryVR = CDataDict.FindVR(this._Group, this._Element, dataSet);
            bool isSigned = false;
            if (dataSet != null)
            {
                // A PixelRepresentation above zero marks signed data. Without a dataset the data
                // is treated as unsigned, so Z2 resolves to US.
                isSigned = dataSet.PixelRepresentation > 0;
            }
            switch (dictionaryVR)
            {
                case CVRType.PD:
                    {
                        // A non-blank VR already held by the pixel object takes precedence.
                        // Otherwise the VR is inferred from the bit depth and the transfer syntax.
                        if (this.pixels != null && this.pixels.GetCvrType() != CVRType.Blank)
                        {
                            return this.pixels.GetCvrType();
                        }
                        return InferVR(dataSet, transferSyntax);
                    }
                case CVRType.Z2:
                    {
                        return (!isSigned ? CVRType.US : CVRType.SS);
                    }
                case CVRType.Z3:
                    {
                        // The threshold is 65536 bytes. A DataLength of 65535 gives US, and a
                        // DataLength of 65536 gives OW.
                        if (this.DataLength < (ushort.MaxValue + 1))
                        {
                            return CVRType.US;
                        }
                        else
                        {
                            return CVRType.OW;
                        }
                    }
                default:
                    {
                        // Concrete dictionary VRs pass through unchanged.
                        return dictionaryVR;
                    }
            }
        }

        private void Initialize(DicomDataSet dataSet)
        {
            this.data = null;
            this.sequence = null;
            this.IsDirty = false;
            this.VRType = CVRType.Blank;
            this.pixels = null;
            this.DataSet = dataSet;
            this.CoreEncoding = true;
            // The header words and lengths start as fresh four-element arrays.
            this.HeaderWords = DicomHelpers.CreateUShortArray(4);
            this.Lengths = DicomHelpers.CreateUIntArray(4);
        }

        private Array BuildPixelArray(DicomDataSet dataSet)
        {
            Array array;
            Type elementType;
            int bytesPerSample;
            DicomAttribute.ArrayDimensions dimensions = new DicomAttribute.ArrayDimensions();
            // Over 16 bits gives uint, 9 to 16 gives ushort, and 8 or fewer gives byte. The bytesPerSample
            // value chooses the matching decode branch below.
            if (dataSet.BitsAllocated > 8)
            {
                if (dataSet.BitsAllocated > 16)
                {
                    elementType = typeof(uint);
                    bytesPerSample = 4;
                }
                else
                {
                    elementType = typeof(ushort);
                    bytesPerSample = 2;
                }
            }
            else
            {
                elementType = typeof(byte);
                bytesPerSample = 1;
            }
            // Start holds the row count and Step the column count. The samples of each pixel are
            // folded into one of these two, depending on the planar configuration.
            dimensions.Start = dataSet.Size.Height;
            dimensions.Step = dataSet.Size.Width;
            int planes = dataSet.Planes;
            int planarConfig = dataSet.PlanarConfig;
            dimensions.Count2 = dataSet.FrameCount;
            // A nonzero planar configuration stacks the planes along the rows; zero widens each
            // row instead. For a 512-wide, 256-high image with 3 planes and PlanarConfig 0, Step
            // becomes 1536 and Start stays 256. Checked arithmetic throws OverflowException rather
            // than wrapping to a wrong size.
            if (planarConfig != 0)
            {
                dimensions.Start = checked(dimensions.Start * planes);
            }
            else
            {
                dimensions.Step = checked(dimensions.Step * planes);
            }
            // The array is indexed as columns, rows, frames, and it has the same element count as
            // the flat buffer filled below.
            array = Array.CreateInstance(elementType, dimensions.Step, dimensions.Start, dimensions.Count2);
            dimensions.Value2 = null;
            switch (bytesPerSample)
            {
                case 1:
                    {
                        dimensions.Value2 = new byte[checked(dimensions.Step * dimensions.Start * dimensions.Count2)];
                        DicomAttribute.ByteLoopState byteState = new DicomAttribute.ByteLoopState()
                        {
                            Bounds = dimensions,
                            Offset = 0
                        };
                        // Frames are decoded one after another, and each decode call receives the
                        // one-based frame number Offset + 1.
                        while (byteState.Offset < byteState.Bounds.Count2)
                        {
                            DicomAttribute.ByteWorkItem byteItem = new DicomAttribute.ByteWorkItem();
                            byteItem.State = byteState;
                            byteItem.Bytes = this.pixels.DecodeMixedWidth(byteItem.State.Offset + 1, dataSet, null, true).Bytes;
                            // Each frame is written by a parallel loop over the Step range. The
                            // work item holds that frame's decoded bytes together with the shared
                            // bounds.
                            Parallel.For(0, byteItem.State.Bounds.Step, new Action<int>(byteItem.SetBytes));
                            byteState.Offset = byteState.Offset + 1;
                        }
                        break;
                    }
                case 2:
                    {
                        dimensions.Value2 = new ushort[checked(dimensions.Step * dimensions.Start * dimensions.Count2)];
                        DicomAttribute.IndexRange wordState = new DicomAttribute.IndexRange()
                        {
                            Range = dimensions,
                            Index = 0
                        };
                        while (wordState.Index < wordState.Range.Count2)
                        {
                            DicomAttribute.WordWriter wordWriter = new DicomAttribute.WordWriter();
                            wordWriter.State = wordState;
                            // The 16-bit branch follows the same per-frame pattern, decoding into
                            // a ushort buffer.
                            wordWriter.Words = this.pixels.DecodeNarrow(wordWriter.State.Index + 1, dataSet, null, true).UShorts;
                            Parallel.For(0, wordWriter.State.Range.Step, new Action<int>(wordWriter.WriteWords));
                            wordState.Index = wordState.Index + 1;
                        }
                        break;
                    }
                case 4:
                    {
                        dimensions.Value2 = new uint[checked(dimensions.Step * dimensions.Start * dimensions.Count2)];
                        DicomAttribute.DWordCursor dwordState = new DicomAttribute.DWordCursor()
                        {
                            Dimensions = dimensions,
                            Offset = 0
                        };
                        while (dwordState.Offset < dwordState.Dimensions.Count2)
                        {
                            DicomAttribute.DWordWriter dwordWriter = new DicomAttribute.DWordWriter();
                            dwordWriter.Cursor = dwordState;
                            // The 32-bit branch decodes into a uint buffer and writes it through
                            // its own cursor.
                            dwordWriter.DWords = this.pixels.DecodeUshort(dwordWriter.Cursor.Offset + 1, dataSet, null, true).UInts;
                            Parallel.For(0, dwordWriter.Cursor.Dimensions.Step, new Action<int>(dwordWriter.WriteDWords));
                            dwordState.Offset = dwordState.Offset + 1;
                        }
                        break;
                    }
            }
            // The flat buffer and the array have the same element type and count, so their byte
            // lengths match. BlockCopy moves the raw bytes into the array in its storage order.
            Buffer.BlockCopy((Array)dimensions.Value2, 0, array, 0, Buffer.ByteLength((Array)dimensions.Value2));
            return array;
        }
     }

}
