/*
 * Holds JPEG-LS compression settings, three int thresholds and a byte Near, as plain properties
 * that start at zero and have no range checks; Clone returns a shallow member-wise copy.
 */
using System;

namespace WelroVo.DicomCodecs;

public class JpegLSCompressionOptions : ICloneable {
	private int threshold1;

	private int threshold2;

	private int threshold3;

	private byte near;

	public int Threshold1 {
		get {
			return threshold1;
		}
		set {
			threshold1 = value;
		}
	}

	public int Threshold2 {
		get {
			return threshold2;
		}
		set {
			threshold2 = value;
		}
	}

	public int Threshold3 {
		get {
			return threshold3;
		}
		set {
			threshold3 = value;
		}
	}

	public byte Near {
		get {
			return near;
		}
		set {
			near = value;
		}
	}

	public object Clone() {
		return MemberwiseClone();
	}
}
