/*
 * Builds the red, green and blue lookup tables that turn stored DICOM pixel values into display
 * values for one rendering, and records the settings they were built from so equal states can be
 * shared through a static weak cache. ConfigureRendering picks the stages to apply from the
 * quality level, then calls BuildLuts to fill the tables and LoadFromImage to record the fields
 * CompareTo checks. In combined mode only the green table holds data, and the Resolved accessors
 * return it for every channel. BuildLuts clears cacheable whenever a table comes from palette
 * data, a loaded LUT, presentation-state data or gamma.
 */
using System;
using System.Drawing;
using WelroVo;
using WelroVo.Enums;

internal class PixelRenderState : CacheItem, IComparable<PixelRenderState>
{
	/// <summary>
	/// Shared by every instance; Intern looks states up in it and UpdateCache calls RemoveReference
	/// on it.
	/// </summary>
	private static WeakCache<PixelRenderState> cache = new WeakCache<PixelRenderState>();

	private LutBuffer redLut;

	private LutBuffer greenLut;

	private LutBuffer blueLut;

	/// <summary>
	/// Set only by LoadFromImage and cleared by Reset; CompareTo treats an unloaded other as
	/// unequal.
	/// </summary>
	private bool loaded;

	/// <summary>
	/// True when the green table alone serves all three channels; Reset sets it, and the palette
	/// and colour paths clear it.
	/// </summary>
	private bool combined;

	/// <summary>
	/// Taken from fixedRange in LoadFromImage, not from MONOCHROME1 or an INVERSE shape.
	/// </summary>
	private bool inverted;

	private DrawType drawType;

	private int outputBits;

	private int modalityLut;

	private int voiLut;

	private int presentationLut;

	private int highBit;

	private int bitsStored;

	private int pixelRepresentation;

	private string photometric;

	private DicomImage.LookupTables2 quality;

	private DicomDataSet presentationState;

	private float windowWidth;

	private float windowCenter;

	private float rescaleSlope;

	private float rescaleIntercept;

	/// <summary>
	/// Starts true and is only ever cleared, by BuildLuts or by a false caller flag in
	/// ConfigureRendering.
	/// </summary>
	private bool cacheable = true;

	public PixelRenderState()
	{
		this.InitializeLuts();
	}

	/// <summary>
	/// Each 16-bit sample array adds its length and each byte array adds twice its length; a green
	/// table with 4096 words and 4096 bytes reports 12288. Null buffers add nothing.
	/// </summary>
	public override int GetSize()
	{
		int size = 0;
		if (this.redLut.UnsignedSamples() != null)
		{
			size += this.redLut.UnsignedSamples().Length;
		}
		if (this.redLut.ByteSamples() != null)
		{
			size += this.redLut.ByteSamples().Length * 2;
		}
		if (this.blueLut.UnsignedSamples() != null)
		{
			size += this.blueLut.UnsignedSamples().Length;
		}
		if (this.blueLut.ByteSamples() != null)
		{
			size += this.blueLut.ByteSamples().Length * 2;
		}
		if (this.greenLut.UnsignedSamples() != null)
		{
			size += this.greenLut.UnsignedSamples().Length;
		}
		if (this.greenLut.ByteSamples() != null)
		{
			size += this.greenLut.ByteSamples().Length * 2;
		}
		return size;
	}

	/// <summary>
	/// Acts only when this state is cacheable and the registry word UseGlobalLUTCache (default 1)
	/// is above zero.
	/// </summary>
	private void UpdateCache()
	{
		if (this.cacheable && DicomGlobal.GetRegWord("UseGlobalLUTCache", 1) > 0)
		{
			cache.RemoveReference(this);
		}
	}

	public static PixelRenderState Intern(PixelRenderState state)
	{
		return cache.Find(state);
	}

	/// <summary>
	/// Returns 0 only when other is loaded and every recorded setting matches, otherwise 1, so it
	/// works as an equality test rather than an ordering. presentationState is compared by
	/// reference, photometric by string value and the floats exactly.
	/// </summary>
	public int CompareTo(PixelRenderState other)
	{
		if (!other.loaded)
			return 1;
		if (other.drawType != this.drawType)
			return 1;
		if (other.IsInverted() != this.IsInverted())
			return 1;
		if (other.outputBits != this.outputBits)
			return 1;
		if (other.quality != this.quality)
			return 1;
		if ((object)other.presentationState != (object)this.presentationState)
			return 1;
		if (other.windowWidth != this.windowWidth)
			return 1;
		if (other.windowCenter != this.windowCenter)
			return 1;
		if (other.rescaleSlope != this.rescaleSlope)
			return 1;
		if (other.rescaleIntercept != this.rescaleIntercept)
			return 1;
		if (other.modalityLut != this.modalityLut)
			return 1;
		if (other.voiLut != this.voiLut)
			return 1;
		if (other.presentationLut != this.presentationLut)
			return 1;
		if (other.photometric != this.photometric)
			return 1;
		if (other.bitsStored != this.bitsStored)
			return 1;
		if (other.highBit != this.highBit)
			return 1;
		if (other.pixelRepresentation != this.pixelRepresentation)
			return 1;
		return 0;
	}

	/// <summary>
	/// Returns the green table's IsIdentity result.
	/// </summary>
	public bool HasGreenLutData()
	{
		return this.greenLut.IsIdentity();
	}

	public void ConfigureRendering(DicomImage image, DrawType drawType, int minimum, int maximum, int outputBits, Color[] colours, DicomImage.LookupTables2 quality, bool fixedRange, DicomDataSet presentationState, bool cacheable)
	{
		bool applyModality = true;
		bool applyVoi = true;
		bool applyPresentation = true;
		bool applyColours = true;
		// Lowest, Low and Medium apply all four stages, High applies none and Highest applies only
		// modality; any other value keeps all four.
		switch (quality)
		{
		case DicomImage.LookupTables2.Lowest:
		case DicomImage.LookupTables2.Low:
		case DicomImage.LookupTables2.Medium:
			applyModality = true;
			applyVoi = true;
			applyPresentation = true;
			applyColours = true;
			break;
		case DicomImage.LookupTables2.High:
			applyModality = false;
			applyVoi = false;
			applyPresentation = false;
			applyColours = false;
			break;
		case DicomImage.LookupTables2.Highest:
			applyModality = true;
			applyVoi = false;
			applyPresentation = false;
			applyColours = false;
			break;
		}
		// A fixed range makes BuildLuts unpack a set 13-bit signed range, so the image's modality
		// stage is skipped.
		if (fixedRange)
		{
			applyModality = false;
		}
		// BuildLuts calls Reset, which clears loaded, so it must run before LoadFromImage sets
		// loaded again.
		this.BuildLuts(image, drawType, minimum, maximum, outputBits, applyModality, applyVoi, applyPresentation, applyColours, colours, fixedRange, presentationState);
		this.LoadFromImage(image, drawType, outputBits, quality, fixedRange, presentationState);
		// The caller's cacheable value can only narrow what BuildLuts decided.
		this.cacheable = this.cacheable && cacheable;
		if (this.cacheable)
		{
			this.UpdateCache();
		}
	}

	/// <summary>
	/// Records the settings CompareTo compares and returns TryGetWindow's result, whose last
	/// argument is true for any quality other than the zero value.
	/// </summary>
	internal bool LoadFromImage(DicomImage image, DrawType drawType, int outputBits, DicomImage.LookupTables2 quality, bool fixedRange, DicomDataSet presentationState)
	{
		this.drawType = drawType;
		this.outputBits = outputBits;
		this.inverted = fixedRange;
		this.loaded = true;
		this.quality = quality;
		this.presentationState = presentationState;
		this.modalityLut = image.ModalityLUT;
		this.voiLut = image.VoiLUT;
		this.presentationLut = image.PresentationLUT;
		image.DataSet.GetRescaleValues(out this.rescaleSlope, out this.rescaleIntercept, true, 1);
		this.photometric = image.UncompressedPI;
		this.bitsStored = image.DataSet.BitsStored;
		this.highBit = image.DataSet.HighBit;
		this.pixelRepresentation = image.DataSet.PixelRepresentation;
		return image.TryGetWindow(out this.windowCenter, out this.windowWidth, quality != 0);
	}

	public void BuildLuts(DicomImage image, DrawType drawType, int minimum, int maximum, int outputBits, bool applyModality, bool applyVoi, bool applyPresentation, bool applyColours, Color[] colours, bool fixedRange, DicomDataSet presentationState)
	{
		int modalityIndex = image.ModalityLUT;
		int voiIndex = image.VoiLUT;
		int presentationIndex = image.PresentationLUT;
		// Presentation state settings apply whenever a presentation state is given. BuildLuts
		// calls Reset first, which sets combined to true, so the combined flag does not limit them.
		bool usePresentationState = presentationState != null;
		string pixelInterpretation = image.UncompressedPI;
		bool hasColours = colours != null;
		bool useModality = applyModality && modalityIndex > 0;
		bool useVoi = applyVoi && voiIndex > 0;
		bool usePresentation = applyPresentation && presentationIndex > 0;
		// Tables are read from this data set, which GetEffectiveDataSet chooses using the
		// presentation state.
		DicomDataSet lutSource = image.GetEffectiveDataSet(presentationState, PresentationStateFeatures.All);
		this.redLut.ReleaseSamples();
		this.greenLut.ReleaseSamples();
		this.blueLut.ReleaseSamples();
		int bits = outputBits;
		this.Reset();

		int bitsAllocated;
		int bitsStored;
		int highBit;
		bool isSigned;
		// The input is treated as 13-bit signed with high bit 12 whatever the data set says, and
		// the green window maximum is capped at 4095.
		if (fixedRange)
		{
			bitsAllocated = 13;
			bitsStored = 13;
			highBit = 12;
			isSigned = true;
			this.greenLut.WindowMax(4095.0);
		}
		else
		{
			bitsAllocated = image.DataSet.BitsAllocated;
			bitsStored = image.DataSet.BitsStored;
			highBit = image.DataSet.HighBit;
			isSigned = image.DataSet.PixelRepresentation > 0;
		}
		// Rounds bits allocated up to whole bytes: 12 or 13 gives 16 and 2^16 = 65536 entries; 8
		// gives 256.
		int unpackBits = (bitsAllocated + 7) / 8 * 8;
		int entryCount = 1 << unpackBits;

		// Palette images load their 16-bit tables into the three channels and are never cacheable.
		if (pixelInterpretation == "PALETTE COLOR")
		{
			this.cacheable = false;
			ushort[] red;
			ushort[] green;
			ushort[] blue;
			image.LoadPaletteData(out red, out green, out blue);
			this.redLut.LoadSamples(red, minimum, maximum, 16);
			this.greenLut.LoadSamples(green, minimum, maximum, 16);
			this.blueLut.LoadSamples(blue, minimum, maximum, 16);
			this.combined = false;
			// For grayscale or palette draw types the three channels are merged into gray in green
			// and red and blue are released. The loop indexes entryCount entries, so each Samples
			// array must hold at least that many.
			if (drawType == DrawType.MONO8 || drawType == DrawType.MONO16 || drawType == DrawType.PALETTE8 || drawType == DrawType.PALETTE16)
			{
				for (int index = 0; index < entryCount; index++)
				{
					this.greenLut.Samples()[index] = DicomUtilities.GrayscaleUShort((ushort)this.redLut.Samples()[index], (ushort)this.greenLut.Samples()[index], (ushort)this.blueLut.Samples()[index]);
				}
				this.redLut.ReleaseSamples();
				this.blueLut.ReleaseSamples();
				this.combined = true;
			}
			this.greenLut.SetWindow(0, 255);
			if (!this.combined)
			{
				this.redLut.SetWindow(0, 255);
				this.blueLut.SetWindow(0, 255);
			}
		}
		else
		{
			this.greenLut.UnpackBits(minimum, maximum, unpackBits, isSigned, bitsStored, highBit);
		}

		LutBuffer modality = new LutBuffer();
		// The modality LUT comes from the presentation state, an explicit table or the data set
		// sequence, in that order; a failed load clears useModality, so rescale slope and
		// intercept are used below.
		if (useModality)
		{
			if (usePresentationState && image.IsFeatureUsed(PresentationStateFeatures.ModalityTransform))
			{
				this.cacheable = false;
				useModality &= modality.LoadFromDataSet(lutSource, Keyword.ModalityLUTSequence, modalityIndex);
			}
			else if (image.ExplicitModalityLUT != null)
			{
				modality.LoadFromLookupTable(image.ExplicitModalityLUT);
			}
			else
			{
				useModality &= modality.LoadFromDataSet(lutSource, Keyword.ModalityLUTSequence, modalityIndex);
			}
			this.cacheable &= !useModality;
		}

		// Under a presentation-state VOI transform this is the data set resolved from
		// SoftcopyVOILUTSequence and may be null, which later steps check.
		DicomDataSet voiSource = image.DataSet;
		if (usePresentationState && image.IsFeatureUsed(PresentationStateFeatures.VoiTransform))
		{
			this.cacheable = false;
			DicomAttribute softcopyVoi = lutSource.LookupAttribute(Keyword.SoftcopyVOILUTSequence);
			voiSource = image.ResolveDataSet(softcopyVoi, false);
		}

		LutBuffer voi = new LutBuffer();
		if (useVoi)
		{
			if (usePresentationState && image.IsFeatureUsed(PresentationStateFeatures.VoiTransform))
			{
				this.cacheable = false;
				useVoi &= voiSource != null && voi.LoadFromDataSet(voiSource, Keyword.VOILUTSequence, voiIndex);
			}
			else if (image.ExplicitVOILUT != null)
			{
				voi.LoadFromLookupTable(image.ExplicitVOILUT);
			}
			else
			{
				useVoi &= voiSource != null && voi.LoadFromDataSet(voiSource, Keyword.VOILUTSequence, voiIndex);
			}
			this.cacheable &= !useVoi;
		}

		LutBuffer presentation = new LutBuffer();
		if (usePresentation)
		{
			if (usePresentationState && image.IsFeatureUsed(PresentationStateFeatures.PresentationTransform))
			{
				this.cacheable = false;
				usePresentation &= presentation.LoadFromDataSet(lutSource, Keyword.PresentationLUTSequence, presentationIndex);
			}
			else if (image.ExplicitPresentationLUT != null)
			{
				presentation.LoadFromLookupTable(image.ExplicitPresentationLUT);
			}
			else
			{
				usePresentation &= presentation.LoadFromDataSet(lutSource, Keyword.PresentationLUTSequence, presentationIndex);
			}
			this.cacheable &= !usePresentation;
		}

		// Without a modality LUT, rescale intercept and slope for the current frame are applied,
		// clamped to about ±2^31.
		if (applyModality)
		{
			if (useModality)
			{
				this.cacheable = false;
				this.greenLut.CopyFrom(modality);
			}
			else
			{
				float slope;
				float intercept;
				lutSource.GetRescaleValues(out slope, out intercept, true, image.Frame);
				this.greenLut.SetTransform((double)intercept, (double)slope, -2147483647.0, 2147483647.0);
			}
		}

		if (applyVoi)
		{
			if (useVoi)
			{
				this.cacheable = false;
				this.greenLut.CopyFrom(voi);
			}
			else
			{
				float width = 0f;
				float center = 0f;
				VoiLUTFunction function = VoiLUTFunction.Linear;
				// Window values are read at index 1 of WindowCenter and WindowWidth. If width
				// stays 0, the image window is used when UseImageWLIfMissingFromPS is set;
				// otherwise the window spans the current green endpoints, so low -1024 and high
				// 3071 give width 4096 and center 1023.5.
				if (usePresentationState && image.IsFeatureUsed(PresentationStateFeatures.VoiTransform))
				{
					if (voiSource != null)
					{
						DicomAttribute centerAttribute = voiSource.LookupAttribute(Keyword.WindowCenter);
						DicomAttribute widthAttribute = voiSource.LookupAttribute(Keyword.WindowWidth);
						function = voiSource.VoiLUTFunction;
						if (centerAttribute.ExistsWithValue && widthAttribute.ExistsWithValue)
						{
							center = DicomUtilities.ParseFloat(centerAttribute.GetValueAt(1));
							width = DicomUtilities.ParseFloat(widthAttribute.GetValueAt(1));
						}
					}
					if (width == 0f)
					{
						if (DicomGlobal.GetRegWord("UseImageWLIfMissingFromPS", 0) > 0)
						{
							image.TryGetWindow(out center, out width, true);
						}
						else
						{
							float low;
							float high;
							this.greenLut.BuildLookup();
							this.greenLut.GetEndpoints(out low, out high);
							width = Math.Abs(high - low) + 1f;
							center = (high + low) / 2f;
						}
					}
				}
				else
				{
					image.TryGetWindow(out center, out width, true);
					function = image.VOILUTFunction;
				}

				this.greenLut.WindowMax(65535.0);
				this.greenLut.WindowMin(0.0);
				this.redLut.WindowMax(65535.0);
				this.redLut.WindowMin(0.0);
				this.blueLut.WindowMax(65535.0);
				this.blueLut.WindowMin(0.0);

				int upper;
				int lower;
				// The output range is the presentation LUT's input range when one is used, else 0
				// to 2^bits - 1.
				if (usePresentation)
				{
					upper = presentation.EndIndex();
					lower = presentation.Offset();
				}
				else
				{
					upper = (1 << bits) - 1;
					lower = 0;
				}

				// Maps center to the midpoint of the range. With 8 bits, width 400 and center 40:
				// slope 0.6375 and intercept 102, so 240 maps to 255 and -160 to 0.
				if (function == VoiLUTFunction.Linear)
				{
					double slope = (double)(upper - lower) / (double)width;
					double intercept = (upper + lower) / 2.0 - center * slope;
					this.greenLut.SetTransform(intercept, slope, (double)lower, (double)upper);
					this.redLut.SetTransform(intercept, slope, (double)lower, (double)upper);
					this.blueLut.SetTransform(intercept, slope, (double)lower, (double)upper);
				}
				else if (function == VoiLUTFunction.Sigmoid)
				{
					this.greenLut.BuildLookup();
					int[] samples = this.GetGreenLut().Samples();
					for (int index = 0; index < samples.Length; index++)
					{
						samples[index] = (int)(this.GetGreenLut().WindowMin() + (this.GetGreenLut().WindowMax() - this.GetGreenLut().WindowMin()) / (1.0 + Math.Exp((double)(-4f * (samples[index] - center) / width))));
					}
				}
			}
		}

		// Finds the first index where the green output crosses the window midpoint, then resamples
		// around it. With crossing 2000, WidthMultiplier 2 and LevelShift 0, index 3000 takes the
		// old value at 2500, which widens the window.
		if (image.WidthMultiplier != 1f || image.LevelShift != 0f)
		{
			LutBuffer lut = this.GetGreenLut();
			lut.BuildLookup();
			int middle = (int)((lut.WindowMax() + lut.WindowMin()) / 2.0);
			int[] samples = lut.Samples();
			int crossing = 0;
			for (int index = lut.LowerIndex(); index < lut.UpperIndex() - 1; index++)
			{
				if (samples[index] <= middle ^ samples[index + 1] <= middle)
				{
					crossing = index;
					break;
				}
			}
			int storedBits = image.DataSet.BitsStored;
			// BitsStored 12 gives mask 4095; values outside 0 to 30 use all int bits.
			int mask = (storedBits >= 0 && storedBits < 31) ? (1 << storedBits) - 1 : int.MaxValue;
			int range = (int)Math.Min((long)mask + 1, (long)samples.Length);
			// The copy is needed because the loop below reads old values while overwriting
			// samples.
			int[] original = DicomUtilities.AllocateInts((long)range);
			Array.Copy(samples, original, range);
			for (int index = lut.LowerIndex(); index < lut.UpperIndex() - 1; index++)
			{
				int source = (int)(((index & mask) - crossing) / image.WidthMultiplier + crossing - image.LevelShift);
				if (source < 0)
				{
					source = 0;
				}
				if (source > mask)
				{
					source = mask;
				}
				if (source >= range)
				{
					source = range - 1;
				}
				samples[index] = original[source];
			}
		}

		// Skipped under a presentation-state VOI transform. The scale makes each value
		// count*(index/count)^gamma: with 8 bits and gamma 2, index 128 becomes 64.
		if (!(usePresentationState && image.IsFeatureUsed(PresentationStateFeatures.VoiTransform)) && image.Gamma != 1f)
		{
			this.cacheable = false;
			int count = 1 << bits;
			double gamma = image.Gamma;
			double scale = count / Math.Pow((double)count, gamma);
			ushort[] values = DicomUtilities.AllocateUShorts((long)count);
			for (int index = 0; index < count; index++)
			{
				values[index] = (ushort)(Math.Pow((double)index, gamma) * scale);
			}
			LutBuffer gammaLut = new LutBuffer();
			gammaLut.LoadSamples(values, 0, count - 1, bits);
			this.greenLut.CopyFrom(gammaLut);
		}

		if (applyPresentation)
		{
			if (usePresentation)
			{
				this.cacheable = false;
				this.GetGreenLut().SetWindow(presentation.Offset(), presentation.EndIndex());
				this.GetGreenLut().CopyFrom(presentation);
			}
			else
			{
				// Inversion comes from an INVERSE PresentationLUTShape in the presentation state,
				// otherwise from MONOCHROME1, and then calls ResetWindow on green.
				bool invert;
				if (usePresentationState && image.IsFeatureUsed(PresentationStateFeatures.PresentationTransform))
				{
					DicomAttribute shape = lutSource.LookupAttribute(Keyword.PresentationLUTShape);
					invert = shape.ExistsWithValue && shape.String == "INVERSE";
				}
				else
				{
					invert = pixelInterpretation == "MONOCHROME1";
				}
				if (invert)
				{
					this.GetGreenLut().ResetWindow();
				}
			}
			this.GetGreenLut().SetWindow(0, (1 << bits) - 1);
		}

		// The green window is first set to 0 through the last colour index and cloned into red and
		// blue. Each channel then gets LoadColors with its own component argument: 0 for red, 1
		// for green and 2 for blue.
		if (hasColours & applyColours)
		{
			this.combined = false;
			this.GetGreenLut().SetWindow(0, colours.GetUpperBound(0));
			this.blueLut = this.GetGreenLut().Clone() as LutBuffer;
			this.redLut = this.GetGreenLut().Clone() as LutBuffer;
			LutBuffer channel = new LutBuffer();
			channel.LoadColors(colours, 1);
			this.GetGreenLut().CopyFrom(channel);
			channel = new LutBuffer();
			channel.LoadColors(colours, 0);
			this.GetRedLut().CopyFrom(channel);
			channel = new LutBuffer();
			channel.LoadColors(colours, 2);
			this.GetBlueLut().CopyFrom(channel);
			this.GetGreenLut().SetWindow(0, (1 << bits) - 1);
			this.GetRedLut().SetWindow(0, (1 << bits) - 1);
			this.GetBlueLut().SetWindow(0, (1 << bits) - 1);
		}

		// Separate channels return here, so padding is cleared only in combined mode.
		this.GetGreenLut().BuildLookup();
		if (!this.combined)
		{
			this.GetRedLut().BuildLookup();
			this.GetBlueLut().BuildLookup();
			return;
		}

		// Entries from PixelPaddingValue through PixelPaddingRangeLimit are zeroed in every green
		// buffer that exists, skipping indices past each buffer's end. A value of 100 with a limit
		// of 50 is swapped to 50 through 100.
		DicomAttribute paddingValue = image.DataSet[Keyword.PixelPaddingValue];
		if (!paddingValue.ExistsWithValue)
		{
			return;
		}
		ushort first;
		ushort last;
		first = last = paddingValue.GetUInt16Value();
		DicomAttribute paddingLimit = image.DataSet[Keyword.PixelPaddingRangeLimit];
		if (paddingLimit.ExistsWithValue)
		{
			last = paddingLimit.GetUInt16Value();
			if (last < first)
			{
				DicomUtilities.Swap(ref first, ref last);
			}
		}
		for (int index = first; index <= last; index++)
		{
			if (this.GetGreenLut().ByteSamples() != null && index < this.GetGreenLut().ByteSamples().Length)
			{
				this.GetGreenLut().ByteSamples()[index] = 0;
			}
			if (this.GetGreenLut().UnsignedSamples() != null && index < this.GetGreenLut().UnsignedSamples().Length)
			{
				this.GetGreenLut().UnsignedSamples()[index] = 0;
			}
			if (this.GetGreenLut().Samples() != null && index < this.GetGreenLut().Samples().Length)
			{
				this.GetGreenLut().Samples()[index] = 0;
			}
		}
	}

	/// <summary>
	/// Leaves cacheable and the recorded settings untouched; only the buffers and the three flags
	/// change.
	/// </summary>
	public void Reset()
	{
		this.redLut.ReleaseSamples();
		this.greenLut.ReleaseSamples();
		this.blueLut.ReleaseSamples();
		this.combined = true;
		this.loaded = false;
		this.inverted = false;
	}

	/// <summary>
	/// Called by the constructor so the three buffers exist before any other member uses them.
	/// </summary>
	internal void InitializeLuts()
	{
		this.redLut = new LutBuffer();
		this.greenLut = new LutBuffer();
		this.blueLut = new LutBuffer();
		this.Reset();
	}

	/// <summary>
	/// Returns the raw green byte buffer, which may be null.
	/// </summary>
	public byte[] GreenBytes()
	{
		return this.greenLut.ByteSamples();
	}

	/// <summary>
	/// In combined mode every Resolved accessor returns the green buffer, so callers can index
	/// three channels either way.
	/// </summary>
	public byte[] RedBytesResolved()
	{
		if (this.combined)
		{
			return this.GreenBytes();
		}
		return this.redLut.ByteSamples();
	}

	public byte[] GreenBytesResolved()
	{
		if (this.combined)
		{
			return this.GreenBytes();
		}
		return this.greenLut.ByteSamples();
	}

	public byte[] BlueBytesResolved()
	{
		if (this.combined)
		{
			return this.GreenBytes();
		}
		return this.blueLut.ByteSamples();
	}

	public ushort[] GreenWords()
	{
		return this.greenLut.UnsignedSamples();
	}

	public ushort[] RedWordsResolved()
	{
		if (this.combined)
		{
			return this.GreenWords();
		}
		return this.redLut.UnsignedSamples();
	}

	public ushort[] GreenWordsResolved()
	{
		if (this.combined)
		{
			return this.GreenWords();
		}
		return this.greenLut.UnsignedSamples();
	}

	public ushort[] BlueWordsResolved()
	{
		if (this.combined)
		{
			return this.GreenWords();
		}
		return this.blueLut.UnsignedSamples();
	}

	public LutBuffer GetRedLut()
	{
		return this.redLut;
	}

	public LutBuffer GetGreenLut()
	{
		return this.greenLut;
	}

	public LutBuffer GetBlueLut()
	{
		return this.blueLut;
	}

	public bool IsLoaded()
	{
		return this.loaded;
	}

	public bool IsCombined()
	{
		return this.combined;
	}

	public bool IsInverted()
	{
		return this.inverted;
	}
}
