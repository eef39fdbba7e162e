/*
 * Pulls pixel data for a frame from the underlying data set as bytes, 16-bit words or 32-bit
 * double words, and works out the pixel aspect ratio the image should be shown with. The ratio
 * comes from a presentation state when one applies to the frame, looked up first in
 * PresentationState and then in PresentationStates. Otherwise it falls back to the data set's
 * physical pixel spacing or PixelAspectRatio, and then to 1 for square pixels. Changing Gamma or
 * either presentation state property clears cached data so later rendering uses the new settings.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Security.Permissions;
using WelroVo.Enums;

namespace WelroVo
{
	/// <summary>
	/// Class representing a <see cref="DicomDataSet"/> that is the target of a presentation state.
	/// </summary>
	public partial class DicomImage :
		IDisposable
	{
		#region properties

		/// <summary>
		/// Fetches a frame's raw bytes. A frame number of -1 is replaced with bitDepth, and a
		/// missing data set or pixel element throws DicomException with code 85.
		/// </summary>
		internal Byte[] GetBytePixels(Int32 _FrameNumber, Internal.PixelRequest _Request)
		{
			if (_FrameNumber == -1) _FrameNumber = bitDepth;
			if (DataSet == null) throw new DicomException(default(ErrorCode), 85);
			if (DataSet.Pixels == null) throw new DicomException(default(ErrorCode), 85);
		    Byte[] result = DataSet.Pixels.GetRawBytes(_FrameNumber, DataSet, _Request, true).Bytes();

			// After the read, an unset activeFrame (-1) takes the value of bitDepth.
			if (activeFrame == -1) activeFrame = bitDepth;
			return result;
		}

		/// <summary>
		/// Gets or sets the gamma value used during presentation.
		/// </summary>
		public Single Gamma
		{
			get
			{
				return gamma;
			}
			set
			{
				// Lookup tables are cleared only when the value changes, so assigning the same
				// gamma keeps the cached tables.
				if (gamma != value)
				{
					gamma = value;
					ClearLookupTables();
				}
			}
		}

		/// <summary>
		/// Same flow as GetBytePixels, but returns 16-bit words.
		/// </summary>
		internal UInt16[] GetUShortPixels(Int32 _FrameNumber, Internal.PixelRequest _Request)
		{
			if (_FrameNumber == -1) _FrameNumber = bitDepth;
			if (DataSet == null) throw new DicomException(default(ErrorCode), 85);
			if (DataSet.Pixels == null) throw new DicomException(default(ErrorCode), 85);
			UInt16[] result = DataSet.Pixels.GetUInt16Pixels(_FrameNumber, DataSet, _Request, true).Words();

			if (activeFrame == -1) activeFrame = bitDepth;
			return result;
		}

		/// <summary>
		/// Same flow as GetBytePixels, but returns 32-bit double words.
		/// </summary>
		internal UInt32[] GetUIntPixels(Int32 _FrameNumber, Internal.PixelRequest _Request)
		{
			if (_FrameNumber == -1) _FrameNumber = bitDepth;
			if (DataSet == null) throw new DicomException(default(ErrorCode), 85);
			if (DataSet.Pixels == null) throw new DicomException(default(ErrorCode), 85);
			UInt32[] result = DataSet.Pixels.GetUInt32Pixels(_FrameNumber, DataSet, _Request, true).DoubleWords();

			if (activeFrame == -1) activeFrame = bitDepth;
			return result;
		}

		internal Single GetAspectRatio(Boolean _UseSequence, Boolean _Scaled, Int32 _Frame)
		{
			SizeF _PresentationSize;
			return GetAspectRatio(_UseSequence, _Scaled, _Frame, out _PresentationSize);
		}

		/// <summary>
		/// Returns width over height, and returns 1 when no usable values are found. On the paths
		/// that return 1, _PresentationSize stays empty. A frame of 0 or less means the current
		/// Frame.
		/// </summary>
		internal Single GetAspectRatio(Boolean _UseSequence, Boolean _Scaled, Int32 _Frame, out SizeF _PresentationSize)
		{
			DicomDataSet _State;
			DicomDataSet _Item;
			DicomAttribute _PA;
			DicomAttribute _PAR;
			Single _Width;
			Single _Height;
			String _Units;
			DicomAttribute _Seq;

			_PresentationSize = SizeF.Empty;

			if (_Frame <= 0)
				_Frame = Frame;

			_State = GetPresentationStateFor(_Frame);

			// Without a presentation state the ratio comes from the image itself, and any
			// exception in this branch also yields 1.
			if (_State == null)
			{
				try
				{
					// Physical spacing is used only when its units contain mm. For example, a
					// width of 0.5 and a height of 0.25 give 2.
					if (DataSet.TryGetPhysicalPixelSpacing(out _Height, out _Width, out _Units, RectangleF.Empty, _Frame) && _Units.Contains("mm"))
					{
						_PresentationSize = new SizeF(_Width, _Height);
						return _Width/_Height;
					}

					_PA = DataSet.GetAttributeByKeyword(Keyword.PixelAspectRatio);

					if (_PA.ExistsWithValue)
					{
						_Width	 = DicomUtilities.ParseFloat(_PA.GetValueAt(1));
						_Height  = DicomUtilities.ParseFloat(_PA.GetValueAt(2));
					}
					else
						// if none supplied, assume square pixels
						return 1f;

					// A zero in either value would divide by zero, so square pixels are assumed
					// instead.
					if (_Width == 0 || _Height == 0)
						return 1f;

					return _Width/_Height;
				}
				catch
				{
					return 1f;
				}
			}

			// Throws if the state lacks the required displayed-area attributes, so a malformed
			// state surfaces as an exception rather than a quiet 1.
			ApplyPresentationSettings(_State);
			_Seq	 = _State.GetAttributeByKeyword(Keyword.DisplayedAreaSelectionSequence);

			// The second argument is true when _UseSequence is false. If no matching item is
			// found, the ratio is 1.
			_Item	 = FindReferencedDataSet(_Seq, _UseSequence == false);
			if (_Item == null)
				return 1f;

			_PA      = _Item.GetAttributeByKeyword(Keyword.PresentationPixelSpacing);

			// Presentation pixel spacing takes precedence over the presentation aspect ratio when
			// both spacing values are positive.
			if (_PA.ExistsWithValue)
			{
				_Width	 = DicomUtilities.ParseFloat(_PA.GetValueAt(1));
				_Height  = DicomUtilities.ParseFloat(_PA.GetValueAt(2));

				if (_Height > 0f && _Width > 0f)
				{
					_PresentationSize = new SizeF(_Height, _Width);
					return _Width/_Height;
				}
			}

			_PAR     = _Item.GetAttributeByKeyword(Keyword.PresentationPixelAspectRatio);

			if (_PAR.ExistsWithValue == false)
				return 1f;

			_Width	 = DicomUtilities.ParseFloat(_PAR.GetValueAt(1));
			_Height  = DicomUtilities.ParseFloat(_PAR.GetValueAt(2));

			// Ratios beyond 10 in either direction are rejected. Values 12 and 1 give 12, which
			// exceeds 10, so the method returns 1; values 2 and 1 give 2.
			if (_Height <= 0f || _Width <= 0f || _Width/_Height > 10f || _Height/_Width > 10f)
				return 1f;

			_PresentationSize = new SizeF(_Height, _Width);
			return _Width/_Height;
		}

		/// <summary>
		/// Checks the first item of DisplayedAreaSelectionSequence. The sequence itself is checked
		/// first so that the indexer read on the next line finds a value.
		/// </summary>
		private void ApplyPresentationSettings(DicomDataSet _PresentationState)
		{
			RequireAttribute(_PresentationState, Keyword.DisplayedAreaSelectionSequence);
			DicomDataSet _StartItem						 = (_PresentationState[Keyword.DisplayedAreaSelectionSequence].Value as DicomDataSetCollection).FirstOrDefault();
			RequireAttribute(_StartItem, Keyword.DisplayedAreaTopLeftHandCorner);
			RequireAttribute(_StartItem, Keyword.DisplayedAreaBottomRightHandCorner);
			RequireAttribute(_StartItem, Keyword.PresentationSizeMode);

			// MAGNIFY needs a magnification ratio and TRUE SIZE needs pixel spacing. Other modes
			// add no requirement here.
			if (_StartItem[Keyword.PresentationSizeMode].Value.ToString() == "MAGNIFY")
				RequireAttribute(_StartItem, Keyword.PresentationPixelMagnificationRatio);

			if (_StartItem[Keyword.PresentationSizeMode].Value.ToString() == "TRUE SIZE")
				RequireAttribute(_StartItem, Keyword.PresentationPixelSpacing);

			// For every mode, an item without pixel spacing must carry a pixel aspect ratio, which
			// GetAspectRatio falls back to.
			if (_StartItem[Keyword.PresentationPixelSpacing].ExistsWithValue == false)
				RequireAttribute(_StartItem, Keyword.PresentationPixelAspectRatio);
		}

		private static void RequireAttribute(DicomDataSet _PresentationState, Keyword _TagName)
		{
			// The exception carries the group and element of the missing tag.
			if (_PresentationState[_TagName].ExistsWithValue == false) throw new DicomException(743, DicomUtilities.GetTagGroup(_TagName), DicomUtilities.GetTagElement(_TagName));
		}


		/// <summary>
		/// Gets or sets the <see cref="DicomDataSet"/> used to calculate the presentation state when it is set for this instance of <see cref="DicomImage"/>.
		/// </summary>
		public DicomDataSet PresentationState
		{
			get
			{
				return originalDataSet;
			}
			set
			{
				// Caches are reset on every assignment, even when the same data set is assigned
				// again.
				originalDataSet = value;
				ResetAllCaches();
			}
		}

		/// <summary>
		/// Gets or sets a <see cref="DicomDataSetCollection"/> containing presentation state <see cref="DicomDataSet"/>'s.
		/// </summary>
		public DicomDataSetCollection PresentationStates
		{
			get
			{
				return dataSets;
			}
			set
			{
				// Compared by reference, so caches are reset only when a different collection is
				// assigned.
				if (dataSets != value)
				{
					dataSets = value;
					ResetAllCaches();
				}
			}
		}

		/// <summary>
		/// Builds a new collection, in PresentationStates order, of each state that reports it
		/// applies to this image and frame. An empty result means none match.
		/// </summary>
		internal DicomDataSetCollection GetPresentationStatesFor(Int32 _FrameNumber)
		{
			DicomDataSetCollection result = new DicomDataSetCollection();
			foreach (DicomDataSet IterationDataSet in this.PresentationStates)
			{
				if (IterationDataSet.IsPresentationStateFor(this, _FrameNumber))
				{
					result.Add(IterationDataSet);
				}
			}
			return result;
		}

		internal DicomDataSetCollection GetCurrentPresentationStates()
		{
			return GetPresentationStatesFor(bitDepth);
		}

		internal DicomDataSet GetPresentationStateFor(Int32 _FrameNumber)
		{
			// The state set through PresentationState wins when it applies to the frame. Otherwise
			// the first match from PresentationStates is used, and null means no state applies.
			if (originalDataSet != null && originalDataSet.IsPresentationStateFor(this, _FrameNumber)) return originalDataSet;
			DicomDataSetCollection _Items = GetPresentationStatesFor(_FrameNumber);
			if (_Items.Count == 0) return null;
			return _Items[0];
		}

		/// <summary>
		/// Returns a copy of the current image presented with scaling applied.
		/// </summary>
		/// <param name="Size">The <see cref="Size"/> of the new image.</param>
		/// <param name="Format">The <see cref="PixelFormat"/> of the new image.</param>
		public Bitmap Bitmap(Size Size, PixelFormat Format, Matrix Matrix)
		{
			// Renders the current Frame.
			return Bitmap(Size, Format, Matrix, Frame);
		}

		#endregion
	}
}
