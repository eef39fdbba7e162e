/*
 * Builds and caches the per-channel lookup tables that map stored pixel values of a DicomImage to
 * display output. Configure picks which stages apply for a draw target, ApplyPresentation fills
 * the red, green and blue PixelWindow tables, and Initialize then records the parameters that act
 * as the cache key. The stages run in a fixed order: modality, VOI window or table, width and
 * level adjustment, gamma, presentation and inversion, optional colour palette, then pixel
 * padding. When UseLutSequence is true, only the green table is filled and the accessors return it
 * for all three channels. CompareTo compares the recorded parameters so the shared weak pool can
 * find a matching state.
 */
using System;
using System.Drawing;
using System.Collections.Generic;

using WelroVo;
using WelroVo.Enums;

class PresentationLutState : CacheItem, IComparable<PresentationLutState>
{
	/// <summary>
	/// Shared weak cache of built states, looked up by Rent and updated by Release.
	/// </summary>
	static readonly WeakCache<PresentationLutState> pool = new WeakCache<PresentationLutState>();

	/// <summary>
	/// Cleared inside ApplyPresentation by palette images, presentation-state features and loaded
	/// tables, but Configure then overwrites it with its caller's flag.
	/// </summary>
	bool cacheable = true;

	/// <summary>
	/// The fields from here to invert are filled by Initialize and compared by CompareTo as the
	/// cache key.
	/// </summary>
	int outputBits;

	int modalityLutIndex;
	int voiLutIndex;
	int presentationLutIndex;
	int highBit;
	int bitsStored;
	int pixelRepresentation;
	int bitsAllocated;

	string photometric;

	DicomDataSet presentationState;

	DrawType drawType;
	DicomImage.DrawTarget drawTarget;

	float windowWidth;
	float windowCentre;
	float rescaleSlope;
	float rescaleIntercept;
	float widthMultiplier;
	float levelShift;
	bool invert;
	
	/// <summary>
	/// Per-channel tables, created once in the constructor, so the accessors never see null
	/// windows.
	/// </summary>
	PixelWindow redLut;
	PixelWindow greenLut;
	PixelWindow blueLut;

	bool isValid;
	/// <summary>
	/// True means one grey table in green serves all three channels.
	/// </summary>
	bool useLutSequence;
	bool useExplicitWindow;

	public PresentationLutState ()
	{
		// Creating the tables here means ResetLuts and ApplyPresentation can call ClearPixels
		// without null checks.
		CreateEmptyLuts();
	}

	public override int GetSize ()
	{
		// Sums, across all three channels, each 16-bit array length once plus each byte array
		// length doubled.
		int bytes = 0;
		if ( RedLut().ShortPixels != null )
			bytes += RedLut().ShortPixels.Length;
		if ( RedLut().BytePixels != null )
			bytes += RedLut().BytePixels.Length * 2;
		if ( BlueLut().ShortPixels != null )
			bytes += BlueLut().ShortPixels.Length;
		if ( BlueLut().BytePixels != null )
			bytes += BlueLut().BytePixels.Length * 2;
		if ( GreenLut().ShortPixels != null )
			bytes += GreenLut().ShortPixels.Length;
		if ( GreenLut().BytePixels != null )
			bytes += GreenLut().BytePixels.Length * 2;

		return bytes;
	}

	public byte[] GetGreenBytes ()
	{
		return GreenLut().BytePixels;
	}

	public byte[] GetRedBytes ()
	{
		// In single-table mode every channel reads the green bytes, so red, green and blue come
		// out equal.
		if ( UseLutSequence() )
			return GetGreenBytes();
		else
			return RedLut().BytePixels;
	}

	public byte[] GetGreenOrCustomBytes ()
	{
		// Both branches return the green bytes.
		if ( UseLutSequence() )
			return GetGreenBytes();
		else
			return GreenLut().BytePixels;
	}

	public byte[] GetBlueBytes ()
	{
		if ( UseLutSequence() )
			return GetGreenBytes();
		else
			return BlueLut().BytePixels;
	}

	public ushort[] GetGreenWords ()
	{
		return GreenLut().ShortPixels;
	}

	public ushort[] GetRedWords ()
	{
		// Same rule as the byte accessors: single-table mode hands back green for every channel.
		if ( UseLutSequence() )
			return GetGreenWords();
		else
			return RedLut().ShortPixels;
	}

	public ushort[] GetGreenWordsOrCustom ()
	{
		if ( UseLutSequence() )
			return GetGreenWords();
		else
			return GreenLut().ShortPixels;
	}

	public ushort[] GetBlueWords ()
	{
		if ( UseLutSequence() )
			return GetGreenWords();
		else
			return BlueLut().ShortPixels;
	}

	public PixelWindow RedLut () { return this.redLut; }

	void SetRedLut (PixelWindow value) { this.redLut = value; }

	public PixelWindow GreenLut () { return this.greenLut; }
	
	void SetGreenLut (PixelWindow value) { this.greenLut = value; }

	public PixelWindow BlueLut () { return this.blueLut; }

	void SetBlueLut (PixelWindow value) { this.blueLut = value; }

	public bool IsValid () { return this.isValid; }

	void SetIsValid (bool value) { this.isValid = value; }

	public bool UseLutSequence () { return this.useLutSequence; }

	void SetUseLutSequence (bool value) { this.useLutSequence = value; }

	public bool UseExplicitWindow () { return this.useExplicitWindow; }

	void SetUseExplicitWindow (bool value) { this.useExplicitWindow = value; }

	public int CompareTo ( PresentationLutState other )
	{
		// Returns 0 only when every key field matches, the presentation state is the same object,
		// other is valid and the explicit-window flags agree; otherwise 1, never negative, so it
		// works as an equality test.
		if ( other.outputBits != this.outputBits )
			return 1;
		else if ( other.modalityLutIndex != this.modalityLutIndex )
			return 1;
		else if ( other.voiLutIndex != this.voiLutIndex )
			return 1;
		else if ( other.presentationLutIndex != this.presentationLutIndex )
			return 1;
		else if ( other.highBit != this.highBit )
			return 1;
		else if ( other.bitsStored != this.bitsStored )
			return 1;
		else if ( other.pixelRepresentation != this.pixelRepresentation )
			return 1;
		else if ( other.bitsAllocated != this.bitsAllocated )
			return 1;
		else if ( other.photometric != this.photometric )
			return 1;
		else if ( !ReferenceEquals( other.presentationState, this.presentationState ) )
			return 1;
		else if ( other.drawType != this.drawType )
			return 1;
		else if ( other.drawTarget != this.drawTarget )
			return 1;
		else if ( other.windowWidth != this.windowWidth )
			return 1;
		else if ( other.windowCentre != this.windowCentre )
			return 1;
		else if ( other.rescaleSlope != this.rescaleSlope )
			return 1;
		else if ( other.rescaleIntercept != this.rescaleIntercept )
			return 1;
		else if ( other.widthMultiplier != this.widthMultiplier )
			return 1;
		else if ( other.levelShift != this.levelShift )
			return 1;
		else if ( other.invert != this.invert )
			return 1;
		else if ( !other.IsValid() )
			return 1;
		else if ( other.UseExplicitWindow() != UseExplicitWindow() )
			return 1;
		else
			return 0;
	}

	void Release ()
	{
		// A registry value of zero or less (default 1) turns off the global cache, and
		// non-cacheable states are never touched.
		if ( DicomGlobal.GetRegWord( "UseGlobalLUTCache", 1 ) <= 0 )
			return;
		if ( !cacheable )
			return;
		pool.RemoveReference( this );
	}

	public static PresentationLutState Rent ( PresentationLutState template )
	{
		// Asks the shared pool for an entry matching the template, using the key fields that
		// CompareTo checks.
		return pool.Find( template );
	}

	/// <summary>
	/// Reports whether the green table is a pass-through.
	/// </summary>
	public bool GreenIsCustom () { return this.GreenLut().IsPassThrough(); }

	public void Configure ( DicomImage image, DrawType drawType, int rangeStart, int rangeEnd, int outputBits,
			IList<Color> colours, DicomImage.DrawTarget target, bool explicitWindow, DicomDataSet presentationState, bool cacheable )
	{
		bool applyModality = true;
		bool applyVoi = true;
		bool applyPresentation = true;
		bool applyColours = true;

		// Lowest, Low and Medium apply every stage; High applies none; Highest keeps only the
		// modality stage.
		switch ( target )
		{ 
			case DicomImage.DrawTarget.Lowest:
			case DicomImage.DrawTarget.Low:
			case DicomImage.DrawTarget.Medium:
				applyModality = true;
				applyVoi = true;
				applyPresentation = true;
				applyColours = true;
				break;
			case DicomImage.DrawTarget.High:
				applyModality = false;
				applyVoi = false;
				applyPresentation = false;
				applyColours = false;
				break;
			case DicomImage.DrawTarget.Highest:
				applyModality = true;
				applyVoi = false;
				applyPresentation = false;
				applyColours = false;
				break;
		}

		// An explicit window works on its own fixed 13-bit range, so the rescale stage is dropped.
		if ( explicitWindow )
			applyModality = false;

		// ApplyPresentation ends in ResetLuts state (IsValid false), so Initialize must run
		// afterwards to set IsValid and the key fields again.
		ApplyPresentation( image, drawType, rangeStart, rangeEnd, outputBits, applyModality, applyVoi, applyPresentation, applyColours, colours, explicitWindow, presentationState );
		Initialize( image, drawType, outputBits, target, explicitWindow, presentationState );
		// The caller's flag replaces whatever ApplyPresentation set.
		this.cacheable = cacheable;

		if ( this.cacheable )
			Release();
	}

	internal bool Initialize ( DicomImage image, DrawType drawType, int outputBits, DicomImage.DrawTarget target, bool explicitWindow, DicomDataSet presentationState )
	{
		this.drawType = drawType;
		this.outputBits = outputBits;

		SetUseExplicitWindow( explicitWindow );
		SetIsValid( true );

		drawTarget = target;
		this.presentationState = presentationState;

		modalityLutIndex = image.ModalityLUT;
		voiLutIndex = image.VoiLUT;
		presentationLutIndex = image.PresentationLUT;
		image.DataSet.GetRescaleSlopeAndIntercept( out rescaleSlope, out rescaleIntercept, true, image.Frame );
		photometric = image.UncompressedPI;
		bitsStored = image.DataSet.BitsStored;
		bitsAllocated = image.DataSet.BitsAllocated;
		highBit = image.DataSet.HighBit;
		pixelRepresentation = image.DataSet.PixelRepresentation;
		invert = image.Invert;
		levelShift = image.LevelShift;
		widthMultiplier = image.WidthMultiplier;
		
		// Stores the image window; the third argument is false only for the Lowest target, and the
		// call's result is what this method returns.
		return image.TryGetWindowRange( out windowCentre, out windowWidth, target != DicomImage.DrawTarget.Lowest );
	}

	public void ApplyPresentation ( DicomImage image, DrawType drawType, int rangeStart, int rangeEnd, int outputBits,
			bool applyModality, bool applyVoi, bool applyPresentation, bool applyColours, IList<Color> colours,
			bool explicitWindow, DicomDataSet presentationState )
	{
		int modalityIndex = image.ModalityLUT;
		int voiIndex = image.VoiLUT;
		int presentationIndex = image.PresentationLUT;

		// True whenever a presentation state is given, whatever mode an earlier call left set.
		bool usePresentationState = presentationState != null;
		string pi = image.UncompressedPI;
		bool hasColours = colours != null;

		bool modality = applyModality && modalityIndex > 0;
		bool voi = applyVoi && voiIndex > 0;
		bool presentation = applyPresentation && presentationIndex > 0;

		// This returned data set is the source for modality, presentation and rescale values
		// below.
		DicomDataSet state = image.ApplyPresentationState( presentationState, PresentationStateFeatures.All );
		RedLut().ClearPixels();
		GreenLut().ClearPixels();
		BlueLut().ClearPixels();
		// Both tables and flags go back to the default: single-table mode, not valid, no explicit
		// window.
		ResetLuts();

		int bits_allocated;
		int bits_stored;
		int high_bit;
		bool is_signed;
		if ( explicitWindow )
		{
			// Explicit windows treat input as 13-bit signed with high bit 12 and a green ceiling
			// of 4095.
			bits_allocated = bits_stored = 13;
			high_bit = 12;
			is_signed = true;
			GreenLut().MaxValue = 4095d;
		}
		else
		{
			bits_allocated = image.DataSet.BitsAllocated;
			bits_stored = image.DataSet.BitsStored;
			high_bit = image.DataSet.HighBit;
			is_signed = image.DataSet.PixelRepresentation > 0;
		}

		// Rounds bits allocated up to whole bytes, for example 12 gives (12+7)/8*8 = 16 and 8
		// stays 8.
		var roundedBits = (bits_allocated + 7)/8*8;

		// Number of possible input values, for example 65536 for 16 rounded bits.
		int pixel_data_range = (1 << roundedBits);

		if ( pi == "PALETTE COLOR" )
		{
			// Palette images load their three 16-bit channel tables from the image and are never
			// cached.
			cacheable = false;
			image.GetPaletteColorLookup( out ushort[] red, out ushort[] green, out ushort[] blue );
			RedLut().LoadShortData( red, rangeStart, rangeEnd, 16 );
			GreenLut().LoadShortData( green, rangeStart, rangeEnd, 16 );
			BlueLut().LoadShortData( blue, rangeStart, rangeEnd, 16 );
			SetUseLutSequence( false );

			// For grey or palette output the three channels fold into one luma value per index in
			// green, and red and blue are dropped.
			if ( drawType == DrawType.MONO8 || drawType == DrawType.MONO16 ||
				drawType == DrawType.PALETTE8 || drawType == DrawType.PALETTE16 )
			{
				for ( int index = 0; index < pixel_data_range; index++ )
					GreenLut().Pixels[index] = DicomHelpers.Luma16( (ushort)RedLut().Pixels[index],
							(ushort)GreenLut().Pixels[index], (ushort)BlueLut().Pixels[index] );

				RedLut().ClearPixels();
				BlueLut().ClearPixels();
				SetUseLutSequence( true );
			}

			GreenLut().SetRange( 0, 255 );
			if ( !UseLutSequence() )
			{
				RedLut().SetRange( 0, 255 );
				BlueLut().SetRange( 0, 255 );
			}
		}
		else
			GreenLut().UnpackBitFields( rangeStart, rangeEnd, roundedBits, is_signed, bits_stored, high_bit );

		PixelWindow modalityLut = new PixelWindow();
		if ( modality )
		{
			// The presentation state's modality table wins, then an explicit table, then the
			// sequence in the data set; a failed load clears modality.
			if ( usePresentationState && image.IsFeatureUsed( PresentationStateFeatures.ModalityTransform ) )
			{
				cacheable = false;
				modality &= modalityLut.TryLoadFromDataSet( state, Keyword.ModalityLUTSequence, modalityIndex );
			}
			else if ( image.ExplicitModalityLUT != null )
				modalityLut.LoadLookupTable( image.ExplicitModalityLUT );
			else
				modality &= modalityLut.TryLoadFromDataSet( state, Keyword.ModalityLUTSequence, modalityIndex );

			// A state holding a loaded modality table is not cached.
			cacheable &= !modality;
		}

		// Presentation-state windowing needs uncompressed data unless the registry allows colour
		// windowing, and the state must use its VOI feature.
		bool useStateVoi = usePresentationState &&
				( image.HasUncompressedData() || DicomGlobal.GetRegWord( "AllowColourPSWindowing" ) > 0 ) &&
				image.IsFeatureUsed( PresentationStateFeatures.VoiTransform );
		DicomDataSet voiSource = image.DataSet;

		if ( useStateVoi )
		{
			cacheable = false;
			DicomAttribute softcopyVoi = state.GetAttributeByKeyword( Keyword.SoftcopyVOILUTSequence );
			// voiSource may come back null, which makes the VOI table load below fail.
			voiSource = image.FindReferencedFrame( softcopyVoi, false );
		}

		PixelWindow voiLut = new PixelWindow();
		if ( voi )
		{
			if ( useStateVoi )
			{
				cacheable = false;
				voi &= voiSource != null && voiLut.TryLoadFromDataSet( voiSource, Keyword.VOILUTSequence, voiIndex );
			}
			else if ( image.ExplicitVOILUT != null )
				voiLut.LoadLookupTable( image.ExplicitVOILUT );
			else
				voi &= voiSource != null && voiLut.TryLoadFromDataSet( voiSource, Keyword.VOILUTSequence, voiIndex );

			cacheable &= !voi;
		}

		PixelWindow presentationLut = new PixelWindow();
		if ( presentation )
		{
			if ( usePresentationState && image.IsFeatureUsed( PresentationStateFeatures.PresentationTransform ) )
			{
				cacheable = false;
				presentation &= presentationLut.TryLoadFromDataSet( state, Keyword.PresentationLUTSequence, presentationIndex );
			}
			else if ( image.ExplicitPresentationLUT != null )
				presentationLut.LoadLookupTable( image.ExplicitPresentationLUT );
			else
				presentation &= presentationLut.TryLoadFromDataSet( state, Keyword.PresentationLUTSequence, presentationIndex );

			cacheable &= !presentation;
		}

		if ( applyModality )
		{
			if ( modality )
			{
				cacheable = false;
				GreenLut().CopyFrom( modalityLut );
			}
			else
			{
				state.GetRescaleSlopeAndIntercept( out float rescale_slope, out float rescale_intercept, true, image.Frame );
				// Without a table, rescale slope and intercept map input linearly with no
				// practical clamp.
				GreenLut().SetMapping( rescale_intercept, rescale_slope, -int.MaxValue, int.MaxValue );
			}
		}

		if ( applyVoi )
		{
			if ( voi )
			{
				cacheable = false;
				GreenLut().CopyFrom( voiLut );
			}
			else
			{
				float width = 0f;
				float centre = 0f;
				VoiLUTFunction function = VoiLUTFunction.Linear;

				if ( useStateVoi )
				{
					if ( voiSource != null )
					{
						DicomAttribute centreAttribute = voiSource.GetAttributeByKeyword( Keyword.WindowCenter );
						DicomAttribute widthAttribute = voiSource.GetAttributeByKeyword( Keyword.WindowWidth );
						function = voiSource.VoiLUTFunction;

						if ( centreAttribute.ExistsWithValue && widthAttribute.ExistsWithValue )
						{
							// Uses the value at position 1 of each attribute.
							centre = DicomHelpers.ParseFloatInvariant( centreAttribute.GetValueAt( 1 ) );
							width = DicomHelpers.ParseFloatInvariant( widthAttribute.GetValueAt( 1 ) );
						}
					}

					// A missing window either falls back to the image window or spans the current
					// green table, for example endpoints 0 and 4095 give width 4096 and centre
					// 2047.5.
					if ( width == 0f )
					{
						if ( DicomGlobal.GetRegWord( "UseImageWLIfMissingFromPS", 0 ) > 0 )
							image.TryGetWindowRange( out centre, out width, true );
						else
						{
							GreenLut().BuildPixelLookup();
							GreenLut().ReadEndpoints( out float low, out float high );
							width = Math.Abs( high - low ) + 1f;
							centre = ( high + low ) / 2f;
						}
					}
				}
				else
				{
					image.TryGetWindowRange( out centre, out width, true );
					function = image.VOILUTFunction;
				}

				// All channels may hold 16-bit output values before the window mapping narrows
				// them.
				GreenLut().MaxValue = 65535d;
				GreenLut().MinValue = 0d;
				RedLut().MaxValue = 65535d;
				RedLut().MinValue = 0d;
				BlueLut().MaxValue = 65535d;
				BlueLut().MinValue = 0d;

				int last;
				int first;
				// The window maps onto the presentation table's index range when one is loaded,
				// else onto 0 to 2^outputBits - 1.
				if ( presentation )
				{
					last = presentationLut.LastIndex;
					first = presentationLut.FirstIndex;
				}
				else
				{
					last = ( 1 << outputBits ) - 1;
					first = 0;
				}

				if ( function == VoiLUTFunction.Linear )
				{
					// Centre maps to the middle of the output: for 0..255, width 400 and centre
					// 40, slope is 0.6375 and intercept 102, so 40 gives 127.5, -160 gives 0 and
					// 240 gives 255.
					double slope = (double)( last - first ) / width;
					double intercept = ( last + first ) / 2d - centre * slope;
					GreenLut().SetMapping( intercept, slope, first, last );
					RedLut().SetMapping( intercept, slope, first, last );
					BlueLut().SetMapping( intercept, slope, first, last );
				}
				else if ( function == VoiLUTFunction.Sigmoid )
				{
					GreenLut().BuildPixelLookup();
					int[] values = GreenLut().Pixels;
					// Rewrites each green value on an S-curve between MinValue and MaxValue; a
					// value equal to centre lands halfway, 32767 for 0..65535.
					for ( int index = 0; index < values.Length; index++ )
						values[index] = (int)( GreenLut().MinValue + ( GreenLut().MaxValue - GreenLut().MinValue ) /
								( 1d + Math.Exp( -4f * ( values[index] - centre ) / width ) ) );
				}
			}
		}

		// Width multiplier and level shift remap the built table around the point where it crosses
		// its middle value; pivot stays 0 if no crossing is found.
		if ( image.WidthMultiplier != 1f || image.LevelShift != 0f )
		{
			GreenLut().BuildPixelLookup();
			int middle = (int)( ( GreenLut().MaxValue + GreenLut().MinValue ) / 2d );
			int[] values = GreenLut().Pixels;
			int pivot = 0;

			for ( int index = GreenLut().SampleIndex; index < GreenLut().Cursor - 1; index++ )
			{
				if ( ( values[index] <= middle ) ^ ( values[index + 1] <= middle ) )
				{
					pivot = index;
					break;
				}
			}

			int count = 1 << image.DataSet.BitsStored;
			int mask = count - 1;
			int[] original = DicomHelpers.CreateIntArray( count );
			Array.Copy( values, original, count );

			for ( int index = GreenLut().SampleIndex; index < GreenLut().Cursor - 1; index++ )
			{
				// Reads each entry from a stretched position, for example multiplier 2, pivot 100,
				// no shift: index 140 reads entry 120; results are clamped to 0..mask.
				int source = (int)( ( ( index & mask ) - pivot ) / image.WidthMultiplier + pivot - image.LevelShift );
				if ( source < 0 )
					source = 0;
				if ( source > mask )
					source = mask;
				values[index] = original[source];
			}
		}

		// Image gamma applies only when the presentation state does not supply its own.
		if ( !( usePresentationState && image.IsFeatureUsed( PresentationStateFeatures.Gamma ) ) && image.Gamma != 1f )
		{
			cacheable = false;

			int pLUT_len = 1 << outputBits;
			var gamma = image.Gamma;
			// Scales so m^gamma spans the table, for example 256 entries and gamma 2 give factor
			// 1/256, so 128 maps to 64 and 255 to 254.
			var gc_prime = pLUT_len / Math.Pow( pLUT_len, gamma );

			ushort[] LUT = DicomHelpers.CreateUShortArray( pLUT_len );
			for ( int m = 0; m < pLUT_len; m++ )
				LUT[m] = (ushort) (Math.Pow( m, gamma ) * gc_prime);

			var lut = new PixelWindow();
			lut.LoadShortData( LUT, 0, pLUT_len - 1, outputBits );
			
			GreenLut().CopyFrom( lut );
		}

		if ( applyPresentation )
		{
			if ( presentation )
			{
				cacheable = false;
				GreenLut().SetRange( presentationLut.FirstIndex, presentationLut.LastIndex );
				GreenLut().CopyFrom( presentationLut );
			}
			else
			{
				bool inverse = image.Invert;

				if ( usePresentationState && image.IsFeatureUsed( PresentationStateFeatures.PresentationTransform ) )
				{
					DicomAttribute shape = state.GetAttributeByKeyword( Keyword.PresentationLUTShape );
					// With a presentation state, only an INVERSE shape inverts; otherwise
					// MONOCHROME1 flips the image's own Invert setting.
					inverse = shape.ExistsWithValue && shape.String == "INVERSE";
				}
				else
					inverse ^= pi == "MONOCHROME1";

				if ( inverse )
					GreenLut().ResetScale();
			}

			// Either way, output is narrowed to the outputBits range.
			GreenLut().SetRange( 0, ( 1 << outputBits ) - 1 );
		}

		if ( hasColours && applyColours )
		{
			SetUseLutSequence( false );
			// The range is set to the palette size before cloning so red and blue inherit it, then
			// each channel loads its colour component: 1 for green, 0 for red, 2 for blue.
			GreenLut().SetRange( 0, colours.Count - 1 );
			SetBlueLut( GreenLut().Clone() as PixelWindow );
			SetRedLut( GreenLut().Clone() as PixelWindow );

			PixelWindow channel = new PixelWindow();
			channel.LoadColorChannel( colours, 1 );
			GreenLut().CopyFrom( channel );

			channel = new PixelWindow();
			channel.LoadColorChannel( colours, 0 );
			RedLut().CopyFrom( channel );

			channel = new PixelWindow();
			channel.LoadColorChannel( colours, 2 );
			BlueLut().CopyFrom( channel );

			GreenLut().SetRange( 0, ( 1 << outputBits ) - 1 );
			RedLut().SetRange( 0, ( 1 << outputBits ) - 1 );
			BlueLut().SetRange( 0, ( 1 << outputBits ) - 1 );
		}

		GreenLut().BuildPixelLookup();

		// Separate colour tables finish here, so pixel padding is only cleared in single-table
		// mode.
		if ( !UseLutSequence() )
		{
			RedLut().BuildPixelLookup();
			BlueLut().BuildPixelLookup();
			return;
		}

		DicomAttribute pp = image.DataSet[Keyword.PixelPaddingValue];
		if ( !pp.ExistsWithValue )
			return;

		ushort pixelPaddingValue = pp.ReadUInt16();
		ushort pixelPaddingRangeLimit = pixelPaddingValue;

		DicomAttribute ppRangeElement = image.DataSet[Keyword.PixelPaddingRangeLimit];
		if ( ppRangeElement.ExistsWithValue )
		{
			pixelPaddingRangeLimit = ppRangeElement.ReadUInt16();

			// A range limit below the padding value is swapped, so the loop always runs from low
			// to high.
			if ( pixelPaddingRangeLimit < pixelPaddingValue )
			{
				DicomHelpers.Swap( ref pixelPaddingValue, ref pixelPaddingRangeLimit );
			}
		}

		// Each padding value inclusive is zeroed in every green array that exists and is long
		// enough.
		for ( int index = pixelPaddingValue; index <= pixelPaddingRangeLimit; index++ )
		{
			if ( GreenLut().BytePixels != null && index < GreenLut().BytePixels.Length )
				GreenLut().BytePixels[index] = 0;

			if ( GreenLut().ShortPixels != null && index < GreenLut().ShortPixels.Length )
				GreenLut().ShortPixels[index] = 0;

			if ( GreenLut().Pixels != null && index < GreenLut().Pixels.Length )
				GreenLut().Pixels[index] = 0;
		}
	}

	public void ResetLuts ()
	{
		RedLut().ClearPixels();
		GreenLut().ClearPixels();
		BlueLut().ClearPixels();

		// Default is single-table mode, invalid, with no explicit window, until Initialize runs.
		SetUseLutSequence( true );
		SetIsValid( false );
		SetUseExplicitWindow( false );
	}

	internal void CreateEmptyLuts ()
	{
		SetRedLut( new PixelWindow() );
		SetGreenLut( new PixelWindow() );
		SetBlueLut( new PixelWindow() );
		ResetLuts();
	}
}
