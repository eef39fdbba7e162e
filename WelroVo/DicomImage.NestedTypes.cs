using System;
using System.IO;
using System.ServiceModel;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows;
using Media = System.Windows.Media;
using Forms = System.Windows.Forms;
using SharpDX;
using SharpDX.Mathematics.Interop;
using Newtonsoft.Json;
namespace WelroVo
{
	/// <summary>
	/// Provides access to the DICOM pixel data associated with a DICOM v3.0 dataset.
	/// </summary>																														  
	/// <remarks>
	/// 
	/// An object of this class is automatically created when a file containing a DICOM v3.0 dataset is loaded either 
	/// via the <see cref="WelroVo.DicomFile.DicomFile(string)">DicomFile constructor</see> or the
	/// <see cref="WelroVo.DicomFile.Read()"/> or <see cref="WelroVo.DicomFile.Read(DicomReadOptions)"/>
	/// methods. The <see cref="WelroVo.DicomFile.HasImage">HasImage</see> property is used to check whether an image object is present.
	/// 
	/// This class handles monochrome, RGB and specified color palette images. The pixel renderer can also handle YBR_FULL
	/// and YBR_FULL422 photometric color images, but these pixels are usually converted to RGB when the DICOM file is produced.
	/// 
	/// This class can also spatially transform the image pixels.
	/// 
	/// Supports compression e.g. RLE, JPEG, JPEG-LS and JPEG 2000 compressed images.
	/// 
	/// Supports floating point and double floating point pixel
	/// data with values of up to 64-bits per pixel including packed and non-packed data.
	/// 
	/// Floating point and double floating point pixel data are rendered as monochrome images in which the
	/// pixel intensities are linearly mapped between the defined window centre and width.
	/// 
	/// Examples of how to perform basic operations on images can be found in the <see href="guide/C#.html#load-image"><b>C# sample .NET 4.0/.NET 4.5/.NET 4.6/.NET 4.7/.NET 4.8 WPF application</b></see> and the
	/// <b><see href="guide/WinForms - C#.html#load-image">WinForms VB.NET and C# application</see></b>.
	/// 
	/// </remarks>
	public partial class DicomImage : IDisposable
	{
		private sealed partial class ConversionContext
		{
			/// <summary>
			/// All Map methods apply the same steps: mask and sign-extend the sample, then return
			/// it as is when Clamp is false, look it up when IsLast is set, or otherwise scale it
			/// linearly.
			/// </summary>
			internal byte MapByte(byte sample)
			{
				// The & binds tighter than ^, so the sample is masked with FrameIndex first; XOR
				// then subtract Bias sign-extends it. With mask 0xFFF and Bias 0x800, a sample of
				// 0xFFF gives 0x7FF - 0x800 = -1. When Bias is zero the masked value passes
				// through unchanged.
				int value = (sample & FrameIndex ^ Bias) - Bias;
				if (!Clamp)
					return (byte)value;
				if (IsLast)
					return (byte)Lookup.Pixels[value - Lookup.SampleIndex];
				// For example, value 100 with Position 2 and Duration 10 gives 210, then narrowed
				// by the cast to the return type.
				return (byte)(value * Position + Duration);
			}

			internal ushort MapUShort(ushort sample)
			{
				int value = (sample & FrameIndex ^ Bias) - Bias;
				if (!Clamp)
					return (ushort)value;
				if (IsLast)
					return (ushort)Lookup.Pixels[value - Lookup.SampleIndex];
				return (ushort)(value * Position + Duration);
			}

			internal short MapShort(ushort sample)
			{
				int value = (sample & FrameIndex ^ Bias) - Bias;
				if (!Clamp)
					return (short)value;
				if (IsLast)
					return (short)Lookup.Pixels[value - Lookup.SampleIndex];
				return (short)(value * Position + Duration);
			}

			internal int MapFloat(float sample)
			{
				// The float is truncated toward zero before masking, so 3.9 becomes 3 and -3.9
				// becomes -3.
				int value = ((int)sample & FrameIndex ^ Bias) - Bias;
				if (!Clamp)
					return value;
				if (IsLast)
					return Lookup.Pixels[value - Lookup.SampleIndex];
				return (int)(value * Position + Duration);
			}

			internal uint MapUInt(uint sample)
			{
				int value = (int)(sample & FrameIndex ^ Bias) - Bias;
				if (!Clamp)
					return (uint)value;
				if (IsLast)
					return (uint)Lookup.Pixels[value - Lookup.SampleIndex];
				return (uint)(value * Position + Duration);
			}

			internal int MapInt(uint sample)
			{
				int value = (int)(sample & FrameIndex ^ Bias) - Bias;
				if (!Clamp)
					return value;
				if (IsLast)
					return Lookup.Pixels[value - Lookup.SampleIndex];
				return (int)(value * Position + Duration);
			}
		}

		private sealed class RenderContext
		{
			public DicomImage Owner;
			public byte[] ByteData;
			public ushort[] UShortData;
			public DrawType SourceType;
			public int X;
			public int Y;
			public int Width2;
			public int Height;
			public DrawType TargetType;
			public byte[] TargetBytes;
			public ushort[] TargetUShorts;
			public uint[] TargetUInts;
			public int Stride;
			public int RowOffset;
			public PresentationLutState Options;
			public int[] Indices;
			public int[] Weights;
			public int Start;
			public int Length;
			public int Flags;

			internal void RenderFrame(int row)
			{
				// Renders exactly one row, from row to row + 1, so calls for different rows write
				// separate rows of the target.
				Owner.RenderPixels(ByteData, UShortData, SourceType, X, Y, Width2, Height, TargetType, TargetBytes, TargetUShorts, TargetUInts, Stride, RowOffset, Options, Indices, Weights, Start, 0, Length, row, row + 1, Flags);
			}
		}

		internal sealed class FileOpener
		{
			public string FilePath;

			internal Stream OpenFile(int index)
			{
				// index is not used. Each call opens a new read-only stream that the caller must
				// dispose. FileShare.Read lets other readers open the same file at the same time.
				return new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
			}
		}

		private sealed class CodecFinder
		{
			public ImageFormat Format;

			internal bool IsMatchingCodec(ImageCodecInfo codec)
			{
				return codec.FormatID.Equals(Format.Guid);
			}
		}

		private sealed class FrameCollector
		{
			/// <summary>
			/// ConcurrentBag accepts adds from several threads but keeps no order, so the frames
			/// need not follow FrameIndices order.
			/// </summary>
			public ConcurrentBag<DicomImage> Frames;
			public DicomImage Source;
			public uint[] FrameIndices;

			internal void CollectFrame(int index)
			{
				Frames.Add(Source.FrameSubSet(new SingleItemList<uint>(FrameIndices[index])));
			}
		}

		internal enum DrawTarget
		{
			Lowest = 0,
			Low = 1,
			Medium = 2,
			High = 3,
			Highest = 4,
		}
		private enum EdgeAnchor
		{
			High = 2,
			Normal = 1,
			Low = 0,
		}
		internal delegate void DrawCallback(object sender, DicomImage image, System.Drawing.RectangleF area, DicomLabel label, bool fullRedraw, bool immediate);
	}
}
