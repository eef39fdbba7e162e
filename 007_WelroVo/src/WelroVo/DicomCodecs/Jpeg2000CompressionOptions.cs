/*
 * Holds JPEG 2000 compression settings as plain get/set properties, sets defaults in the
 * constructor and makes shallow copies through Clone. OptionsFromImage builds a new instance from
 * the decompressor that the data set returns for one frame of its original transfer syntax. It
 * returns null when the data set is null or when that decompressor is not a Jpeg2000Codec.
 */
using System;
using WelroVo.Enums;

namespace WelroVo.DicomCodecs;

public class Jpeg2000CompressionOptions : ICloneable {
	private bool forJpip;

	private double rate;

	private int levels;

	private bool lossy;

	private WaveletTransform transform;

	private int precinctSize;

	private int layers;

	private Progression progression;

	public bool ForJpip {
		get {
			return forJpip;
		}
		set {
			forJpip = value;
		}
	}

	public double Rate {
		get {
			return rate;
		}
		set {
			rate = value;
		}
	}

	public int Levels {
		get {
			return levels;
		}
		set {
			levels = value;
		}
	}

	/// <summary>
	/// A Levels value of -1 means no count was chosen, so the constructor's default of -1 reads
	/// back here as 5. Any other value, including 0 or another negative, passes through unchanged.
	/// </summary>
	public int ActualLevels {
		get {
			if (Levels == -1) {
				return 5;
			}
			return Levels;
		}
	}

	public bool Lossy {
		get {
			return lossy;
		}
		set {
			lossy = value;
		}
	}

	internal WaveletTransform Transform {
		get {
			return transform;
		}
		set {
			transform = value;
		}
	}

	public int PrecinctSize {
		get {
			return precinctSize;
		}
		set {
			precinctSize = value;
		}
	}

	public int Layers {
		get {
			return layers;
		}
		set {
			layers = value;
		}
	}

	public Progression Progression {
		get {
			return progression;
		}
		set {
			progression = value;
		}
	}

	/// <summary>
	/// Because Levels starts at -1, ActualLevels reports 5 until a caller sets a count;
	/// PrecinctSize, ForJpip and Lossy keep their type defaults.
	/// </summary>
	public Jpeg2000CompressionOptions() {
		Rate = 1.0;
		Levels = -1;
		Layers = 1;
		Transform = WaveletTransform.IrreversibleNinePointSevenBiorthogonal;
		Progression = Progression.LRCP;
	}

	/// <summary>
	/// MemberwiseClone gives a shallow copy of every field.
	/// </summary>
	public object Clone() {
		return MemberwiseClone();
	}

	public static Jpeg2000CompressionOptions OptionsFromImage(DicomDataSet DataSet, int Frame) {
		if (DataSet == null) {
			return null;
		}
		Jpeg2000Codec codec = DataSet.GetDecompressor(DataSet.OriginalTS, Frame, false) as Jpeg2000Codec;
		if (codec == null) {
			return null;
		}
		Jpeg2000CompressionOptions jpeg2000CompressionOptions = new Jpeg2000CompressionOptions();
		// Rate, Lossy, ForJpip and Transform are not read from the codec, so they keep their
		// constructor defaults.
		jpeg2000CompressionOptions.Progression = (Progression)codec.tile.f.k;
		jpeg2000CompressionOptions.Layers = codec.tile.f.e;
		jpeg2000CompressionOptions.Levels = codec.tile.f.g;
		// A null j array gives a PrecinctSize of -1; otherwise only its first entry is used.
		if (codec.tile.f.j == null) {
			jpeg2000CompressionOptions.PrecinctSize = -1;
		}
		else {
			jpeg2000CompressionOptions.PrecinctSize = codec.tile.f.j[0];
		}
		return jpeg2000CompressionOptions;
	}
}
